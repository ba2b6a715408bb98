// Stand-in for CommunityToolkit.Maui: the defaults for the frame a popup is shown in (its border
// shape and shadow), set through UseMauiCommunityToolkit(options => options.SetPopupOptionsDefaults(...)).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace CommunityToolkit.Maui.Core;

/// <summary>The frame around a shown popup; with no shape and no shadow the popup is shown bare.</summary>
public record DefaultPopupOptionsSettings
{
	public Shape? Shape { get; init; }
	public Shadow? Shadow { get; init; }
}
