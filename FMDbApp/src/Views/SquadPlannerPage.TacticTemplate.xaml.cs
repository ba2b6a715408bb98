/*
 * Builds the item template for the squad planner's tactic buttons. Each button shows a tactic's
 * name and sends that tactic to the page view model's select command. It also changes colors while
 * the tactic is selected. Colors are looked up in the page's resources first, then in the
 * application's.
 */
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Views;

public partial class SquadPlannerPage : ContentPage
{
    /// <summary>
    /// Ignores the sender and passes only the player on.
    /// </summary>
    private static readonly Action<object, SquadPlannerPlayer> PlayerInformationHandler =
        (sender, player) => OpenPlayerInformation(player);

    private DataTemplate BuildTacticTemplate()
    {
        return new DataTemplate(() =>
        {
            var button = new Button
            {
                FontSize = 12d,
                Padding = new Thickness(13d, 6d),
                CornerRadius = 0,
                BorderWidth = 0d,
                BackgroundColor = Colors.Transparent
            };
            button.SetBinding(Button.TextProperty, new Binding("Name"));
            button.SetValue(Button.TextColorProperty, LookupResource("TextMoreMuted"));
            // The button's own binding context is the tactic item, so level 1 climbs to the
            // nearest ancestor whose context is a SquadPlannerViewModel.
            button.SetBinding(Button.CommandProperty, new Binding(
                "SelectTacticCommand",
                source: new RelativeBindingSource(
                    RelativeBindingSourceMode.FindAncestorBindingContext,
                    typeof(SquadPlannerViewModel),
                    1)));
            // "." passes the whole tactic item as the command parameter.
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));

            // While IsSelected matches, these setters override the base colors; they revert when
            // it stops matching.
            var selectedTrigger = new DataTrigger(typeof(Button))
            {
                Binding = new Binding("IsSelected"),
                Value = "True"
            };
            selectedTrigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = LookupResource("AccentTint")
            });
            selectedTrigger.Setters.Add(new Setter
            {
                Property = Button.TextColorProperty,
                Value = LookupResource("TextPrimary")
            });
            button.Triggers.Add(selectedTrigger);

            return button;
        });
    }

    /// <summary>
    /// A page resource wins over an application resource with the same key; a missing key yields
    /// null.
    /// </summary>
    private object? LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
        {
            return value;
        }

        return null;
    }
}
