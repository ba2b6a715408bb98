/*
 * Draws the name cell of the player search grid, with its copy button and either a target star or
 * a shortlist button, and turns column values into cell text, hover notes and style classes. It
 * also runs the pinned position profile: choosing it, switching tier, copying from another
 * profile, saving, reverting, and a live loop that searches again when the filters move. A press
 * on a cell button stops at the button, calls an injected service, keeps any failure in fields
 * such as _targetFailedId or _shortlistFailedId, then re-renders so the next render shows that
 * state. Service events are pushed onto the renderer through InvokeAsync, and Dispose unhooks
 * them.
 */
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Squad;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using IxreVia.ViewModels;

namespace FMDbApp.Components
{
    /// <summary>Player search grid and profile management.</summary>
    public partial class PlayerSearch : ComponentBase, IDisposable
    {
        /// <summary>
        /// Blazor's injector sets these [Inject] properties after construction, so default! only
        /// quiets the nullable warning and they must not be read from a constructor.
        /// </summary>
        [Inject]
        private NonCheatMode NonCheatMode { get; set; } = default!;

        [Inject]
        private ProfileSearchSession Profiles { get; set; } = default!;

        [Inject]
        private PassPromptService Pass { get; set; } = default!;

        [Inject]
        private EntitlementService Entitlements { get; set; } = default!;

        [Inject]
        private SearchFacePrefetch FacePrefetch { get; set; } = default!;

        [Inject]
        private PluginSetupDialogService PluginSetup { get; set; } = default!;

        [Inject]
        private SaveWatchService SaveWatch { get; set; } = default!;

        [Inject]
        private PlayerDatabaseService Database { get; set; } = default!;

        [Inject]
        private PendingSaveChanges Pending { get; set; } = default!;

        [Inject]
        private ShortlistService Shortlist { get; set; } = default!;

        [Inject]
        private PlayerSearchReadyService Ready { get; set; } = default!;

