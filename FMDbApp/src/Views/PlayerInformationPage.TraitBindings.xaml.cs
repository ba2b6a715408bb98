/*
 * Builds the compiled, reflection-free bindings used by the player-information page's trait and
 * standout-skill markup. Each method takes the markup's BindingExtension and returns a
 * TypedBinding with three parts: a getter that returns the value and a true flag, an optional
 * setter, and a list of objects and property names to watch. The first group reads from
 * PlayerInformationViewModel. The last four read from one StandoutSkillChip item. The methods
 * share no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using FMDbApp.Controls;
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Views;

/// <summary>
/// Full player-information surface.
/// </summary>
public partial class PlayerInformationPage : ContentPage
{
    /// <summary>
    /// This is a two-way binding. The getter yields 0 while Player is null, and the setter drops
    /// writes until a Player exists. The first handler watches the view model for a Player swap,
    /// and the second watches the current Player for InjuryProneness, so either change refreshes
    /// the slider.
    /// </summary>
    internal static BindingBase injurySlider(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<PlayerInformationViewModel, int>(static vm => (vm.Player?.InjuryProneness ?? 0, true), (vm, value) => { if (vm.Player is { } player) { player.InjuryProneness = value; } }, new Tuple<Func<PlayerInformationViewModel, object>, string>[] { new Tuple<Func<global::FMDbApp.ViewModels.PlayerInformationViewModel, object>, string>(static _v => _v, "Player"), new Tuple<Func<PlayerInformationViewModel, object>, string>(static vm => vm.Player, "InjuryProneness") });

    /// <summary>
    /// Uses the same path as the slider but carries over the extension's Converter, so the label
    /// can format the number. No other setting is read from the extension.
    /// </summary>
    internal static BindingBase injuryValueLabel(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<PlayerInformationViewModel, int>(static vm => (vm.Player?.InjuryProneness ?? 0, true), (vm, value) => { if (vm.Player is { } player) { player.InjuryProneness = value; } }, new Tuple<Func<PlayerInformationViewModel, object>, string>[] { new Tuple<Func<global::FMDbApp.ViewModels.PlayerInformationViewModel, object>, string>(static _v => _v, "Player"), new Tuple<Func<PlayerInformationViewModel, object>, string>(static vm => vm.Player, "InjuryProneness") }) { Converter = _.Converter };

    /// <summary>
    /// One-way only, since the setter is null. It refreshes when the view model raises a change for
    /// HasNoTraits.
    /// </summary>
    internal static BindingBase AttributesEmptyRow(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<PlayerInformationViewModel, bool>(static vm => (vm.HasNoTraits, true), null, new Tuple<Func<PlayerInformationViewModel, object>, string>[] { new Tuple<Func<global::FMDbApp.ViewModels.PlayerInformationViewModel, object>, string>(static vm => vm, "HasNoTraits") });

    /// <summary>
    /// Hands the PhysicalTraits list itself to the target. A change is picked up only when the
    /// whole property is raised, not when the list's contents change.
    /// </summary>
    internal static BindingBase HideIfEmpty_TraitsPositive(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<PlayerInformationViewModel, IReadOnlyList<string>>(static vm => (vm.PhysicalTraits, true), null, new Tuple<Func<PlayerInformationViewModel, object>, string>[] { new Tuple<Func<global::FMDbApp.ViewModels.PlayerInformationViewModel, object>, string>(static vm => vm, "PhysicalTraits") });

    /// <summary>
    /// The source is the string item itself and nothing is watched, so the text changes only when
    /// the item's binding context is replaced.
    /// </summary>
    internal static BindingBase TraitText(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<string, string>(static source => (source, true), null, new Tuple<Func<string, object>, string>[0]);

    /// <summary>
    /// Copies the extension's Converter, which lets the markup turn the bool into some other target
    /// value.
    /// </summary>
    internal static BindingBase HasStandoutSkillsVisibility(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<PlayerInformationViewModel, bool>(static vm => (vm.HasStandoutSkills, true), null, new Tuple<Func<PlayerInformationViewModel, object>, string>[] { new Tuple<Func<global::FMDbApp.ViewModels.PlayerInformationViewModel, object>, string>(static vm => vm, "HasStandoutSkills") }) { Converter = _.Converter };

    /// <summary>
    /// Refreshes only when StandoutSkills is raised on the view model.
    /// </summary>
    internal static BindingBase StandoutSkillsItemsSource(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<PlayerInformationViewModel, IReadOnlyList<StandoutSkillChip>>(static vm => (vm.StandoutSkills, true), null, new Tuple<Func<PlayerInformationViewModel, object>, string>[] { new Tuple<Func<global::FMDbApp.ViewModels.PlayerInformationViewModel, object>, string>(static vm => vm, "StandoutSkills") });

    /// <summary>
    /// From here on, the source is a single chip, and each binding watches that chip for the named
    /// property.
    /// </summary>
    internal static BindingBase SkillChipText(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<StandoutSkillChip, string>(static source => (source.Text, true), null, new Tuple<Func<StandoutSkillChip, object>, string>[] { new Tuple<Func<global::FMDbApp.Controls.StandoutSkillChip, object>, string>(static _v => _v, "Text") });

    /// <summary>
    /// Passes Tone, a Color, straight to the target with no conversion step.
    /// </summary>
    internal static BindingBase SkillChipBorderStroke(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<StandoutSkillChip, Color>(static source => (source.Tone, true), null, new Tuple<Func<StandoutSkillChip, object>, string>[] { new Tuple<Func<global::FMDbApp.Controls.StandoutSkillChip, object>, string>(static _v => _v, "Tone") });

    /// <summary>
    /// Yields the IsTop bool and ignores the extension's converter.
    /// </summary>
    internal static BindingBase SkillChipFontAttributes(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<StandoutSkillChip, bool>(static source => (source.IsTop, true), null, new Tuple<Func<StandoutSkillChip, object>, string>[] { new Tuple<Func<global::FMDbApp.Controls.StandoutSkillChip, object>, string>(static _v => _v, "IsTop") });

    /// <summary>
    /// Re-reads Tooltip whenever the chip raises a change for it.
    /// </summary>
    internal static BindingBase SkillChip_Tooltip(BindingExtension _) => new Microsoft.Maui.Controls.Internals.TypedBinding<StandoutSkillChip, string>(static source => (source.Tooltip, true), null, new Tuple<Func<StandoutSkillChip, object>, string>[] { new Tuple<Func<global::FMDbApp.Controls.StandoutSkillChip, object>, string>(static _v => _v, "Tooltip") });
}
