using FMDbApp.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;

namespace FMDbApp.Views;

/// <summary>
/// Hosts the Holiday mode Razor component in a full-screen shell page.
/// </summary>
public partial class HolidayModePage : ContentPage
{
    /// <summary>
    /// Unlike the detailed-stats page, no loading overlay or readiness service here.
    /// </summary>
    public HolidayModePage()
    {
        InitializeComponent();
    }
}
