namespace FMDbApp.Views;

using CommunityToolkit.Maui.Converters;

using FMDbApp.ViewModels;

/// <summary>
/// Layout for the position, role, match engine and tactic fit sections of <see cref="PlayerInformationPage"/>.
/// </summary>
public partial class PlayerInformationPage : ContentPage
{
	/// <summary>
	/// Creates the buttons that expand the position list and open the role scores.
	/// </summary>
	/// <returns>The action row.</returns>
	private static View CreatePositionActions()
	{
		var showAllPositionsButton = new Button { Text = "All positions" };
		showAllPositionsButton.SetBinding(Button.CommandProperty, nameof(PlayerInformationViewModel.ShowAllPositionsCommand));
		showAllPositionsButton.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasMorePositions));

		var showRolesButton = new Button { Text = "Roles" };
		showRolesButton.SetBinding(Button.CommandProperty, nameof(PlayerInformationViewModel.ShowRolesCommand));
		showRolesButton.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasSelectedRoleScore));

		return new HorizontalStackLayout
		{
			Spacing = 6,
			Children = { showAllPositionsButton, showRolesButton },
		};
	}

	/// <summary>
	/// Creates the switch that toggles between raw and scaled match engine scores.
	/// </summary>
	/// <returns>The toggle row, visible only when match engine scores exist.</returns>
	private static View CreateMatchEngineToggle()
	{
		var rawScoresSwitch = new Switch();
		// TwoWay lets the switch write the choice back to the view model, not just show it.
		rawScoresSwitch.SetBinding(Switch.IsToggledProperty, nameof(PlayerInformationViewModel.ShowRawMatchEngineScores), BindingMode.TwoWay);

		var row = new HorizontalStackLayout
		{
			Spacing = 6,
			Children =
			{
				new Label { Text = "Raw scores", VerticalOptions = LayoutOptions.Center },
				rawScoresSwitch,
			},
		};
		row.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasMatchEngineScores));
		return row;
	}

	/// <summary>
	/// Creates the tactic fit area: an empty-state label, the tactic tabs, the slot tabs and the phase rows.
	/// </summary>
	/// <returns>The tactic fit area.</returns>
	private static View CreateTacticFitSection()
	{
		var emptyLabel = new Label { Text = "No tactic fit available" };
		// The same flag drives the content below, inverted here, so exactly one of the empty label
		// and the tactic fit content is visible.
		emptyLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasTacticFit), converter: new InvertedBoolConverter());

		var tacticTabs = new HorizontalStackLayout { Spacing = 4 };
		tacticTabs.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasTacticFitTactics));
		tacticTabs.SetBinding(BindableLayout.ItemsSourceProperty, nameof(PlayerInformationViewModel.TacticFitTactics));
		// The factory runs once per item, so every tab gets its own label, trigger and tap
		// recognizer.
		BindableLayout.SetItemTemplate(tacticTabs, new DataTemplate(() =>
			CreateTacticFitTab(nameof(PlayerInformationViewModel.SelectTacticFitTacticCommand), showTooltip: false)));

		var slotTabs = new HorizontalStackLayout { Spacing = 4 };
		slotTabs.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasTacticFitSlots));
		slotTabs.SetBinding(BindableLayout.ItemsSourceProperty, nameof(PlayerInformationViewModel.TacticFitSlots));
		BindableLayout.SetItemTemplate(slotTabs, new DataTemplate(() =>
			CreateTacticFitTab(nameof(PlayerInformationViewModel.SelectTacticFitSlotCommand), showTooltip: true)));

		var phases = new VerticalStackLayout { Spacing = 2 };
		phases.SetBinding(BindableLayout.ItemsSourceProperty, nameof(PlayerInformationViewModel.TacticFitPhases));
		BindableLayout.SetItemTemplate(phases, new DataTemplate(() =>
		{
			var phaseLabel = new Label { FontAttributes = FontAttributes.Bold };
			phaseLabel.SetBinding(Label.TextProperty, nameof(TacticFitPhase.Phase));
			return phaseLabel;
		}));

		var content = new VerticalStackLayout
		{
			Spacing = 6,
			Children = { tacticTabs, slotTabs, phases },
		};
		content.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerInformationViewModel.HasTacticFit));

		return new VerticalStackLayout
		{
			Children = { emptyLabel, content },
		};
	}

	/// <summary>
	/// Creates one selectable tab for a tactic or a slot. Tapping it runs the given view model
	/// command with the tab as its parameter; the selected tab is shown in bold.
	/// </summary>
	/// <param name="commandPath">The name of the view model command to run on tap.</param>
	/// <param name="showTooltip">Whether the tab shows the item's tooltip.</param>
	/// <returns>The tab view.</returns>
	private static View CreateTacticFitTab(string commandPath, bool showTooltip)
	{
		var label = new Label();
		label.SetBinding(Label.TextProperty, nameof(TacticFitTab.Label));

		// When IsSelected turns false, the trigger restores the label's previous font attributes,
		// so only the selected tab stays bold.
		var selectedTrigger = new DataTrigger(typeof(Label))
		{
			Binding = new Binding(nameof(TacticFitTab.IsSelected)),
			Value = true,
		};
		selectedTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
		label.Triggers.Add(selectedTrigger);

		var tab = new Border
		{
			Padding = new Thickness(8, 4),
			Content = label,
		};

		// Only slot tabs pass true here, so tactic tabs never get a tooltip.
		if (showTooltip)
			tab.SetBinding(ToolTipProperties.TextProperty, nameof(TacticFitTab.Tooltip));

		var tap = new TapGestureRecognizer();
		// Each tab's binding context is its TacticFitTab item, so the command is looked up on the
		// nearest ancestor whose binding context is a PlayerInformationViewModel; a plain path
		// would search the tab item instead.
		tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(
			commandPath,
			source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(PlayerInformationViewModel))));
		// SelfPath passes the bound TacticFitTab item itself as the command parameter, which tells
		// the command which tactic or slot was tapped.
		tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, Binding.SelfPath);
		tab.GestureRecognizers.Add(tap);

		return tab;
	}
}
