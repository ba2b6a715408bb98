/*
 * A page with no logic of its own; its content comes wholly from the XAML loaded in the
 * constructor.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using FMDbApp.Components;

namespace FMDbApp.Views;

public partial class RegenWatcherPage : ContentPage
{
    public RegenWatcherPage()
    {
        InitializeComponent();
    }
}
