/*
 * Builds bindings from PlayerInformationViewModel properties to the page's controls. Each method
 * returns a TypedBinding whose getter reads the property directly from the view model rather than
 * resolving a path string by reflection. The snapshot and history members (flags, labels and
 * commands) are bound one way, because their setters are null. The attribute values on the view
 * model's Player get a null-guarded setter that writes back to that player, and most of them also
 * have a variant that copies the converter from the markup extension. Each binding lists the
 * objects and property names whose change notifications refresh it.
 */
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using System.Windows.Input;

namespace FMDbApp.Views;

public partial class PlayerInformationPage : ContentPage
{
    /// <summary>
    /// Takes the markup extension as a parameter but never reads it; the result is a boolean
    /// binding to IsFutureReading.
    /// </summary>
    internal static BindingBase IsFutureReadingBinding(BindingExtension extension)
    {
        // A null setter gives the binding no way to write a target value back into the view model.
        Action<PlayerInformationViewModel, bool> setter = null;
        // The getter pairs the value with true to report that the read succeeded, so the binding
        // always uses the returned value.
        Func<PlayerInformationViewModel, (bool, bool)> getter = source => (source.IsFutureReading, true);
        // The single handler watches the view model itself for PropertyChanged on
        // "IsFutureReading". Raising that exact name is what refreshes the target.
        TypedBinding<PlayerInformationViewModel, bool> binding = new TypedBinding<PlayerInformationViewModel, bool>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "IsFutureReading") });
        return binding;
    }

    /// <summary>
    /// Same one-way shape as IsFutureReadingBinding, typed as ICommand, so the control receives
    /// whatever command object the view model holds at the time of the read.
    /// </summary>
    internal static BindingBase ShowOlderCommandBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, ICommand> setter = null;
        Func<PlayerInformationViewModel, (ICommand, bool)> getter = source => (source.ShowOlderCommand, true);
        // If the view model replaces ShowOlderCommand, it has to raise PropertyChanged with this
        // exact string for the control to pick up the new command.
        TypedBinding<PlayerInformationViewModel, ICommand> binding = new TypedBinding<PlayerInformationViewModel, ICommand>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "ShowOlderCommand") });
        return binding;
    }

    /// <summary>
    /// One-way string binding. A null SnapshotLabel still comes back with success true, so the
    /// target is handed null as its value.
    /// </summary>
    internal static BindingBase SnapshotLabelBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, string> setter = null;
        Func<PlayerInformationViewModel, (string, bool)> getter = source => (source.SnapshotLabel, true);
        // The handler name must match the view model property name; a mismatch would leave the
        // label showing its first value.
        TypedBinding<PlayerInformationViewModel, string> binding = new TypedBinding<PlayerInformationViewModel, string>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "SnapshotLabel") });
        return binding;
    }

    /// <summary>
    /// Same one-way string shape as SnapshotLabelBinding, watching "SnapshotSubLabel" on the view
    /// model.
    /// </summary>
    internal static BindingBase SnapshotSubLabelBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, string> setter = null;
        Func<PlayerInformationViewModel, (string, bool)> getter = source => (source.SnapshotSubLabel, true);
        TypedBinding<PlayerInformationViewModel, string> binding = new TypedBinding<PlayerInformationViewModel, string>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "SnapshotSubLabel") });
        return binding;
    }

    /// <summary>
    /// One-way command binding, the counterpart of ShowOlderCommandBinding, refreshed when the view
    /// model raises "ShowNewerCommand".
    /// </summary>
    internal static BindingBase ShowNewerCommandBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, ICommand> setter = null;
        Func<PlayerInformationViewModel, (ICommand, bool)> getter = source => (source.ShowNewerCommand, true);
        TypedBinding<PlayerInformationViewModel, ICommand> binding = new TypedBinding<PlayerInformationViewModel, ICommand>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "ShowNewerCommand") });
        return binding;
    }

    /// <summary>
    /// One-way command binding refreshed when the view model raises "CloseHistoryCommand"; the
    /// extension argument goes unused.
    /// </summary>
    internal static BindingBase CloseHistoryCommandBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, ICommand> setter = null;
        Func<PlayerInformationViewModel, (ICommand, bool)> getter = source => (source.CloseHistoryCommand, true);
        TypedBinding<PlayerInformationViewModel, ICommand> binding = new TypedBinding<PlayerInformationViewModel, ICommand>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "CloseHistoryCommand") });
        return binding;
    }

    /// <summary>
    /// One-way boolean binding to IsNonCheat; the target sees false until the view model sets the
    /// flag and raises its name.
    /// </summary>
    internal static BindingBase IsNonCheatBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, bool> setter = null;
        Func<PlayerInformationViewModel, (bool, bool)> getter = source => (source.IsNonCheat, true);
        TypedBinding<PlayerInformationViewModel, bool> binding = new TypedBinding<PlayerInformationViewModel, bool>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "IsNonCheat") });
        return binding;
    }

    /// <summary>
    /// One-way boolean binding to ShowsHiddenAttributes, watched on the view model under that name.
    /// </summary>
    internal static BindingBase ShowsHiddenAttributesBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, bool> setter = null;
        Func<PlayerInformationViewModel, (bool, bool)> getter = source => (source.ShowsHiddenAttributes, true);
        TypedBinding<PlayerInformationViewModel, bool> binding = new TypedBinding<PlayerInformationViewModel, bool>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "ShowsHiddenAttributes") });
        return binding;
    }

    /// <summary>
    /// One-way boolean binding to ShowIntakeHiddenNote, built the same way as the other flag
    /// bindings above.
    /// </summary>
    internal static BindingBase ShowIntakeHiddenNoteBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, bool> setter = null;
        Func<PlayerInformationViewModel, (bool, bool)> getter = source => (source.ShowIntakeHiddenNote, true);
        TypedBinding<PlayerInformationViewModel, bool> binding = new TypedBinding<PlayerInformationViewModel, bool>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "ShowIntakeHiddenNote") });
        return binding;
    }

    /// <summary>
    /// One-way boolean binding to ShowHiddenValues; no converter is copied from the extension.
    /// </summary>
    internal static BindingBase ShowHiddenValuesBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, bool> setter = null;
        Func<PlayerInformationViewModel, (bool, bool)> getter = source => (source.ShowHiddenValues, true);
        TypedBinding<PlayerInformationViewModel, bool> binding = new TypedBinding<PlayerInformationViewModel, bool>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[1] { new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "ShowHiddenValues") });
        return binding;
    }

    /// <summary>
    /// Int binding into the Adaptability value of the view model's Player. It has a null-guarded
    /// setter and a getter that substitutes 0 when no player is set.
    /// </summary>
    internal static BindingBase AdaptabilityBinding(BindingExtension extension)
    {
        // A value written by the control goes straight onto the FoundPlayer object. When Player is
        // null, the value is dropped and nothing is stored.
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            // Reading Player once into a local makes the null check and the assignment act on the
            // same object.
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Adaptability = value;
            }
        };
        // With no player the getter yields (0, true), so the control shows 0 as a real value. A
        // player with Adaptability 14 yields (14, true).
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Adaptability ?? 0, true);
        // Two handlers form the change path. The first watches the view model for Player being
        // replaced. The second watches the current player for "Adaptability", and its part
        // function returns null while no player is set.
        TypedBinding<PlayerInformationViewModel, int> binding = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Adaptability")
        });
        return binding;
    }

    /// <summary>
    /// Same getter, setter and change path as AdaptabilityBinding; the only addition is the
    /// converter from the extension.
    /// </summary>
    internal static BindingBase AdaptabilityConvertedBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Adaptability = value;
            }
        };
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Adaptability ?? 0, true);
        TypedBinding<PlayerInformationViewModel, int> obj = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Adaptability")
        });
        // Converter is the only setting read from the extension here. It receives the int from the
        // getter, which is 0 when Player is null.
        obj.Converter = extension.Converter;
        return obj;
    }

    /// <summary>
    /// Int binding into Player.Ambition, with the same null-guarded setter and two-step change path
    /// as AdaptabilityBinding.
    /// </summary>
    internal static BindingBase AmbitionBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                // Assigning here changes the shared FoundPlayer instance, so any other binding
                // reading Ambition from that player sees the new value once its change is raised.
                player.Ambition = value;
            }
        };
        // Falls back to 0 through the null-conditional when Player is null; Ambition 12 yields
        // (12, true).
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Ambition ?? 0, true);
        // Replacing Player re-evaluates the getter through the first handler, even if the new
        // player's Ambition equals the old one.
        TypedBinding<PlayerInformationViewModel, int> binding = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Ambition")
        });
        return binding;
    }

    /// <summary>
    /// Converted variant of AmbitionBinding; apart from the converter it behaves identically.
    /// </summary>
    internal static BindingBase AmbitionConvertedBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Ambition = value;
            }
        };
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Ambition ?? 0, true);
        TypedBinding<PlayerInformationViewModel, int> obj = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Ambition")
        });
        // The converter is assigned after construction and before the binding is returned, so it
        // is in place before the binding is applied to a control.
        obj.Converter = extension.Converter;
        return obj;
    }

    /// <summary>
    /// Int binding into Player.Controversy, two-way capable through the null-guarded setter.
    /// </summary>
    internal static BindingBase ControversyBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Controversy = value;
            }
        };
        // Reads 0 for a missing player, which the control cannot tell apart from a player whose
        // Controversy is 0.
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Controversy ?? 0, true);
        // The second handler's part function is source.Player, so notifications are watched on
        // whichever player object is current.
        TypedBinding<PlayerInformationViewModel, int> binding = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Controversy")
        });
        return binding;
    }

    /// <summary>
    /// Converted variant of ControversyBinding, taking only the converter from the extension.
    /// </summary>
    internal static BindingBase ControversyConvertedBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Controversy = value;
            }
        };
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Controversy ?? 0, true);
        TypedBinding<PlayerInformationViewModel, int> obj = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Controversy")
        });
        // Without this assignment the control would receive the raw int rather than the converted
        // value.
        obj.Converter = extension.Converter;
        return obj;
    }

    /// <summary>
    /// Int binding into Player.Dirtiness, built on the same pattern as the other attribute
    /// bindings.
    /// </summary>
    internal static BindingBase DirtinessBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Dirtiness = value;
            }
        };
        // Yields (0, true) when Player is null and (Dirtiness, true) otherwise, for example (7,
        // true).
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Dirtiness ?? 0, true);
        TypedBinding<PlayerInformationViewModel, int> binding = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Dirtiness")
        });
        return binding;
    }

    /// <summary>
    /// Converted variant of DirtinessBinding; the setter still writes the int it receives straight
    /// onto Player.Dirtiness.
    /// </summary>
    internal static BindingBase DirtinessConvertedBinding(BindingExtension extension)
    {
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Dirtiness = value;
            }
        };
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Dirtiness ?? 0, true);
        TypedBinding<PlayerInformationViewModel, int> obj = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Dirtiness")
        });
        // Only Converter is copied onto the binding; nothing else is read from the extension.
        obj.Converter = extension.Converter;
        return obj;
    }

    /// <summary>
    /// Int binding into Player.Loyalty with the same setter, getter and change path as the other
    /// attribute bindings. Only this plain form exists for Loyalty.
    /// </summary>
    internal static BindingBase LoyaltyBinding(BindingExtension extension)
    {
        // A value from the control is written to Loyalty only while a player is set.
        Action<PlayerInformationViewModel, int> setter = delegate (PlayerInformationViewModel source, int value)
        {
            FMReader.Models.FoundPlayer player = source.Player;
            if (player != null)
            {
                player.Loyalty = value;
            }
        };
        // Substitutes 0 when there is no player, so the control always gets an int.
        Func<PlayerInformationViewModel, (int, bool)> getter = source => (source.Player?.Loyalty ?? 0, true);
        // The handlers refresh the binding when Player is replaced on the view model or when
        // Loyalty changes on the current player.
        TypedBinding<PlayerInformationViewModel, int> binding = new TypedBinding<PlayerInformationViewModel, int>(getter, setter, new Tuple<Func<PlayerInformationViewModel, object>, string>[2]
        {
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source, "Player"),
            new Tuple<Func<PlayerInformationViewModel, object>, string>((PlayerInformationViewModel source) => source.Player, "Loyalty")
        });
        return binding;
    }
}
