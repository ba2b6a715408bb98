namespace FMDbApp.Views;

public partial class PlayerInformationPage
{
    // The state the phase builder of PlayerInformationPage.PhaseColumn reads: the element whose
    // resources it searches before the application's.
    private sealed partial class PhaseScope
    {
        internal VisualElement resourceHost = null!;
    }
}