        /// <summary>
        /// A player's name as a grid cell, with a button that copies it and, beside it, the target star
        /// on a pinned profile or the shortlist button otherwise.
        /// </summary>
        private void NameCell(RenderTreeBuilder builder, PlayerRow player, string text)
        {
            // Sequence numbers must stay fixed literals because Blazor diffs by them; this method
            // uses 0-12, ShortlistButton 20-27 and TargetStar 40-47, so the children inside this
            // span never collide.
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "fm-name-cell");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "fm-name-text");
            builder.AddContent(4, text);
            builder.CloseElement();
            // True for the single player whose id CopyNameAsync last stored, so the tick shows on
            // that row alone until it is cleared.
            var copied = _copiedPlayerId == player.UniqueId;
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", copied ? "fm-copy fm-copy-done" : "fm-copy");
            builder.AddAttribute(8, "title", copied ? "Copied" : $"Copy \"{text}\"");
            builder.AddAttribute(9, "aria-label", $"Copy {text}");
            // The lambda captures this render's player and text, so a click copies the name as it
            // was drawn.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyNameAsync(player, text)));
            // Without this the button's own click climbs to the grid row behind it.
            builder.AddEventStopPropagationAttribute(11, "onclick", true);
            builder.AddMarkupContent(12, copied ? TickIcon : CopyIcon);
            builder.CloseElement();
            // Pinned is true only without a Host and with a pinned profile; otherwise the row
            // offers the shortlist instead of the target star.
            if (Pinned)
            {
                TargetStar(builder, player, text);
            }
            else
            {
                ShortlistButton(builder, player, text);
            }
            // Closes the outer fm-name-cell span from sequence 0, after the star or shortlist
            // button, so both sit inside the cell.
            builder.CloseElement();
        }

        private void TargetStar(RenderTreeBuilder builder, PlayerRow player, string text)
        {
            var isTarget = Profiles.IsTarget(player.UniqueId);
            // Set by ApplyTargetAsync when a press fails for this player; it stays until a later
            // press has any other outcome.
            var confirming = _targetFailedId == player.UniqueId;
            // Any tier other than Now is labelled youth.
            var tier = Profiles.Tier == ProfileTier.Now ? "now" : "youth";
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            // A failure takes precedence over the on-target look, so a failed press is shown even
            // on a starred player.
            builder.AddAttribute(42, "class", confirming ? "fm-copy fm-add-failed" : isTarget ? "fm-copy fm-star fm-star-on" : "fm-copy fm-star");
            // Says which position a press acts on, or why the last press did not go through.
            var toggleHint =
                confirming ? _targetError ?? "Could not change the targets" :
                isTarget ? $"This profile's position follows {text} ({tier}) - click to stop" :
                Profiles.TargetSlots.Count > 1
                    ? $"Monitor {text} ({tier}) for one of the {Profiles.TargetSlots.Count} positions sharing this profile - you pick which"
                    : $"Monitor {text} for this position ({tier}). Drag him into a target row on the Squad Planner to make him a target";
            // The same text serves as tooltip and screen-reader label, so both explain the failure
            // while it stands.
            builder.AddAttribute(43, "title", toggleHint);
            builder.AddAttribute(44, "aria-label", toggleHint);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ToggleTargetAsync(player)));
            builder.AddEventStopPropagationAttribute(46, "onclick", true);
            builder.AddMarkupContent(47, isTarget ? StarFilledIcon : StarIcon);
            builder.CloseElement();
        }

        /// <summary>
        /// Makes or unmakes a target: when several positions share the profile, the user is asked
        /// which one first.
        /// </summary>
        private async Task ToggleTargetAsync(PlayerRow player)
        {
            // Only adding, with more than one target slot, asks first: with Count 3 and the player
            // not a target, _slotPickFor is set and nothing changes until MonitorInSlotAsync; a
            // removal, or zero or one slot, goes straight through with a null slot.
            if (!Profiles.IsTarget(player.UniqueId) && Profiles.TargetSlots.Count > 1)
            {
                _slotPickFor = player;
                StateHasChanged();
                return;
            }
            // A null slot leaves the choice of position to Profiles.ToggleTargetAsync.
            await ApplyTargetAsync(player, null);
        }

        /// <summary>
        /// The position chosen in the asking box: the player becomes a target for that position alone.
        /// </summary>
        private async Task MonitorInSlotAsync(PlayerRow player, SquadSlot slot)
        {
            // Cleared before the await, so any render while the toggle runs no longer holds the
            // asking box open.
            _slotPickFor = null;
            await ApplyTargetAsync(player, slot);
        }

        /// <summary>
        /// Makes the player a target, or stops him being one, and remembers a press that did not go through.
        /// </summary>
        private async Task ApplyTargetAsync(PlayerRow player, SquadSlot? slot)
        {
            // AtClub and Unavailable mark this player as failed with a reason; every other outcome
            // clears both fields, so a press that goes through also removes an earlier failure
            // mark from any row. The casts give the tuple arms one common type.
            var outcome = await Profiles.ToggleTargetAsync(player.UniqueId, slot);
            (_targetFailedId, _targetError) = outcome switch
            {
                AddTargetOutcome.AtClub => ((long?)player.UniqueId, "He is already at your club"),
                AddTargetOutcome.Unavailable => ((long?)player.UniqueId, "The Squad Planner could not be read, so he was not added"),
                _ => ((long?)null, (string?)null),
            };
            StateHasChanged();
        }

        /// <summary>
        /// With a Host this is always false, so neither the star nor the live search runs there.
        /// </summary>
        private bool Pinned => Host is null && Profiles.IsPinned;

        /// <summary>
        /// Asked rather than decided for the user: unsaved edits to a profile are saved or dropped
        /// before moving on.
        /// </summary>
        private async Task KeepOrDropEditsAsync()
        {
            // With no unsaved edits, or no Shell to ask through, the method returns at once and
            // nothing is saved.
            if (!Profiles.IsDirty(Vm) || Shell.Current is null)
            {
                return;
            }
            // The alert must be shown on the main thread; it returns true for Save. Discard saves
            // nothing, and the caller goes on to its next step.
            var keep = await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayAlertAsync(
                "Unsaved changes",
                "Save your changes to this profile before moving on?",
                "Save", "Discard"));
            if (keep)
            {
                await Profiles.SaveAsync(Vm);
            }
        }

        /// <summary>Pins the chosen position's profile, or none, on its now search.</summary>
        private async Task OnProfileChosenAsync(ChangeEventArgs args)
        {
            await KeepOrDropEditsAsync();
            // A null or empty value pins no profile; a key that matches no slot also gives a null
            // slot.
            var key = args.Value as string;
            var slot = string.IsNullOrEmpty(key) ? null : Profiles.Slots.FirstOrDefault(s => s.SlotKey == key);
            // Choosing a position always starts on its now search.
            Profiles.Pin(Vm, slot, ProfileTier.Now);
            // Sorts are dropped before the new search runs.
            DropSorts();
            await SearchAsync();
        }

        /// <summary>Switching tier keeps the position and searches again.</summary>
        private async Task SelectTierAsync(ProfileTier tier)
        {
            // Pressing the tier already shown neither asks about edits nor searches.
            if (Profiles.Tier == tier)
            {
                return;
            }
            await KeepOrDropEditsAsync();
            // Re-pins the current slot, so only the tier changes.
            Profiles.Pin(Vm, Profiles.Slot, tier);
            DropSorts();
            await SearchAsync();
        }

        private async Task SaveProfileAsync()
        {
            // The re-render reflects the saved state.
            await Profiles.SaveAsync(Vm);
            StateHasChanged();
        }

        private async Task CopyFromAsync()
        {
            var current = Profiles.Slot;
            // Copying needs a current profile to copy into and a Shell to show the choices.
            if (current is null || Shell.Current is null)
            {
                return;
            }
            await KeepOrDropEditsAsync();
            // With no other profile to copy from, no sheet is shown.
            var sources = Profiles.CopySources();
            if (sources.Count == 0)
            {
                return;
            }
            // Each choice reads as the in-possession position key, a dot, then the profile name;
            // the pick is matched back to sources by its place in this array.
            var names = sources.Select(s => $"{s.PositionFor(ScoringPhase.InPossession).Key} · {s.ProfileName}").ToArray();
            var picked = await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayActionSheetAsync(
                $"Copy into {current.ProfileName} from", "Cancel", null, names));
            // Cancel, or a dismissed sheet, gives a string not in names and so -1; if two labels
            // are the same, IndexOf returns the first one.
            var pickedIndex = Array.IndexOf(names, picked);
            if (pickedIndex < 0)
            {
                return;
            }
            var source = sources[pickedIndex];

            var scope = await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayActionSheetAsync(
                $"Which of {source.ProfileName}'s searches? This profile keeps its own effective CA and role fit minimums.",
                "Cancel", null, "Now and youth", "Now", "Youth"));
            // Any answer but the three offered, Cancel or null included, ends without copying.
            if (scope is not ("Now and youth" or "Now" or "Youth"))
            {
                return;
            }
            // "Now and youth" gives now and youth both true, "Now" gives now only, "Youth" gives
            // youth only.
            await Profiles.CopyFromAsync(Vm, source, now: scope != "Youth", youth: scope != "Now");
            DropSorts();
            await SearchAsync();
        }

        private async Task RevertProfileAsync()
        {
            // Revert is synchronous; the search then shows the restored filters, and the sorts are
            // left as they were.
            Profiles.Revert(Vm);
            await SearchAsync();
        }

        private void ToggleShared(string key) => Profiles.ToggleShared(key);

        /// <summary>
        /// Everything the owner has set, serialised in a fixed order so two readings of the same filters
        /// are the same string. This is the whole test of whether the shown search is still the one on
        /// the filters.
        /// </summary>
        private string FiltersNow() => System.Text.Json.JsonSerializer.Serialize(Vm.TakeSnapshot());

        /// <summary>
        /// Watches the filters while a profile is pinned, and reruns the search when they have moved.
        /// </summary>
        private async Task RunLiveSearchAsync()
        {
            // Kept in a field so Dispose can dispose it; a disposed PeriodicTimer makes
            // WaitForNextTickAsync return false, which ends the loop.
            _liveTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
            try
            {
                while (await _liveTimer.WaitForNextTickAsync())
                {
                    // These checks run off the renderer; the loop skips ticks while not pinned,
                    // before the first load, or while a search is running, so searches never pile
                    // up.
                    if (Pinned && _loaded && !Vm.IsBusy)
                    {
                        // The comparison and the search run on the renderer's context, so they see
                        // the view model as the UI does.
                        await InvokeAsync(async () =>
                        {
                            // Searches only when the serialised snapshot differs from the one kept
                            // in _searchedFilters.
                            if (FiltersNow() != _searchedFilters)
                            {
                                await SearchAsync();
                            }
                        });
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Adds a player to the current shortlist, or takes him off it.
        /// </summary>
        private void ShortlistButton(RenderTreeBuilder builder, PlayerRow player, string text)
        {
            // The listed state comes from the local _shortlisted set, reloaded by
            // ReloadShortlistedAsync, not from a call to the service on each render.
            var listed = _shortlisted.Contains(player.UniqueId);
            // A failed press shows it failed.
            var failed = _shortlistFailedId == player.UniqueId;
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            // A failure takes precedence over the on-list look.
            builder.AddAttribute(22, "class", failed ? "fm-copy fm-add-failed" : listed ? "fm-copy fm-on-list" : "fm-copy");
            var note = listed ? $"Remove {text} from the {Shortlist.CurrentName} shortlist" : $"Add {text} to the {Shortlist.CurrentName} shortlist";
            // The tooltip carries the failure reason, but the aria-label always names the action a
            // press will take.
            builder.AddAttribute(23, "title", failed ? _shortlistError ?? "Could not change the shortlist" : listed ? $"{text} is on the {Shortlist.CurrentName} shortlist - click to remove" : note);
            builder.AddAttribute(24, "aria-label", note);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ToggleShortlistAsync(player)));
            builder.AddEventStopPropagationAttribute(26, "onclick", true);
            // A failed press shows the plus icon even on a listed player.
            builder.AddMarkupContent(27, listed && !failed ? TickIcon : PlusIcon);
            builder.CloseElement();
        }

        private async Task ToggleShortlistAsync(PlayerRow player)
        {
            var id = player.UniqueId;
            // Whether to add or remove is decided from the local set, so the press always does the
            // opposite of what the button shows.
            var removing = _shortlisted.Contains(id);
            // Task.Run keeps the Add or Remove call off the render thread; the await returns to
            // the renderer's context for the updates below.
            var result = await Task.Run(() => removing ? Shortlist.Remove(id) : Shortlist.Add(id));
            // AlreadyPresent counts as added and NotPresent as removed, so the local set follows
            // the list either way; any other outcome leaves the set alone and records the error
            // for this one player.
            switch (result.Outcome)
            {
                case ShortlistChange.Added:
                case ShortlistChange.AlreadyPresent:
                    _shortlisted.Add(id);
                    _shortlistFailedId = null;
                    _shortlistError = null;
                    break;
                case ShortlistChange.Removed:
                case ShortlistChange.NotPresent:
                    _shortlisted.Remove(id);
                    _shortlistFailedId = null;
                    _shortlistError = null;
                    break;
                default:
                    _shortlistFailedId = id;
                    _shortlistError = result.Error;
                    break;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Copies the name to the clipboard from .NET and marks the button as copied for a moment.
        /// A copy that fails is dropped quietly.
        /// </summary>
        private async Task CopyNameAsync(PlayerRow player, string name)
        {
            // An empty name is not copied and shows no tick.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            try
            {
                // The clipboard is set on the main thread; any exception ends the method with no
                // tick shown.
                await MainThread.InvokeOnMainThreadAsync(() => Clipboard.Default.SetTextAsync(name));
            }
            catch
            {
                return;
            }
            _copiedPlayerId = player.UniqueId;
            StateHasChanged();
            await Task.Delay(CopiedFeedback);
            // The tick is cleared only if it still belongs to this player: copy A, then B within
            // CopiedFeedback, and A's wait finds B's id and leaves B's tick in place.
            if (_copiedPlayerId == player.UniqueId)
            {
                _copiedPlayerId = null;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Whether a column shows a projection of the player at his peak rather than of him now.
        /// </summary>
        private static bool IsPeak(PlayerColumn column)
            => MatchEngineScoreColumns.PeakSource(column.Property) is not null
               || column.Property == "PeakPairEffectiveCa";

        /// <summary>
        /// The first matching arm wins, so nulls are caught per scale before formatting, and the
        /// not-for-sale price check comes before the N0 format. For example, Delta 3 gives "+3" and
        /// -2 gives "-2"; Effective 12 gives "12.0"; a null EffectiveCa gives "—" on a peak column
        /// and "uncal." otherwise; gender 1 gives Male; a null with no matching arm gives an empty
        /// string.
        /// </summary>
        private static string Format(PlayerColumn column, object? value) => column.Scale switch
        {
            PlayerColumnScale.EffectiveCa when value is null => IsPeak(column) ? "—" : "uncal.",
            PlayerColumnScale.Adjusted when value is double d => StarRating.Glyphs(d),
            PlayerColumnScale.Adjusted when value is null => "—",
            PlayerColumnScale.Attribute or PlayerColumnScale.Score or PlayerColumnScale.Plain
                or PlayerColumnScale.Skill or PlayerColumnScale.Effective or PlayerColumnScale.Delta
                or PlayerColumnScale.BandHigh when value is null => "—",
            _ when value is int i && column.Property == "AskingPriceGbp" && LikelyPriceColumns.IsNotForSale(i) => "Not available",
            _ when value is int i && (column.Property == "WageGbpPerWeek" || column.Property == "AskingPriceGbp") => i.ToString("N0"),
            PlayerColumnScale.Effective when value is int i => i.ToString("F1"),
            PlayerColumnScale.Effective when value is double d => d.ToString("F1"),
            PlayerColumnScale.Delta when value is int d => d > 0 ? $"+{d}" : d.ToString(),
            PlayerColumnScale.Skill when value is double d => d.ToString("F1"),
            PlayerColumnScale.BandHigh when value is double d => SkillBands.Name(SkillBands.Of(d)),
            PlayerColumnScale.AttributeAverage when value is double d => d.ToString("F0"),
            _ when value is int i && column.Property == "Gender" => i switch
            {
                1 => "Male",
                2 => "Female",
                _ => "—",
            },
            _ when value is bool b => b ? "Yes" : "No",
            _ => value?.ToString() ?? "",
        };

        /// <summary>
        /// The hover note for a score cell: what the figure means, or why there is none.
        /// </summary>
        private static string? CellTitle(PlayerColumn column, object? value) => column.Scale switch
        {
            PlayerColumnScale.EffectiveCa when value is null =>
                IsPeak(column)
                    ? "No projection of him: peak effective CA comes from attribute projection, part of the pass."
                    : "Uncalibrated: this position has too few players in this database to say what his score is worth in CA.",
            PlayerColumnScale.BandHigh when value is double d =>
                $"{d:F1}th percentile for his level",
            PlayerColumnScale.BandHigh when value is null => "Not measured for this position",
            PlayerColumnScale.Adjusted when value is double d => StarRating.Describe(d),
            PlayerColumnScale.Adjusted when value is null => "Not rated at this position",
            _ => null,
        };

        /// <summary>
        /// Injury proneness is graded the other way round, since a high value is bad: 16 gives
        /// fm-attr-low, 12 gives fm-attr-mid, 5 gives fm-attr-high. Skill doubles are rounded
        /// first, and Math.Round rounds halves to even, so 54.5 becomes 54 and gets the 40-54
        /// class. A null on a graded scale gives fm-score-none.
        /// </summary>
        private static string CellClass(PlayerColumn column, object? value) => column.Scale switch
        {
            PlayerColumnScale.Attribute when value is int i && column.Property == "InjuryProneness" =>
                i >= 15 ? "fm-attr-low" : i >= 12 ? "fm-attr-mid" : "fm-attr-high",
            PlayerColumnScale.Attribute when value is int i => AttributeClass(i),
            PlayerColumnScale.Score when value is int i => ScoreClass(i),
            PlayerColumnScale.Skill when value is double d => ScoreClass((int)Math.Round(d)),
            PlayerColumnScale.Effective when value is double d => FitClass(d),
            PlayerColumnScale.Effective when value is int i => FitClass(i),
            PlayerColumnScale.BandHigh when value is double d => $"fm-band {BandClass(SkillBands.Of(d))}",
            PlayerColumnScale.Delta when value is int d => $"fm-delta {(d > 0 ? "fm-delta-plus" : d < 0 ? "fm-delta-minus" : "fm-delta-level")}",
            PlayerColumnScale.EffectiveCa when value is int => "fm-effca",
            PlayerColumnScale.EffectiveCa when value is null => IsPeak(column) ? "fm-score-none" : "fm-score-none fm-uncalibrated",
            PlayerColumnScale.Adjusted when value is double => "fm-stars",
            PlayerColumnScale.Adjusted or PlayerColumnScale.Attribute or PlayerColumnScale.Score
                or PlayerColumnScale.Skill or PlayerColumnScale.Effective or PlayerColumnScale.BandHigh
                or PlayerColumnScale.Delta when value is null => "fm-score-none",
            _ => "",
        };

        /// <summary>The style class for a skill band.</summary>
        private static string BandClass(SkillBand band) => band switch
        {
            SkillBand.Elite => "fm-band-elite",
            SkillBand.Strong => "fm-band-strong",
            SkillBand.Average => "fm-band-average",
            SkillBand.Below => "fm-band-below",
            _ => "fm-band-poor",
        };

        /// <summary>Role fit effective attributes.</summary>
        private static string FitClass(double value)
            => value >= 14 ? "fm-attr-good" : value >= 11 ? "fm-attr-mid" : value >= 8 ? "fm-attr-high" : "fm-attr-low";

        /// <summary>20-point raw attributes.</summary>
        private static string AttributeClass(int value)
            => value >= 15 ? "fm-attr-good" : value >= 11 ? "fm-attr-high" : value >= 8 ? "fm-attr-mid" : "fm-attr-low";

        /// <summary>1..100 scores.</summary>
        private static string ScoreClass(int value)
            => value >= 70 ? "fm-attr-good" : value >= 55 ? "fm-attr-high" : value >= 40 ? "fm-attr-mid" : "fm-attr-low";

        /// <summary>The revealed block changed size: the grid's columns are built once, so rebuild to match.</summary>
        private void OnColumnsWidened(object? sender, System.EventArgs e) => InvokeAsync(ReloadGridAsync);

        /// <summary>The switch only changes how figures are shown, so it reloads the grid.</summary>
        private void OnNonCheatChanged() => InvokeAsync(async () =>
        {
            // The figures are fetched before anything is rebuilt, so the grid reloads with the new
            // display.
            Vm.Figures = await NonCheatMode.FiguresAsync();
            // Resetting the stored snapshot to the current filters means the live loop sees no
            // difference and starts no search of its own; the grid is reloaded instead.
            _searchedFilters = FiltersNow();
            await ReloadGridAsync();
            StateHasChanged();
        });

        /// <summary>Coming back to the page picks up a build that happened elsewhere.</summary>
        private void OnPageAppearing(object? sender, System.EventArgs e) =>
            InvokeAsync(RefreshForDatabaseAsync);

        /// <summary>A finished database build refreshes the page.</summary>
        private void OnDatabaseUpdated(BuildOutcome outcome) => InvokeAsync(RefreshForDatabaseAsync);

        /// <summary>
        /// Picks up a profile the Squad Planner asked for and a rebuilt database, then reloads which
        /// players are on the shortlist.
        /// </summary>
        private async Task RefreshForDatabaseAsync()
        {
            // Nothing is refreshed before the first load has finished.
            if (!_loaded)
            {
                return;
            }
            // A profile requested by the Squad Planner is taken only without a Host;
            // ConsumeRequest is called first, so Load and the search below run only when it
            // returns true.
            if (Host is null && Profiles.ConsumeRequest())
            {
                Profiles.Load(Vm);
                Vm.ShowsProfileScores = Pinned;
                DropSorts();
                await SearchAsync();
            }
            // The generation is recorded before reloading, so a second call during the reload does
            // not reload again for the same build.
            if (Database.Generation != _generationShown)
            {
                _generationShown = Database.Generation;
                await Vm.EnsureLoadedAsync();
                await ReloadGridAsync();
            }
            // The shortlist state is reloaded on every refresh after the first load, whether or
            // not anything above ran.
            await ReloadShortlistedAsync();
        }

        public void Dispose()
        {
            // Disposing the timer ends RunLiveSearchAsync's loop.
            _liveTimer?.Dispose();
            Vm.PropertyChanged -= OnViewModelChanged;
            Vm.ColumnsWidened -= OnColumnsWidened;
            NonCheatMode.Changed -= OnNonCheatChanged;
            // Appearing is unhooked only without a Host, and only then is Ready told the page is
            // gone.
            if (Host is null)
            {
                Ready.Appearing -= OnPageAppearing;
            }
            SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;
            Pending.Discarded -= OnPendingDiscarded;
            if (Host is null)
            {
                Ready.NotifyGone();
            }
        }

}
}
