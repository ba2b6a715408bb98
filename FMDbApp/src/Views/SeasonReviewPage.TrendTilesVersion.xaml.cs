/*
 * Builds the season review screen's code-behind: the view model passed to the constructor becomes
 * the binding context, so every binding built here resolves by property name against it. The
 * static factories create the trend tile template and the movers and formation sections in code,
 * to be placed under that context. The tap handlers read the tapped item from the gesture
 * parameter and hand navigation to FMTrendsShellPage or Shell. Exceptions from initialisation and
 * from the movers handlers are caught and discarded, so a failure leaves the page as it is.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;

namespace FMDbApp.Views
{
    /// <summary>
    /// Code-behind for the Season Review page. It owns the page's
    /// <see cref="SeasonReviewViewModel"/>, initialises it when the page appears,
    /// and lets the tap handlers push the detail pages.
    /// </summary>
    public partial class SeasonReviewPage : ContentPage
    {
        public SeasonReviewViewModel ViewModel { get; }

        public SeasonReviewPage(SeasonReviewViewModel viewModel)
        {
            InitializeComponent();
            // The chained assignment stores the instance in ViewModel and also makes it the
            // binding context, so the property and the bindings refer to the same object.
            BindingContext = ViewModel = viewModel;
        }

        /// <summary>
        /// OnAppearing runs each time the page is shown, including on return from a detail page, so
        /// InitializeAsync is called again on each appearance; the async void override means any
        /// error would otherwise be unobserved, hence the empty catch.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try { await ViewModel.InitializeAsync(); }
            catch { }
        }

        /// <summary>Opens the match record for the game a trend tile belongs to.</summary>
        internal void OnTrendTapped(object? sender, TappedEventArgs e) =>
            FMTrendsShellPage.NavigateToMatches(dateFilterInt: (e.Parameter as TrendTile)?.DateFilter);

        /// <summary>Opens the mover trajectories for the mover group of the tapped line.</summary>
        internal void OnMoversTapped(object? sender, TappedEventArgs e)
        {
            try
            {
                // Taps whose parameter is not a MoverLine do nothing.
                if (e.Parameter is not MoverLine line) return;
                // A new SeasonReviewMoversStore is built over the view model's current Report on
                // every tap rather than kept between taps.
                FMTrendsShellPage.NavigateToMoverTrajectories(line.MoversTab,
                    new SeasonReviewMoversStore(ViewModel.Report));
            }
            catch { }
        }

        /// <summary>Opens the season's movers screen.</summary>
        internal void OnMoversMoreTapped(object? sender, TappedEventArgs e)
        {
            try { ViewModel.OpenMovers(); } catch { }
        }

        /// <summary>
        /// Opens a player's detail page; the handler returns without navigating when the card or
        /// its Person is missing, when PlayerNavigationInfo yields null, or when the reader finds
        /// no player data.
        /// </summary>
        internal void OnPlayerTapped(object? sender, TappedEventArgs e)
        {
            if (e.Parameter is not SlotCard { Person: not null } card) return;
            var context = new LeagueReportDataContext(ViewModel.Report.LeagueReport);
            var navigation = FMTrendsShellPage.PlayerNavigationInfo(card.Person, context);
            if (navigation == null) return;
            (_, var playersDb, var detailDb, var reader) = navigation.Value;
            var playerData = reader.GetPlayerData(card.Person.PlayerAndLevel.Player as FMTools.Player);
            if (playerData == null) return;
            // The navigation task is not awaited, so the handler returns while Shell navigation is
            // still in progress.
            _ = Shell.Current.GoToAsync(FMShellPage.PlayerDetailRoute(),
                new ShellNavigationQueryAttributes(
                    card.Person.PlayerAndLevel, playersDb,
                    DataContext: context, PlayerData: playerData, DbPath: detailDb));
        }

        /// <summary>Template for a trend tile: value, change coloured by its tone,
        /// the sparkline of its points and the three season captions.</summary>
        internal static DataTemplate CreateTrendTileTemplate(IValueConverter toneConverter) => new DataTemplate(() =>
        {
            var value = new Label();
            value.SetBinding(Label.TextProperty, new Binding(nameof(TrendTile.Value)));

            var change = new Label();
            change.SetBinding(Label.TextProperty, new Binding(nameof(TrendTile.Change)));
            // ChangeTone is run through the supplied converter to get the text colour of the
            // change line.
            change.SetBinding(Label.TextColorProperty, new Binding(nameof(TrendTile.ChangeTone), converter: toneConverter));

            var sparkline = new SparklineView();
            sparkline.SetBinding(SparklineView.PointsProperty, new Binding(nameof(TrendTile.Points)));
            sparkline.SetBinding(SparklineView.SelectedProperty, new Binding(nameof(TrendTile.Selected)));

            var seasons = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
            };
            // Builds three equal star columns, and column i binds to Seasons[i]; for example, i =
            // 1 gives the path "Seasons[1]" in the middle column.
            for (int i = 0; i < 3; i++)
            {
                var season = new Label();
                season.SetBinding(Label.TextProperty, new Binding($"Seasons[{i}]"));
                seasons.Add(season, i);
            }

            return new VerticalStackLayout { Children = { value, change, sparkline, seasons } };
        });

        /// <summary>The movers block: the empty-state line, then the risers and the
        /// fallers, each opening the movers screen when tapped.</summary>
        internal static View CreateMoversSection(DataTemplate moverTemplate)
        {
            var empty = new Label();
            empty.SetBinding(Label.TextProperty, new Binding(nameof(SeasonReviewViewModel.MoversEmptyLine)));
            // Only the empty-state label is hidden through HasMoversEmptyLine; the risers and
            // fallers lists keep their own visibility.
            empty.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(SeasonReviewViewModel.HasMoversEmptyLine)));

            var risers = CreateMoverList(nameof(SeasonReviewViewModel.Risers), moverTemplate);
            var fallers = CreateMoverList(nameof(SeasonReviewViewModel.Fallers), moverTemplate);

            return new VerticalStackLayout { Children = { empty, risers, fallers } };
        }

        /// <summary>
        /// itemsPath is resolved against the binding context the list inherits, so callers pass a
        /// view model property name such as Risers.
        /// </summary>
        private static View CreateMoverList(string itemsPath, DataTemplate moverTemplate)
        {
            var list = new VerticalStackLayout();
            BindableLayout.SetItemTemplate(list, moverTemplate);
            list.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(itemsPath));

            // The tap recognizer sits on the whole list rather than on each item, so a tap
            // anywhere in it runs OpenMoversCommand, whatever mover was under the finger.
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(SeasonReviewViewModel.OpenMoversCommand)));
            list.GestureRecognizers.Add(tap);
            return list;
        }

        /// <summary>The formation block: the formation line and, when there are any,
        /// one card per slot.</summary>
        internal static View CreateSlotsSection(IValueConverter slotConverter)
        {
            var formation = new Label();
            formation.SetBinding(Label.TextProperty, new Binding(nameof(SeasonReviewViewModel.FormationLine)));

            var slots = new VerticalStackLayout();
            // HasSlots hides the whole card list, while the formation line above it stays visible.
            slots.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(SeasonReviewViewModel.HasSlots)));
            BindableLayout.SetItemTemplate(slots, new DataTemplate(() =>
            {
                var card = new Border();
                // The "." path hands the whole SlotCard to the converter, which chooses the card's
                // background colour from it.
                card.SetBinding(VisualElement.BackgroundColorProperty, new Binding(".", converter: slotConverter));

                var label = new Label();
                label.SetBinding(Label.TextProperty, new Binding(nameof(SlotCard.Label)));
                card.Content = label;
                return card;
            }));
            slots.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(SeasonReviewViewModel.Slots)));

            return new VerticalStackLayout { Children = { formation, slots } };
        }
    }
}
