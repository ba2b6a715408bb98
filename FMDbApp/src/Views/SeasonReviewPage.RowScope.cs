namespace FMDbApp.Views;

public partial class SeasonReviewPage
{
    // The state the row builders of SeasonReviewPage.CompetitionRow and .SlotCard read: the page
    // whose handlers and resources they use (page) and the enclosing layouts whose resources a row
    // searches before the application's; a layout left null is skipped.
    private sealed partial class RowScope
    {
        internal SeasonReviewPage page = null!;
        internal VisualElement? verticalStackLayout, panelView1, grid1, verticalStackLayout8,
            verticalStackLayout9, scrollView, grid12, __root;
    }
}
