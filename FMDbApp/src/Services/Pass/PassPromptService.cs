using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;

namespace FMDbApp.Services.Pass;

// Owns the "this feature needs PASS" flow in one place, so every call site is a single
// `if (!await passPrompt.EnsureAsync(feature)) return;`.
//
// The popup is built on the UI thread, where Shell.Current / Application.Current are
// available. Its result task is completed by the popup itself, so it is awaited here
// until the player closes it.
public sealed class PassPromptService
{
    private readonly EntitlementService _entitlements;
    private readonly AppSignIn          _signIn;

    public PassPromptService(EntitlementService entitlements, AppSignIn signIn)
    {
        _entitlements = entitlements;
        _signIn = signIn;
    }

    /// <summary>
    /// True if the feature is available — already owned, or newly purchased/activated
    /// in the popup. False if the player declined or no popup could be shown.
    /// </summary>
    public Task<bool> EnsureAsync(string feature)
    {
        // Cheap path: no popup, no thread hop, no allocation beyond a completed task.
        if (_entitlements.Has(feature))
            return Task.FromResult(true);
        // Runs on the UI thread because the popup is built and shown there.
        return Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Re-check on the UI thread: entitlements may have changed since the first check.
            if (_entitlements.Has(feature))
                return true;
            // Shell's current page is preferred; apps without Shell fall back to the first
            // window's page.
            Microsoft.Maui.Controls.Page? page =
                Microsoft.Maui.Controls.Shell.Current?.CurrentPage
                ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            // With nowhere to show the popup, the feature is reported unavailable instead of
            // waiting.
            if (page is null)
                return false;
            PassRequiredPopup popup = new(feature, _entitlements, _signIn);
            // Not awaited: the answer comes from popup.Result, which the popup completes when it
            // closes.
            page.ShowPopupAsync(popup);
            return await popup.Result;
        });
    }
}
