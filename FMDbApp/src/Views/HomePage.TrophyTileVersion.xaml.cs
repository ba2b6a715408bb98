/*
 * Builds the home page's code-made parts and wires them to a HomeViewModel. The constructor loads
 * the XAML, puts a trophy button into TrophyHost, and binds page properties and controls to
 * view-model members. Every typed binding here takes its source from the inherited BindingContext.
 * The formation layout gets one card per pitch slot, built by BuildPitchSlot and bound to that
 * slot item.
 */
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Views;

public partial class HomePage : ContentPage
{
	public HomePage()
	{
		InitializeComponent();
		// This must come after InitializeComponent, which creates the TrophyHost element.
		TrophyHost.Content = BuildTrophyTile();
		SetBinding(FormationProperty, static (HomeViewModel vm) => vm.FormationText);
		formationBoxes.SetBinding(BindableLayout.ItemsSourceProperty, static (HomeViewModel vm) => vm.PitchSlots);
		// The factory runs once per item in PitchSlots. Each new card takes that HubPitchSlot as
		// its BindingContext.
		BindableLayout.SetItemTemplate(formationBoxes, new DataTemplate(BuildPitchSlot));
		SetBinding(ShowsBarScaleProperty, static (HomeViewModel vm) => vm.ShowsBarScale);
		SetBinding(BarScaleTextProperty, static (HomeViewModel vm) => vm.BarScaleText);
		SetBinding(ProfilesTextProperty, static (HomeViewModel vm) => vm.ProfilesText);
		YouthLabel.SetBinding(Label.TextProperty, static (HomeViewModel vm) => vm.YouthText);
		SetBinding(YouthLinesProperty, static (HomeViewModel vm) => vm.YouthLines);
	}

	#region Build

	private static View BuildTrophyTile()
	{
		var button = new Button
		{
			Padding = new Thickness(12, 8),
		};
		// Tapping runs OpenCommand with TrophyCabinet as its parameter. The command's CanExecute
		// also sets whether the button is enabled.
		button.SetBinding(Button.CommandProperty, static (HomeViewModel vm) => vm.OpenCommand);
		button.SetBinding(Button.CommandParameterProperty, static (HomeViewModel vm) => vm.TrophyCabinet);

		return button;
	}

	private static object BuildPitchSlot()
	{
		var key = new Label
		{
			FontSize = 11,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center,
		};
		key.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.Key);

		var dots = new Label
		{
			FontSize = 10,
			HorizontalTextAlignment = TextAlignment.Center,
		};
		dots.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.Dots);
		// Dots text uses the slot's Border colour, so it matches the card outline bound below.
		dots.SetBinding(Label.TextColorProperty, static (HubPitchSlot slot) => slot.Border);

		var arrow = new Label
		{
			FontSize = 10,
			HorizontalTextAlignment = TextAlignment.Center,
		};
		arrow.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.Arrow);

		var ours = new Label { FontSize = 10, FontAttributes = FontAttributes.Bold };
		ours.SetBinding(Label.TextColorProperty, static (HubPitchSlot slot) => slot.OursColor);
		ours.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.Ours);

		var projected = new Label { FontSize = 10 };
		projected.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.Projected);

		var planned = new Label { FontSize = 10 };
		planned.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.Planned);

		var scaleMin = new Label { FontSize = 9, Opacity = 0.6 };
		scaleMin.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.ScaleMin);

		var scaleMax = new Label { FontSize = 9, Opacity = 0.6 };
		scaleMax.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.ScaleMax);

		var leagueBest = new Label { FontSize = 10 };
		leagueBest.SetBinding(Label.TextProperty, static (HubPitchSlot slot) => slot.LeagueBest);

		var bar = new HorizontalStackLayout
		{
			Spacing = 4,
			HorizontalOptions = LayoutOptions.Center,
			Children = { scaleMin, ours, projected, planned, leagueBest, scaleMax },
		};
		// When ShowsBar is false, the scale row is hidden on that card alone.
		bar.SetBinding(VisualElement.IsVisibleProperty, static (HubPitchSlot slot) => slot.ShowsBar);

		var card = new Border
		{
			StrokeThickness = 1,
			StrokeShape = new RoundRectangle { CornerRadius = 6 },
			Content = new VerticalStackLayout
			{
				Children = { key, dots, arrow, bar },
			},
		};
		// LayoutBounds only takes effect when the parent is an AbsoluteLayout. Each card is then
		// placed by its own slot's Bounds, not by stacking order.
		card.SetBinding(AbsoluteLayout.LayoutBoundsProperty, static (HubPitchSlot slot) => slot.Bounds);
		card.SetBinding(Border.StrokeProperty, static (HubPitchSlot slot) => slot.Border);

		return card;
	}

	#endregion
}
