/*
 * Builds three sections of the squad planner page in code: a peak chart made of nested item
 * templates, a status label, and a panel for the selected slot. Every binding is a compiled lambda
 * binding resolved against the inherited binding context. That context should be a
 * SquadPlannerViewModel for the page, and a SquadPeakRow or SquadPeakBar inside the templates.
 * Visibility and content come from the view model, not from logic here.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.Views;

public partial class SquadPlannerPage : ContentPage
{
    private View BuildPeakChartSection()
    {
        var includeTargets = new CheckBox();
        // OneWay makes the box only mirror PeakChartIncludesTargets, so ticking it does not write
        // back to the view model.
        includeTargets.SetBinding(CheckBox.IsCheckedProperty, static (SquadPlannerViewModel vm) => vm.PeakChartIncludesTargets, BindingMode.OneWay);

        var chart = new VerticalStackLayout { Spacing = 8 };
        chart.SetBinding(IsVisibleProperty, static (SquadPlannerViewModel vm) => vm.IsPeakChartExpanded);

        var rows = new VerticalStackLayout { Spacing = 8 };
        rows.SetBinding(BindableLayout.ItemsSourceProperty, static (SquadPlannerViewModel vm) => vm.ShownPeakRows);
        // The template calls CreatePeakRow once for each item in ShownPeakRows, and each created
        // view takes that item as its binding context.
        BindableLayout.SetItemTemplate(rows, new DataTemplate(CreatePeakRow));
        chart.Children.Add(rows);

        return new VerticalStackLayout
        {
            Spacing = 6,
            Children = { includeTargets, chart }
        };
    }

    /// <summary>
    /// Static because it needs no page state, and its bindings resolve against a SquadPeakRow.
    /// </summary>
    private static View CreatePeakRow()
    {
        var title = new Label { FontAttributes = FontAttributes.Bold };
        title.SetBinding(Label.TextProperty, static (SquadPeakRow row) => row.Title);

        var position = new Label();
        position.SetBinding(Label.TextProperty, static (SquadPeakRow row) => row.PositionKey);

        var role = new Label();
        role.SetBinding(Label.TextProperty, static (SquadPeakRow row) => row.RoleLabel);

        var bars = new VerticalStackLayout { Spacing = 2 };
        bars.SetBinding(BindableLayout.ItemsSourceProperty, static (SquadPeakRow row) => row.Bars);
        BindableLayout.SetItemTemplate(bars, new DataTemplate(CreatePeakBar));

        var coverage = new HorizontalStackLayout { Spacing = 2 };
        // No item template is set, so BindableLayout shows each coverage entry as a label of its
        // text form. The years list below works the same way.
        coverage.SetBinding(BindableLayout.ItemsSourceProperty, static (SquadPeakRow row) => row.Coverage);

        return new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new HorizontalStackLayout { Spacing = 6, Children = { title, position, role } },
                bars,
                coverage
            }
        };
    }

    private static View CreatePeakBar()
    {
        var name = new Label();
        // The null-conditional gives null text when a bar has no Player, which leaves the name
        // label empty instead of failing.
        name.SetBinding(Label.TextProperty, static (SquadPeakBar bar) => bar.Player?.Name);

        var title = new Label();
        title.SetBinding(Label.TextProperty, static (SquadPeakBar bar) => bar.Title);

        // Target bars get an italic name and the dot marker below, both tied to IsTarget, so
        // non-target bars stay plain and unmarked.
        var targetTrigger = new DataTrigger(typeof(Label))
        {
            Binding = BindingBase.Create(static (SquadPeakBar bar) => bar.IsTarget),
            Value = true
        };
        targetTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Italic });
        name.Triggers.Add(targetTrigger);

        var years = new HorizontalStackLayout { Spacing = 2 };
        years.SetBinding(BindableLayout.ItemsSourceProperty, static (SquadPeakBar bar) => bar.Years);

        var targetMarker = new Ellipse { WidthRequest = 8, HeightRequest = 8, VerticalOptions = LayoutOptions.Center };
        targetMarker.SetBinding(IsVisibleProperty, static (SquadPeakBar bar) => bar.IsTarget);

        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children = { name, title, years, targetMarker }
        };
    }

    private View BuildStatusSection()
    {
        var status = new Label();
        status.SetBinding(Label.TextProperty, static (SquadPlannerViewModel vm) => vm.StatusMessage);
        // Hides the label when StatusMessage is null or empty, so no blank space is kept for it.
        status.SetBinding(IsVisibleProperty, static (SquadPlannerViewModel vm) => vm.StatusMessage, converter: new IsStringNotNullOrEmptyConverter());
        return status;
    }

    private View BuildSlotSection()
    {
        var panel = new VerticalStackLayout { Spacing = 6 };
        // The whole panel shows only while SelectedSlot is not null.
        panel.SetBinding(IsVisibleProperty, static (SquadPlannerViewModel vm) => vm.SelectedSlot, converter: new IsNotNullConverter());

        var close = new Button { Text = "Close" };
        close.SetBinding(Button.CommandProperty, static (SquadPlannerViewModel vm) => vm.CloseSlotCommand);

        var slot = new ContentView();
        // These ContentViews get no Content here. They only receive SelectedSlot and Columns as
        // their binding contexts.
        slot.SetBinding(BindingContextProperty, static (SquadPlannerViewModel vm) => vm.SelectedSlot);

        var columns = new ContentView();
        columns.SetBinding(BindingContextProperty, static (SquadPlannerViewModel vm) => vm.Columns);

        panel.Children.Add(close);
        panel.Children.Add(slot);
        panel.Children.Add(columns);
        return panel;
    }
}
