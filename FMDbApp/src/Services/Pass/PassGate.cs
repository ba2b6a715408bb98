using IxreVia.ViewModels.Hosting;

namespace FMDbApp.Services.Pass;

/// <summary>
/// The pass check handed to the shared view models: whether a feature is held, and the
/// prompt for it where it is not.
/// </summary>
public sealed class PassGate : IPassGate
{
    private readonly EntitlementService _entitlements;
    private readonly PassPromptService _prompt;

    public PassGate(EntitlementService entitlements, PassPromptService prompt)
    {
        _entitlements = entitlements;
        _prompt = prompt;
    }

    public bool Has(string feature) => _entitlements.Has(feature);

    public Task<bool> EnsureAsync(string feature) => _prompt.EnsureAsync(feature);
}
