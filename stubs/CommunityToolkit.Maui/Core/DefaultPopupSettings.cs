// Stand-in for CommunityToolkit.Maui: the defaults every Popup starts from, set once through
// UseMauiCommunityToolkit(options => options.SetPopupDefaults(...)).
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core;

/// <summary>Values a new <see cref="CommunityToolkit.Maui.Views.Popup"/> takes before its own constructor runs.</summary>
public record DefaultPopupSettings
{
	public Color? BackgroundColor { get; init; }
	public Thickness Padding { get; init; }
	public Thickness Margin { get; init; }
}
