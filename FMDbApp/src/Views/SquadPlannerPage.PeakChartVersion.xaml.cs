/*
 * Builds the squad planner page and, in code, the peak chart card template. The constructor
 * resolves the view model and connects its property changes and events to page methods, a popup
 * and navigation. It also starts an asynchronous load whose figures are handed back on the main
 * thread. CreatePeakChartCard stacks a header, a bindable list of bar rows made by
 * CreatePeakBarRow, and a coverage row. Both kinds of row use the same 190-unit name column, so
 * their year cells line up. FindStaticResource supplies colours and styles, looking in page
 * resources before application resources.
 */
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using IxreVia.ViewModels.Squad;
using IxreVia.ViewModels.Players;
using FMDbApp.Controls;
using FMDbApp.Popups;

namespace FMDbApp.Views {
    public partial class SquadPlannerPage {
        public SquadPlannerPage() {
            InitializeComponent();

            _viewModel = Resolve<SquadPlannerViewModel>();
            // Only TransferSpend and PeakChart changes are forwarded to page methods; any other
            // property name falls through with no action.
            _viewModel.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(SquadPlannerViewModel.TransferSpend)) {
                    ShowTransferSpend(_viewModel.TransferSpend);
                } else if (e.PropertyName == nameof(SquadPlannerViewModel.PeakChart)) {
                    ShowPeakYears(_viewModel.PeakChart.Years);
                }
            };
            BindingContext = _viewModel;

            _phraseSharer = Resolve<PhraseSharer>();
            _phraseSharer.ConfigureFormsPage(this);

            var nonCheat = Resolve<Services.NonCheatMode>();
            _viewModel.NonCheatMode = nonCheat;
            // The continuation may run on whatever thread finishes the load, so the Figures
            // assignment is posted to the main thread. Because ContinueWith is given no options,
            // it runs whether the load succeeds or faults, and the returned task is discarded.
            _ = nonCheat.EnsureLoadedAsync().ContinueWith(_ => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(()
                => _viewModel.Figures = nonCheat.Figures));

            // SlotTip is shared: HoverTip shows it, and it fetches figures through the FiguresFor
            // delegate, which forwards slot, player and tier to the view model.
            HoverTip.Slot = SlotTip;
            // The event argument is a three-item tuple, unpacked positionally into the hover
            // handler.
            _viewModel.SlotSummaryChanged += (_, e) => OnSlotSummaryHover(e.Item1, e.Item2, e.Item3);
            _viewModel.LeagueSpreadTapped += (_, spread) =>
                _ = this.ShowPopupAsync(new SquadLeagueSpreadPopup(spread));
            SlotTip.FiguresFor = (slot, player, tier) => _viewModel.FiguresFor(slot, player, tier);
            var profiles = Resolve<IxreVia.ViewModels.Players.ProfileSearchSession>();
            // The slot is stored in the search session with the Now tier before navigating to the
            // PlayerSearch route.
            _viewModel.PassportRequested += (_, slot) => {
                profiles.Request(slot, ProfileTier.Now);
                _ = Shell.Current.GoToAsync("PlayerSearch");
            };

        }

        /// <summary>
        /// One peak chart card: a header with the position and role, one row
        /// of year cells per player, and a Coverage row under it.
        /// </summary>
        internal VerticalStackLayout CreatePeakChartCard() {
            var stack = new VerticalStackLayout { Padding = new Thickness(0, 7, 0, 0) };

            var header = new HorizontalStackLayout {
                Spacing = 5,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // The header tooltip binds to Title on whatever item the card is bound to.
            header.SetBinding(ToolTipProperties.TextProperty, "Title");

            var position = new Label {
                FontSize = 10.5,
                VerticalOptions = LayoutOptions.Center
            };
            position.SetBinding(Label.TextProperty, "PositionKey");
            position.SetValue(Label.TextColorProperty, FindStaticResource("AccentLight"));
            header.Children.Add(position);

            var role = new Label {
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            role.SetBinding(Label.TextProperty, "RoleLabel");
            role.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
            header.Children.Add(role);
            stack.Children.Add(header);

            var bars = new VerticalStackLayout();
            // BindableLayout calls CreatePeakBarRow once per item in Bars, so each bar row gets
            // its own controls and tap recognizer.
            bars.SetBinding(BindableLayout.ItemsSourceProperty, "Bars");
            BindableLayout.SetItemTemplate(bars, new DataTemplate(CreatePeakBarRow));
            stack.Children.Add(bars);

            // The fixed 190-unit first column matches the bar rows, keeping coverage cells
            // directly under the players' year cells.
            var coverage = new Grid {
                ColumnDefinitions = { new ColumnDefinition(new GridLength(190)), new ColumnDefinition(GridLength.Star) },
                HeightRequest = 18
            };
            coverage.Children.Add(new Label {
                Text = "COVERAGE",
                Style = (Style)FindStaticResource("EyebrowLabelStyle"),
                VerticalOptions = LayoutOptions.Center
            });
            var coverageCells = new PeakYearsCellsView();
            Grid.SetColumn(coverageCells, 1);
            coverageCells.SetBinding(PeakYearsCellsView.CellsProperty, "Coverage");
            // IsCoverage is a fixed value, not a binding, so this cells view always draws in
            // coverage mode.
            coverageCells.SetValue(PeakYearsCellsView.IsCoverageProperty, true);
            coverage.Children.Add(coverageCells);
            stack.Children.Add(coverage);

            var separator = new BoxView {
                HeightRequest = 1,
                Margin = new Thickness(0, 8, 0, 0)
            };
            separator.SetValue(BoxView.ColorProperty, FindStaticResource("LineSoft"));
            stack.Children.Add(separator);

            return stack;
        }

        private Grid CreatePeakBarRow() {
            var row = new Grid {
                ColumnDefinitions = { new ColumnDefinition(new GridLength(190)), new ColumnDefinition(GridLength.Star) },
                HeightRequest = 18
            };

            var name = new Label {
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 0, 10, 0)
            };
            // The nested path reads Name from the row item's Player.
            name.SetBinding(Label.TextProperty, "Player.Name");
            name.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
            name.SetBinding(ToolTipProperties.TextProperty, "Title");

            var tap = new TapGestureRecognizer();
            // Each generated row wires its own recognizer to OnPeakNameTapped.
            tap.Tapped += OnPeakNameTapped;
            name.GestureRecognizers.Add(tap);

            // When the row item's IsTarget matches the trigger value, the name turns italic; the
            // cells view binds the same flag separately.
            var isTarget = new DataTrigger(typeof(Label)) {
                Binding = new Binding("IsTarget"),
                Value = "True"
            };
            isTarget.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Italic });
            name.Triggers.Add(isTarget);
            row.Children.Add(name);

            var cells = new PeakYearsCellsView();
            Grid.SetColumn(cells, 1);
            cells.SetBinding(PeakYearsCellsView.CellsProperty, "Years");
            cells.SetBinding(PeakYearsCellsView.IsTargetProperty, "IsTarget");
            row.Children.Add(cells);

            return row;
        }

        /// <summary>
        /// Page resources take precedence, with application resources as the fallback; the
        /// null-forgiving operator assumes Application.Current is set.
        /// </summary>
        private object FindStaticResource(string key) =>
            Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];
    }
}
