/*
 * Builds one phase column in code: a phase caption, a rounded card holding two progress rings
 * split by a thin divider, and a role-name caption beneath. Every binding path is relative, so the
 * column shows whatever item becomes its binding context. Colours and styles come from
 * FindResource, which checks resourceHost before the application resources.
 */
using FMDbApp.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Views;

public partial class PlayerInformationPage : ContentPage
{
	private sealed partial class PhaseScope
	{
		/// <summary>
		/// The two rings are the same size, but only the position ring binds a ring label; the role
		/// ring shows no label.
		/// </summary>
		internal object CreatePhaseColumn()
		{
			VerticalStackLayout layout = new VerticalStackLayout
			{
				Spacing = 4.0
			};

			Label phaseLabel = new Label();
			phaseLabel.SetBinding(Label.TextProperty, new Binding("Phase"));
			// The style is read once as a plain value rather than as a dynamic resource, so later
			// changes to the dictionary entry do not reach this label.
			phaseLabel.SetValue(VisualElement.StyleProperty, FindResource("EyebrowLabelStyle"));
			phaseLabel.HorizontalTextAlignment = TextAlignment.Center;
			layout.Children.Add(phaseLabel);

			Border card = new Border
			{
				StrokeShape = new RoundRectangle { CornerRadius = 9 },
				StrokeThickness = 1.0,
				Padding = new Thickness(6.0, 4.0)
			};
			card.SetValue(Border.StrokeProperty, FindResource("LineSoft"));
			card.SetValue(VisualElement.BackgroundColorProperty, FindResource("Surface2"));

			HorizontalStackLayout rings = new HorizontalStackLayout
			{
				Spacing = 10.0
			};

			ProgressCircleView positionRing = new ProgressCircleView();
			positionRing.SetValue(ProgressCircleView.DiameterProperty, 74.0);
			positionRing.SetBinding(ProgressCircleView.ValueProperty, new Binding("Position.Value"));
			positionRing.SetBinding(ProgressCircleView.MaximumProperty, new Binding("Position.Max"));
			positionRing.SetBinding(ProgressCircleView.RingLabelProperty, new Binding("PositionKey"));
			positionRing.SetBinding(ToolTipProperties.TextProperty, new Binding("Position.Label"));
			rings.Children.Add(positionRing);

			BoxView divider = new BoxView
			{
				WidthRequest = 1.0
			};
			divider.SetValue(BoxView.ColorProperty, FindResource("LineSoft"));
			// The 6-unit vertical margin insets the 1-unit-wide divider from the top and bottom of
			// the ring row.
			divider.Margin = new Thickness(0.0, 6.0);
			rings.Children.Add(divider);

			ProgressCircleView roleRing = new ProgressCircleView();
			roleRing.SetValue(ProgressCircleView.DiameterProperty, 74.0);
			roleRing.SetBinding(ProgressCircleView.ValueProperty, new Binding("Role.Value"));
			roleRing.SetBinding(ProgressCircleView.MaximumProperty, new Binding("Role.Max"));
			roleRing.SetBinding(ToolTipProperties.TextProperty, new Binding("Role.Label"));
			rings.Children.Add(roleRing);

			card.Content = rings;
			layout.Children.Add(card);

			Label roleLabel = new Label();
			roleLabel.SetBinding(Label.TextProperty, new Binding("RoleName"));
			roleLabel.SetValue(VisualElement.StyleProperty, FindResource("NoteLabelStyle"));
			// A local FontSize takes precedence over any font size set by NoteLabelStyle.
			roleLabel.FontSize = 10.5;
			roleLabel.HorizontalTextAlignment = TextAlignment.Center;
			roleLabel.LineBreakMode = LineBreakMode.TailTruncation;
			// Long role names end in an ellipsis at 200 units instead of widening the column.
			roleLabel.MaximumWidthRequest = 200.0;
			layout.Children.Add(roleLabel);

			return layout;
		}

		private object FindResource(string key)
		{
			// Resources on resourceHost take precedence, so a key defined there overrides the
			// application-wide entry of the same name.
			if (resourceHost.Resources.TryGetValue(key, out object value))
			{
				return value;
			}
			// A key found in neither dictionary makes this indexer throw.
			return Microsoft.Maui.Controls.Application.Current.Resources[key];
		}
	}
}
