using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMDbApp.Services.Pass;

namespace FMDbApp.ViewModels;

/// <summary>
/// Drives the account page.
///
/// Sign-in happens on the account site in your own browser.
///
/// Nothing in here grants or refuses anything. It reports what the pass
/// covers and gets the user to the website.
/// </summary>
public sealed partial class AccountViewModel : ObservableObject
{
    private readonly EntitlementService _entitlements;
    private readonly AppSignIn _signIn;

    public AccountViewModel(EntitlementService entitlements, AppSignIn signIn)
    {
        _entitlements = entitlements;
        _signIn = signIn;
        // The page starts from what Describe reports. Nothing is refreshed until the user signs in
        // or presses Refresh.
        Show(entitlements.Describe());
    }

    /// <summary>What the page says about the pass.</summary>
    [ObservableProperty]
    private string statusText = "";

    /// <summary>One line about the last thing the user did.</summary>
    [ObservableProperty]
    private string note = "";

    [ObservableProperty]
    private bool isSignedIn;

    /// <summary>
    /// The generated setter notifies only IsSignedIn, so the derived IsSignedOut must be raised
    /// here or bindings to it go stale.
    /// </summary>
    partial void OnIsSignedInChanged(bool value) => OnPropertyChanged(nameof(IsSignedOut));

    [ObservableProperty]
    private bool hasPass;

    partial void OnHasPassChanged(bool value) => OnPropertyChanged(nameof(ShowGetPass));

    /// <summary>
    /// The three commands are re-evaluated whenever this flips. OpenAccount has no CanExecute, so
    /// it stays usable while busy.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(SignOutCommand), nameof(RefreshCommand))]
    private bool isBusy;

    public bool IsSignedOut => !IsSignedIn;

    /// <summary>The button to get the pass is only useful while it is not held.</summary>
    public bool ShowGetPass => !HasPass;

    private bool NotBusy() => !IsBusy;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task SignInAsync()
    {
        Note = "Your browser has opened the account site. Sign in there and confirm, then come back here. Closed the tab? Press Sign in again.";

        // IsBusy stays false while this waits on the browser, so Sign in can be pressed again. A
        // later attempt then makes this one return Replaced.
        var result = await _signIn.SignInAsync();

        // Another sign-in took over this one. Say nothing.
        if (result.Replaced)
        {
            return;
        }

        Note = result.Message;
        if (!result.SignedIn)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Unlike Refresh, this puts the text returned by RefreshAsync straight into the
            // status.
            Show(await _entitlements.RefreshAsync());
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task SignOutAsync()
    {
        IsBusy = true;
        try
        {
            await _entitlements.SignOutAsync();
            Note = "Signed out. Everything the pass drew and kept stays on this PC.";
            Show(_entitlements.Describe());
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var status = await _entitlements.RefreshAsync();
            Show(_entitlements.Describe());

            // A successful refresh reads the same as the summary; only say
            // something when it differs.
            Note = status == StatusText ? "" : status;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenAccount()
    {
        if (!_signIn.OpenAccountPage())
        {
            Note = "Could not open your browser.";
            return;
        }

        Note = "The account site has opened in your browser. Once the pass is bought, press Refresh here.";
    }

    /// <summary>
    /// The flags are read from the service, so call this only after the service call that changed
    /// them has finished.
    /// </summary>
    private void Show(string status)
    {
        StatusText = status;
        IsSignedIn = _entitlements.IsSignedIn;
        HasPass = _entitlements.HasPass;
    }
}
