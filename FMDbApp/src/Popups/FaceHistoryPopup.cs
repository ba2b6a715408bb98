/*
 * Shows a popup bound to the given face history view model, and closes it when its close handler
 * runs.
 */
using System;
using CommunityToolkit.Maui.Views;
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;

namespace FMDbApp.Popups;

public partial class FaceHistoryPopup : Popup
{
    public FaceHistoryPopup(FaceHistoryViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
        ViewModel = viewModel;
    }

    /// <summary>
    /// Holds the same instance as BindingContext, typed so callers need no cast.
    /// </summary>
    public FaceHistoryViewModel ViewModel { get; }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }
}
