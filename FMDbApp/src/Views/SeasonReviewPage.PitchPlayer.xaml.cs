/*
 * Builds, in code, the card that shows one player on the pitch view and the rows that list that
 * player's roles. CreatePitchPlayer returns a Border whose parts bind to the item set as its
 * BindingContext, and it hands CreateRoleRow to a DataTemplate so that each entry in Roles gets
 * its own Grid row. Converters, colours and other resources are fetched through Resource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Views;

public partial class SeasonReviewPage : ContentPage
{
	/// <summary>
	/// Looks in the page's own resources first and then in the application's, so a page entry
	/// overrides an app-wide one with the same key.
	/// </summary>
	private object Resource(string key) =>
		Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];

	private Border CreatePitchPlayer()
	{
		var card = new Border
		{
			StrokeShape = new RoundRectangle { CornerRadius = 9 },
			Padding = new Thickness(8, 6),
			BackgroundColor = Color.FromRgba(20, 28, 46, 242)
		};
		// The same Tone converter is used with "edge" here and with "plain" for rating text, so
		// the parameter is what tells the two uses apart.
		card.SetBinding(Border.StrokeProperty, new Binding("Tone", converter: (IValueConverter)Resource("Tone"), converterParameter: "edge"));
		card.SetBinding(ToolTipProperties.TextProperty, new Binding("Detail"));

		// "." passes the whole item to the converter, and because RolePitch's Width and Height are
		// also bound, the bounds are worked out again whenever RolePitch is resized.
		var place = new MultiBinding
		{
			Converter = (IMultiValueConverter)Resource("PitchPlace"),
			Bindings =
			{
				new Binding("."),
				new Binding("Width", source: RolePitch),
				new Binding("Height", source: RolePitch)
			}
		};
		// LayoutBounds only takes effect when the card's parent is an AbsoluteLayout.
		card.SetBinding(AbsoluteLayout.LayoutBoundsProperty, place);

		// While InTactic is false, the card fades to 0.6 opacity and gets a dashed 3-on, 2-off
		// stroke; both revert once InTactic becomes true.
		var outsideTactic = new DataTrigger(typeof(Border))
		{
			Binding = new Binding("InTactic"),
			Value = false
		};
		outsideTactic.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.6 });
		outsideTactic.Setters.Add(new Setter { Property = Border.StrokeDashArrayProperty, Value = new DoubleCollection(new double[] { 3, 2 }) });
		card.Triggers.Add(outsideTactic);

		var body = new VerticalStackLayout { Spacing = 1 };

		var position = new Label
		{
			FontFamily = "Mono",
			FontSize = 10,
			HorizontalTextAlignment = TextAlignment.Center,
			TextColor = (Color)Resource("AccentLight")
		};
		position.SetBinding(Label.TextProperty, new Binding("Position"));
		body.Children.Add(position);

		var rating = new Label
		{
			FontFamily = "Mono",
			FontSize = 18,
			HorizontalTextAlignment = TextAlignment.Center
		};
		rating.SetBinding(Label.TextProperty, new Binding("Rating"));
		rating.SetBinding(Label.TextColorProperty, new Binding("Tone", converter: (IValueConverter)Resource("Tone"), converterParameter: "plain"));
		body.Children.Add(rating);

		var appearances = new Label
		{
			FontFamily = "Mono",
			FontSize = 9,
			HorizontalTextAlignment = TextAlignment.Center,
			TextColor = (Color)Resource("TextMuted")
		};
		appearances.SetBinding(Label.TextProperty, new Binding("Appearances"));
		body.Children.Add(appearances);

		var divider = new BoxView
		{
			HeightRequest = 1,
			Margin = new Thickness(0, 4, 0, 2),
			Color = (Color)Resource("LineSoft")
		};
		// The divider and the roles list share the HasRoles binding, so the divider never shows
		// above an empty list.
		divider.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasRoles"));
		body.Children.Add(divider);

		var roles = new VerticalStackLayout { Spacing = 2 };
		roles.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasRoles"));
		roles.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Roles"));
		// CreateRoleRow is called once for each item, so every row gets its own labels.
		BindableLayout.SetItemTemplate(roles, new DataTemplate(CreateRoleRow));
		body.Children.Add(roles);

		card.Content = body;
		return card;
	}

	private Grid CreateRoleRow()
	{
		// Role takes the leftover width and is cut off at the tail, rating sizes to fit, and
		// appearances sit right-aligned in a fixed 22-unit column.
		var row = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(new GridLength(22))
			},
			ColumnSpacing = 6
		};

		var role = new Label
		{
			FontSize = 10,
			LineBreakMode = LineBreakMode.TailTruncation,
			TextColor = (Color)Resource("TextPrimary")
		};
		role.SetBinding(Label.TextProperty, new Binding("Role"));
		row.Children.Add(role);

		var rating = new Label
		{
			FontFamily = "Mono",
			FontSize = 10
		};
		Grid.SetColumn(rating, 1);
		rating.SetBinding(Label.TextProperty, new Binding("Rating"));
		rating.SetBinding(Label.TextColorProperty, new Binding("Tone", converter: (IValueConverter)Resource("Tone"), converterParameter: "plain"));
		row.Children.Add(rating);

		var appearances = new Label
		{
			FontFamily = "Mono",
			FontSize = 9,
			HorizontalTextAlignment = TextAlignment.End,
			TextColor = (Color)Resource("TextMuted"),
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(appearances, 2);
		appearances.SetBinding(Label.TextProperty, new Binding("Appearances"));
		row.Children.Add(appearances);

		return row;
	}
}
