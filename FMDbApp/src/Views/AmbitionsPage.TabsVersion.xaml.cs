/*
 * Hosts an ambitions view model whose tab models feed two tab views, and reloads it on a
 * background thread whenever the page appears or refresh is clicked.
 */
using IxreVia.Contracts;
using IxreVia.ViewModels.Ambitions;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace FMDbApp.Views;

public partial class AmbitionsPage : ContentPage
{
    public AmbitionsViewModel AmbitionsVM { get; }

    public AmbitionsPage(PathConfig pathConfig)
    {
        AmbitionsVM = new AmbitionsViewModel(pathConfig);
        BindingContext = this;
        InitializeComponent();

        // Must follow InitializeComponent, which creates these named views; each tab then binds to
        // its own sub-model instead of the page.
        SelfCareerTabView.BindingContext  = AmbitionsVM.SelfCareerTab;
        FollowingTabView.BindingContext   = AmbitionsVM.FollowingTab;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshButton.IsEnabled = true;
        var _ = LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    public async Task LoadAsync()
    {
        // Load runs on a pool thread; the change notice afterwards makes bindings re-read
        // AmbitionsVM.
        await Task.Run(() => AmbitionsVM.Load());
        OnPropertyChanged(nameof(AmbitionsVM));
    }

    private async void RefreshButton_Click(object sender, EventArgs e)
    {
        // Disabled so clicks cannot overlap loads; finally re-enables it even if loading throws.
        RefreshButton.IsEnabled = false;
        try { await LoadAsync(); }
        finally { RefreshButton.IsEnabled = true; }
    }
}
