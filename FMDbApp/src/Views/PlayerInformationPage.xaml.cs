/*
 * Builds a page that, each time it appears, asks its view model to finish initializing and shows
 * any failure in an alert. Whether the load succeeds or fails, the page then clears the view
 * model's busy flag. CreateProjectionSection assembles a block of controls in code, all bound by
 * property name to the page's BindingContext. So they only show data once a
 * PlayerInformationViewModel has been assigned.
 */
using FMDbApp.Services;
using FMDbApp.ViewModels;

namespace FMDbApp.Views;

public partial class PlayerInformationPage : ContentPage
{
    /// <summary>
    /// With this constructor no view model is set, so OnAppearing skips initialization until
    /// something assigns BindingContext.
    /// </summary>
    public PlayerInformationPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the binding context is
    /// set.
    /// </summary>
    public PlayerInformationPage(PlayerInformationViewModel viewModel) : this()
    {
        BindingContext = viewModel;
    }

    /// <summary>
    /// Because this is async void, any exception not caught here cannot be awaited by a caller. The
    /// try block therefore turns initialization failures into an alert.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is PlayerInformationViewModel viewModel)
        {
            try
            {
                await viewModel.EnsureInitializedAsync();
            }
            catch (Exception ex)
            {
                // Shows only the exception message, with the fixed title "Player Information".
                await DisplayAlertAsync("Player Information", ex.Message, "OK");
            }
            finally
            {
                // Runs after success or failure, so the busy flag is always cleared once
                // initialization ends.
                viewModel.IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Every binding below uses a path relative to the inherited BindingContext, with no explicit
    /// source.
    /// </summary>
    View CreateProjectionSection()
    {
        var saveName = new Label();
        saveName.SetBinding(Label.TextProperty, nameof(PlayerInformationViewModel.SaveName));

        var projectSwitch = new Switch();
        var projectRow = new HorizontalStackLayout { Spacing = 6 };
        // The tooltip and tap command sit on the whole row, so tapping the label or switch area
        // runs AskForProjectionPassCommand.
        projectRow.SetBinding(ToolTipProperties.TextProperty, nameof(PlayerInformationViewModel.ProjectTooltip));
        var projectTap = new TapGestureRecognizer();
        projectTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(PlayerInformationViewModel.AskForProjectionPassCommand));
        projectRow.GestureRecognizers.Add(projectTap);
        // Two-way binding writes the toggled state back to IsProjected. CanProject can still
        // disable the switch.
        projectSwitch.SetBinding(Switch.IsToggledProperty, new Binding(nameof(PlayerInformationViewModel.IsProjected), BindingMode.TwoWay));
        projectSwitch.SetBinding(IsEnabledProperty, nameof(PlayerInformationViewModel.CanProject));
        projectRow.Children.Add(projectSwitch);
        projectRow.Children.Add(new Label { Text = "Project", VerticalOptions = LayoutOptions.Center });

        var pickers = new VerticalStackLayout { Spacing = 6 };
        // Both pickers share one choices list but write their selections back to separate
        // properties.
        pickers.SetBinding(IsVisibleProperty, nameof(PlayerInformationViewModel.ShowPlayingPickers));
        var nextSeasonPicker = new Picker();
        nextSeasonPicker.SetBinding(Picker.ItemsSourceProperty, nameof(PlayerInformationViewModel.PlayingTimeChoices));
        nextSeasonPicker.SetBinding(Picker.SelectedItemProperty, new Binding(nameof(PlayerInformationViewModel.NextSeasonPlaying), BindingMode.TwoWay));
        var laterPicker = new Picker();
        laterPicker.SetBinding(Picker.ItemsSourceProperty, nameof(PlayerInformationViewModel.PlayingTimeChoices));
        laterPicker.SetBinding(Picker.SelectedItemProperty, new Binding(nameof(PlayerInformationViewModel.LaterPlaying), BindingMode.TwoWay));
        pickers.Children.Add(nextSeasonPicker);
        pickers.Children.Add(laterPicker);

        var snapshotError = new Label { TextColor = Colors.Red };
        snapshotError.SetBinding(Label.TextProperty, nameof(PlayerInformationViewModel.SnapshotError));
        snapshotError.SetBinding(IsVisibleProperty, nameof(PlayerInformationViewModel.HasSnapshotError));

        var projectionPanel = new VerticalStackLayout { Spacing = 4 };
        // The banner and note only show while IsFutureReading is true. Tapping the banner runs a
        // command whose result ShowProjectionNote governs the note's visibility.
        projectionPanel.SetBinding(IsVisibleProperty, nameof(PlayerInformationViewModel.IsFutureReading));
        var banner = new Label();
        var bannerTap = new TapGestureRecognizer();
        bannerTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(PlayerInformationViewModel.ToggleProjectionNoteCommand));
        banner.GestureRecognizers.Add(bannerTap);
        banner.SetBinding(Label.TextProperty, nameof(PlayerInformationViewModel.ProjectionBanner));
        var note = new Label();
        note.SetBinding(IsVisibleProperty, nameof(PlayerInformationViewModel.ShowProjectionNote));
        note.SetBinding(Label.TextProperty, nameof(PlayerInformationViewModel.ProjectionNote));
        projectionPanel.Children.Add(banner);
        projectionPanel.Children.Add(note);

        var similarButton = new Button { Text = "Find similar players" };
        similarButton.SetBinding(Button.CommandProperty, nameof(PlayerInformationViewModel.FindSimilarPlayersCommand));
        // The command and a separate enabled flag are both bound, so CanFindSimilarPlayers also
        // controls whether the button is enabled.
        similarButton.SetBinding(IsEnabledProperty, nameof(PlayerInformationViewModel.CanFindSimilarPlayers));

        var faceStatus = new Label();
        faceStatus.SetBinding(Label.TextProperty, nameof(PlayerInformationViewModel.PlayerFaceStatus));
        var faceImage = new Image();
        // The image source is bound straight to the byte property. HasFaceImage decides whether
        // the image is shown, while the status label stays visible.
        faceImage.SetBinding(Image.SourceProperty, nameof(PlayerInformationViewModel.PlayerFaceImageBytes));
        faceImage.SetBinding(IsVisibleProperty, nameof(PlayerInformationViewModel.HasFaceImage));

        // Children are added top to bottom in this order, which is the order they appear on
        // screen.
        var section = new VerticalStackLayout { Spacing = 8 };
        section.Children.Add(saveName);
        section.Children.Add(projectRow);
        section.Children.Add(pickers);
        section.Children.Add(snapshotError);
        section.Children.Add(projectionPanel);
        section.Children.Add(similarButton);
        section.Children.Add(faceStatus);
        section.Children.Add(faceImage);
        return section;
    }
}
