/*
 * Builds in code the data template for a season-review row, fetching its styles, colours and
 * converters through a lookup that checks the page's resources before the application's. Each row
 * binds to Name, Detail, Bar, Tone, Range and ChangeText on its item.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Views;

public partial class SeasonReviewPage : ContentPage
{
	/// <summary>One ranked-player row: name (tap for the player) over a detail line, a bar sized by the
	/// row's share, the range and the change, both coloured by the row's tone.</summary>
	private DataTemplate CreateRankedPlayerRowTemplate() => new DataTemplate(() =>
	{
		// The name column takes whatever width is left after the fixed 110, 70 and 44 columns; it
		// is column 0 by default, so nameStack needs no Grid.SetColumn.
		var row = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(new GridLength(110)),
				new ColumnDefinition(new GridLength(70)),
				new ColumnDefinition(new GridLength(44))),
			ColumnSpacing = 12,
			Padding = new Thickness(4, 6),
		};

		var nameLabel = new Label { Style = TemplateResource("Name") as Style };
		nameLabel.SetBinding(Label.TextProperty, "Name");
		var nameTap = new TapGestureRecognizer();
		// The recognizer is created inside the factory, so every generated row gets its own, each
		// routed to the page's OnPlayerTapped.
		nameTap.Tapped += OnPlayerTapped;
		nameLabel.GestureRecognizers.Add(nameTap);

		var detailLabel = new Label { FontSize = 10.5 };
		detailLabel.SetBinding(Label.TextProperty, "Detail");
		detailLabel.SetValue(Label.TextColorProperty, TemplateResource("TextMoreMuted"));

		var nameStack = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center };
		nameStack.Children.Add(nameLabel);
		nameStack.Children.Add(detailLabel);
		row.Children.Add(nameStack);

		var barTrack = new AbsoluteLayout
		{
			HeightRequest = 6,
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(barTrack, 1);
		barTrack.SetValue(VisualElement.BackgroundColorProperty, TemplateResource("Surface3"));

		var bar = new BoxView { CornerRadius = new CornerRadius(3) };
		// With All flags the bounds from the BarBounds converter are read as proportions of the
		// track, not as pixels.
		AbsoluteLayout.SetLayoutFlags(bar, AbsoluteLayoutFlags.All);
		bar.SetBinding(AbsoluteLayout.LayoutBoundsProperty, new Binding("Bar", converter: TemplateResource("BarBounds") as IValueConverter));
		// Bar and change label use the same Tone binding and converter, so they always share a
		// colour.
		bar.SetBinding(BoxView.ColorProperty, new Binding("Tone", converter: TemplateResource("Tone") as IValueConverter));
		barTrack.Children.Add(bar);
		row.Children.Add(barTrack);

		var rangeLabel = new Label
		{
			Style = TemplateResource("Num") as Style,
			FontSize = 11.5,
		};
		Grid.SetColumn(rangeLabel, 2);
		rangeLabel.SetBinding(Label.TextProperty, "Range");
		row.Children.Add(rangeLabel);

		var changeLabel = new Label
		{
			Style = TemplateResource("Num") as Style,
			FontSize = 13,
		};
		Grid.SetColumn(changeLabel, 3);
		changeLabel.SetBinding(Label.TextProperty, "ChangeText");
		changeLabel.SetBinding(Label.TextColorProperty, new Binding("Tone", converter: TemplateResource("Tone") as IValueConverter));
		row.Children.Add(changeLabel);

		return row;
	});

	/// <summary>
	/// Page resources win over application ones; a key found in neither yields null, which the `as`
	/// casts above pass on as a null style or converter.
	/// </summary>
	private object TemplateResource(string key)
	{
		if (Resources != null && Resources.TryGetValue(key, out var value))
			return value;
		return Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value) ? value : null;
	}
}
