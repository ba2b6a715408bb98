/*
 * Code-behind for a Shell page that shows one player's information and scores. It builds its view
 * model from the injected cache and club service and sets it as the binding context. A
 * UniqueIdChangedMessage arriving through WeakReferenceMessenger is copied into the view model's
 * UniqueId. The page registers for that message in the constructor, registers again on appearing
 * if needed, and unregisters on disappearing after saving. Back navigation that passes through a
 * RootPage triggers a save and then a reload. Width changes switch the phone layout, and static
 * factories supply typed bindings for the score section.
 */
using CommunityToolkit.Mvvm.Messaging;
using Contracts;
using FMDbApp.Models;
using FMDbApp.Services;
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;

namespace FMDbApp.Views
{
    [QueryProperty(nameof(UniqueId), "UniqueId")]
    public partial class PlayerInformationPage : ContentPage
    {
        private readonly SquadScoreCache _cache;
        private readonly ClubInformationService _clubService;
        private readonly PlayerInformationViewModel _viewModel;
        /// <summary>
        /// Starts at -1 so that the first size allocation with a different width gets past the
        /// equality check and sets the layout flag.
        /// </summary>
        private double _lastWidth = -1;

        public PlayerInformationPage(SquadScoreCache cache, ClubInformationService clubService)
        {
            InitializeComponent();

            _cache = cache;
            _clubService = clubService;

            // The view model gets the same cache and service instances that the page received.
            _viewModel = new PlayerInformationViewModel(cache, clubService);
            BindingContext = _viewModel;

            // WeakReferenceMessenger holds the recipient weakly, so this registration does not
            // keep the page alive by itself.
            WeakReferenceMessenger.Default.Register<UniqueIdChangedMessage>(this, (recipient, message) =>
            {
                _viewModel.UniqueId = message.Value;
            });

            ((FmShellBase)Shell.Current).RegisterRestoreHandler(RestorePageState);
        }

        protected override void OnNavigatedTo(NavigatedToEventArgs args)
        {
            base.OnNavigatedTo(args);

            if (args.NavigationMode == NavigationMode.Back)
            {
                // Takes the ContentPage descendants of the Shell's visual tree after the first
                // two. Zip cuts that sequence to the length of the navigation stack, so with a
                // stack of three entries only three pages are checked for a RootPage.
                var cameBackFromRoot = Shell.Current
                    .GetVisualTreeDescendants()
                    .OfType<ContentPage>()
                    .Skip(2 /* Flyout & hamburger content */)
                    .Zip(Shell.Current.Navigation.NavigationStack, (page, _) => page)
                    .Any(page => page.GetType() == typeof(RootPage));

                if (cameBackFromRoot)
                {
                    // SaveRequested is raised before the load command runs, so its subscribers act
                    // on the current state before it is reloaded.
                    _viewModel.SaveRequested?.Invoke(this, EventArgs.Empty);
                    _viewModel.LoadPlayerInformationCommand.Execute(null);
                }
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // A change in height alone leaves the phone-layout flag untouched.
            if (width == _lastWidth)
                return;

            _lastWidth = width;

            // Phone layout: < 648 logical points
            _viewModel.SetIsPhoneLayoutActive(width < 648);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The check avoids a second registration, which the messenger rejects with an
            // exception. The constructor's registration covers the first appearance, and this
            // covers appearances after OnDisappearing has unregistered.
            if (!WeakReferenceMessenger.Default.IsRegistered<UniqueIdChangedMessage>(this))
                WeakReferenceMessenger.Default.Register<UniqueIdChangedMessage>(this, (recipient, message) =>
                {
                    _viewModel.UniqueId = message.Value;
                });
        }

        protected async override void OnDisappearing()
        {
            base.OnDisappearing();

            _viewModel.SaveRequested?.Invoke(this, EventArgs.Empty);

            // Unregistering waits until the role profiles are saved, so messages that arrive
            // during the save still update the view model.
            await _viewModel.SaveRoleProfilesCommand.ExecuteAsync(null);
            WeakReferenceMessenger.Default.Unregister<UniqueIdChangedMessage>(this);
        }

        public bool RestorePageState(ShellNavigationState state, out ContentPage page)
        {
            // With an empty or null Uid this throws. Otherwise it reports false with a null page,
            // so it never supplies a restored page.
            if (String.IsNullOrEmpty(_viewModel.Uid))
                throw new InvalidOperationException("No existing page state.");

            page = null!;

            return false;
        }

        // Score section bindings

        internal static BindingBase PeakEffectiveCaTextBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.PeakEffectiveCaText);

        /// <summary>
        /// The converter is applied to HasMatchEngineScores before the value reaches the target
        /// property.
        /// </summary>
        internal static BindingBase HasMatchEngineScoresBinding(IValueConverter converter)
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.HasMatchEngineScores, converter: converter);

        internal static BindingBase LacksEffectiveCaBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.LacksEffectiveCa);

        internal static BindingBase HasSelectedRoleScoreBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.HasSelectedRoleScore);

        internal static BindingBase HeadlinePositionScoreBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.HeadlinePositionScore);

        /// <summary>
        /// Ring bindings take a PositionRing as their source. The null-conditional access yields
        /// null while the ring has no Score.
        /// </summary>
        internal static BindingBase RingScoreValueBinding()
            => Binding.Create(static (PositionRing ring) => ring.Score?.Value);

        internal static BindingBase RingScoreMaxBinding()
            => Binding.Create(static (PositionRing ring) => ring.Score?.Max);

        internal static BindingBase RingScoreLabelBinding()
            => Binding.Create(static (PositionRing ring) => ring.Score?.Label);

        internal static BindingBase RingSelectCommandBinding()
            => Binding.Create(static (PositionRing ring) => ring.SelectCommand);

        internal static BindingBase RingScoreIdBinding()
            => Binding.Create(static (PositionRing ring) => ring.Score?.Id);

        /// <summary>
        /// A null SelectedRoleScore makes the bound value, max and label null instead of throwing.
        /// </summary>
        internal static BindingBase SelectedRoleScoreValueBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.SelectedRoleScore?.Value);

        internal static BindingBase SelectedRoleScoreMaxBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.SelectedRoleScore?.Max);

        internal static BindingBase SelectedRoleScoreLabelBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.SelectedRoleScore?.Label);

        internal static BindingBase ShowRolesCommandBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.ShowRolesCommand);

        internal static BindingBase SelectedRolePhaseTextBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.SelectedRolePhaseText);

        internal static BindingBase DevelopmentScoreValueBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.DevelopmentScoreValue);

        internal static BindingBase ShowsDevelopmentScoreBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.ShowsDevelopmentScore);

        internal static BindingBase ShowAllMatchEngineScoresCommandBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.ShowAllMatchEngineScoresCommand);

        internal static BindingBase ShowsAllMatchEngineScoresBinding()
            => Binding.Create(static (PlayerInformationViewModel vm) => vm.ShowsAllMatchEngineScores);
    }
}
