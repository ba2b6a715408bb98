/*
 * Renders a read-only modal for one staff row, building its markup by hand in BuildRenderTree, and
 * can switch to a projected view of the same man. The Shown property chooses between the Row
 * passed in and a row built from a projection fetched through the career gateway. Facts, roles and
 * attributes are read from Shown, while the deltas beside them are measured against Row.
 * OnParametersSet drops all projection state whenever a different StaffId arrives, and
 * OnProjectAsync passes the pass check, then loads the projection once and caches it. The figure
 * format from NonCheatMode decides whether numbers, rings, words or hidden blocks appear.
 */
using System.Globalization;
using IxreVia.Contracts;
using IxreVia.Contracts.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxreVia.ViewModels.Hosting;
using Radzen;
using Radzen.Blazor;
using IxreVia.ViewModels.Staff;

namespace FMDbApp.Components;

/// <summary>
/// One staff member in a popup: his facts, his attributes, the roles he
/// suits and his hidden values. Read only: nothing here edits the game. With
/// the pass he can be shown as projected some seasons ahead.
/// </summary>
public class StaffInfoPopup : ComponentBase
{
    // The staff member shown and the game date his contract is measured from.
    [Parameter, EditorRequired] public StaffRow Row { get; set; } = null!;
    /// <summary>
    /// Compared as plain text with the projection's AsOf in AsOfText, and handed with the contract
    /// expiry to ContractUrgency to colour the Contract to fact.
    /// </summary>
    [Parameter] public string? GameDate { get; set; }

    // A note shown as a banner above the figures when he is not projected.
    [Parameter] public string? Note { get; set; }

    /// <summary>
    /// Invoked by the backdrop, the × button and the foot button, all through Close; the popup
    /// never hides itself, so the parent must act on this callback.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    // Whether the projection switch is offered.
    [Parameter] public bool AllowProjection { get; set; } = true;

    /// <summary>
    /// Figures below reads the format from this service on every access, so a change of mode shows
    /// on the next render with no state kept here.
    /// </summary>
    [Inject] private FMDbApp.Services.NonCheatMode NonCheatMode { get; set; } = null!;
    private FigureFormat Figures => NonCheatMode.Figures;

    // The attribute blocks and hidden values FM shows for him: the same
    // groups the staff list models, so the two cannot drift apart.
    private static readonly (string Property, string Label)[]
        Coaching = Items(StaffInfo.Coaching),
        Mental = Items(StaffInfo.Mental),
        Knowledge = Items(StaffInfo.Knowledge),
        Medical = Items(StaffInfo.Medical),
        Personality = Items(StaffInfo.Personality),
        Management = Items(StaffInfo.Management),
        Style = Items(StaffInfo.Style);

    /// <summary>
    /// The three services used only by OnProjectAsync: the pass check, the loaded career handle and
    /// the gateway that reads the projection for that career.
    /// </summary>
    [Inject] private FMDbApp.Services.Pass.PassPromptService Pass { get; set; } = null!;
    [Inject] private ICareerContext Careers { get; set; } = null!;
    [Inject] private ICareerGateway Gateway { get; set; } = null!;

    /// <summary>
    /// Set true only in OnProjectAsync, after a projection with at least one point is in hand; it
    /// drives the banner, the horizon buttons, the deltas and Shown.
    /// </summary>
    private bool _projecting;
    /// <summary>
    /// True while the projection is fetched; the switch is disabled meanwhile so a second toggle
    /// cannot start a second fetch.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The horizon shown, set by the horizon buttons. If no projection point has this many seasons,
    /// Shown falls back to today's row.
    /// </summary>
    private int _seasons = 3;
    // Which staff the projection below was read for, so a reused popup never
    // shows one man's future under another's name.
    private long _projectionFor = -1;
    /// <summary>
    /// Used as the switch's key: bumping it makes Blazor discard and rebuild the RadzenSwitch, so a
    /// switch the user flipped on snaps back to _projecting's false value when the projection is
    /// refused.
    /// </summary>
    private int _projectKey;
    /// <summary>
    /// Fetched once per staff member and kept while the popup shows him, so turning the switch off
    /// and on again does not read it twice.
    /// </summary>
    private StaffProjectionDto? _projection;
    /// <summary>
    /// Rows already built per horizon, keyed by seasons ahead, so Shown runs
    /// StaffProjectionModel.At at most once for each horizon.
    /// </summary>
    private readonly Dictionary<int, StaffRow> _atHorizon = new();
    /// <summary>
    /// The message shown under the banner when the projection is refused or fails; cleared at each
    /// toggle and on a new staff member.
    /// </summary>
    private string? _projectionProblem;

    private static IReadOnlyList<int> Horizons => StaffProjectionModel.Horizons;

    /// <summary>
    /// Runs once, when the static arrays are first set up, turning each group's items into property
    /// and label pairs in the group's order.
    /// </summary>
    private static (string Property, string Label)[] Items(StaffAttributeGroup group) =>
        group.Items.Select(i => (i.Property, i.Label)).ToArray();

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor can diff each render against the last. Numbers
    /// inside loops repeat on each pass, which is the usual pattern.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-modal-backdrop");
        // A click anywhere on the dimmed backdrop closes the popup.
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "fm-modal fm-modal-staffinfo");
        // Stops clicks inside the modal from bubbling to the backdrop, so only a click outside the
        // box closes it.
        __builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Head: his name and subtitle, the projection switch and the close button.
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "fm-modal-head");
        __builder.OpenElement(8, "div");
        __builder.OpenElement(9, "h2");
        __builder.AddAttribute(10, "class", "fm-modal-title");
        // Falls back to "Unknown" when the row carries no name.
        __builder.AddContent(11, Row.Name ?? "Unknown");
        __builder.CloseElement();
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "fm-filter-note");
        // Built from both Row and Shown, so a projected view can change part of the subtitle.
        __builder.AddContent(14, Subtitle);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "fm-modal-head-actions");
        // Off, the switch and the horizon buttons are left out entirely, and the popup always
        // shows today's row.
        if (AllowProjection)
        {
            __builder.OpenElement(17, "label");
            __builder.AddAttribute(18, "class", "fm-si-project");
            __builder.AddAttribute(19, "title", ProjectTitle);
            __builder.OpenComponent<RadzenSwitch>(20);
            __builder.AddComponentParameter(21, "Value", _projecting);
            // Value is bound one way from _projecting, so every flip goes through OnProjectAsync,
            // which decides whether the view really changes.
            __builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnProjectAsync));
            __builder.AddComponentParameter(23, "Disabled", _loading);
            // Changing this key forces the switch to be recreated; see _projectKey.
            __builder.SetKey(_projectKey);
            __builder.CloseComponent();
            __builder.AddMarkupContent(24, "<span>Project future attributes</span>");
            __builder.OpenElement(25, "span");
            __builder.AddAttribute(26, "class", "fm-sp-pass");
            __builder.AddAttribute(27, "title", "Part of the pass");
            __builder.AddContent(28, "\u2726");
            __builder.CloseElement();
            __builder.CloseElement();
            if (_projecting)
            {
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "fm-sp-horizons");
                __builder.AddAttribute(31, "title", "Seasons ahead");
                // One button per horizon from StaffProjectionModel; the button equal to _seasons
                // gets the "on" class.
                foreach (var horizon in Horizons)
                {
                    __builder.OpenElement(32, "button");
                    __builder.AddAttribute(33, "type", "button");
                    __builder.AddAttribute(34, "class", "fm-sp-horizon " + (_seasons == horizon ? "on" : ""));
                    // Each iteration captures its own horizon, so each button sets its own value.
                    // The callback re-renders the popup, and Shown then builds or reuses the row
                    // for that horizon.
                    __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _seasons = horizon; }));
                    __builder.AddContent(36, "+");
                    __builder.AddContent(37, horizon);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        __builder.OpenElement(38, "button");
        __builder.AddAttribute(39, "type", "button");
        __builder.AddAttribute(40, "class", "fm-modal-close");
        __builder.AddAttribute(41, "aria-label", "Close");
        __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddContent(43, "×");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Body: the banner, any problem, his facts and the attribute columns.
        __builder.OpenElement(44, "div");
        __builder.AddAttribute(45, "class", "fm-modal-body");
        if (_projecting)
        {
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "fm-sp-banner");
            // For example, with _seasons of 1 this reads "Projected 1 season ahead", and with 3
            // "Projected 3 seasons ahead", followed by the made-at note when the projection's date
            // differs from GameDate.
            __builder.AddContent(48, $"Projected {_seasons} season{(_seasons == 1 ? "" : "s")} ahead{AsOfText}");
            __builder.CloseElement();
        }
        else if (Note is { Length: > 0 } note)
        {
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "fm-sp-banner");
            __builder.AddContent(51, note);
            __builder.CloseElement();
        }
        // Shown whether or not he is projected, so a refusal message stays visible after the
        // switch snaps back.
        if (_projectionProblem is { } problem)
        {
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "fm-filter-note");
            __builder.AddContent(54, problem);
            __builder.CloseElement();
        }

        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "fm-si-facts");
        // In non-cheat mode no ability rings are drawn; only his job's role CA appears, in the
        // words the figure format gives it.
        if (Figures.IsNonCheat)
        {
            if (Shown.JobRoleCa is { } jobCa)
            {
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "fm-si-fact fm-si-fact--text");
                __builder.AddAttribute(59, "title", "How good he is as " + Row.Job + ", in the words FM uses for staff");
                __builder.AddMarkupContent(60, "<span class=\"fm-flabel\">In his job</span>");
                __builder.OpenElement(61, "strong");
                __builder.AddAttribute(62, "class", StaffStyles.RoleCaClass(jobCa));
                __builder.AddContent(63, Figures.RoleCa(jobCa));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.OpenElement(64, "div");
            __builder.AddAttribute(65, "class", "fm-si-rings");
            __builder.OpenComponent<ProgressRing>(66);
            // CA follows Shown, so it moves with the horizon; the title then gives today's CA from
            // Row for comparison.
            __builder.AddComponentParameter(67, "Value", (double?)Shown.CurrentAbility);
            __builder.AddComponentParameter(68, "Tag", "CA");
            __builder.AddComponentParameter(69, "Size", 72d);
            __builder.AddComponentParameter(70, "Title", _projecting
                ? $"Current ability in {_seasons} season{(_seasons == 1 ? "" : "s")} (today {Row.CurrentAbility})"
                : "Current ability");
            __builder.CloseComponent();
            __builder.OpenComponent<ProgressRing>(71);
            // PA always comes from Row, even when projected, and falls back to the top of his
            // potential range when no single PA is known.
            __builder.AddComponentParameter(72, "Value", (double?)(Row.PotentialAbility ?? Row.PotentialAbilityMax));
            __builder.AddComponentParameter(73, "Tag", "PA");
            __builder.AddComponentParameter(74, "Display", PaRange);
            __builder.AddComponentParameter(75, "Size", 72d);
            __builder.AddComponentParameter(76, "Title", "Potential ability");
            __builder.CloseComponent();
            // The role ring appears only when his job maps to a role with a CA for him.
            if (Shown.JobRoleCa is { } roleCa)
            {
                __builder.OpenComponent<ProgressRing>(77);
                __builder.AddComponentParameter(78, "Value", (double?)roleCa);
                __builder.AddComponentParameter(79, "Tag", "ROLE");
                __builder.AddComponentParameter(80, "Size", 72d);
                __builder.AddComponentParameter(81, "Title", "Role CA as " + Row.Job);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        // The best role and its CA come from Shown, so they can change with the horizon; an empty
        // or null name hides the fact.
        if (Shown.BestRole is { Length: > 0 } bestRole)
        {
            __builder.OpenElement(82, "div");
            __builder.AddAttribute(83, "class", "fm-si-fact fm-si-fact--text");
            __builder.AddAttribute(84, "title", "The job his attributes are worth most in");
            __builder.AddMarkupContent(85, "<span class=\"fm-flabel\">Best role</span>");
            __builder.OpenElement(86, "strong");
            __builder.AddContent(87, bestRole);
            __builder.AddContent(88, " ");
            __builder.OpenElement(89, "span");
            __builder.AddAttribute(90, "class", StaffStyles.RoleCaClass(Shown.BestRoleCa));
            __builder.AddContent(91, Figures.RoleCa(Shown.BestRoleCa));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(92, "div");
        __builder.AddAttribute(93, "class", "fm-si-fact");
        __builder.AddMarkupContent(94, "<span class=\"fm-flabel\">Reputation</span>");
        __builder.OpenElement(95, "strong");
        // Formatted with the current culture's group separators; a missing reputation shows a
        // dash.
        __builder.AddContent(96, Row.CurrentReputation?.ToString("N0") ?? "—");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(97, "div");
        __builder.AddAttribute(98, "class", "fm-si-fact");
        __builder.AddMarkupContent(99, "<span class=\"fm-flabel\">Wage</span>");
        __builder.OpenElement(100, "strong");
        // A missing wage and a zero wage both show a dash; otherwise, for example, 12500 shows as
        // £12,500 p/w, with group separators from the current culture.
        __builder.AddContent(101, Row.WageGbpPerWeek is { } wage && wage > 0 ? $"£{wage:N0} p/w" : "—");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(102, "div");
        __builder.AddAttribute(103, "class", "fm-si-fact");
        __builder.AddAttribute(104, "title", "Red: ends within a year. Amber: within two.");
        __builder.AddMarkupContent(105, "<span class=\"fm-flabel\">Contract to</span>");
        __builder.OpenElement(106, "strong");
        // Colours the date red or amber from ContractClass, measured against GameDate.
        __builder.AddAttribute(107, "class", ContractClass);
        // An empty ContractText shows a dash.
        __builder.AddContent(108, ContractText.Length > 0 ? ContractText : "—");
        __builder.CloseElement();
        __builder.CloseElement();
        // Read from Row rather than Shown, like the preferred job and specialism below.
        if (StaffStyles.PersonalityLabel(Row) is { } personality)
        {
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "fm-si-fact fm-si-fact--text");
            __builder.AddAttribute(111, "title", "The personality FM shows for his hidden values");
            __builder.AddMarkupContent(112, "<span class=\"fm-flabel\">Personality</span>");
            __builder.OpenElement(113, "strong");
            __builder.AddContent(114, personality);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (Row.PreferredJob is { Length: > 0 } preferredJob)
        {
            __builder.OpenElement(115, "div");
            __builder.AddAttribute(116, "class", "fm-si-fact fm-si-fact--text");
            __builder.AddAttribute(117, "title", "The role FM has him wanting");
            __builder.AddMarkupContent(118, "<span class=\"fm-flabel\">Wants</span>");
            __builder.OpenElement(119, "strong");
            __builder.AddContent(120, preferredJob);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (Row.CoachingSpecialism is { Length: > 0 } specialism)
        {
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "fm-si-fact fm-si-fact--text");
            __builder.AddAttribute(123, "title", "The training category FM rates this coach best at");
            __builder.AddMarkupContent(124, "<span class=\"fm-flabel\">Specialism</span>");
            __builder.OpenElement(125, "strong");
            __builder.AddContent(126, specialism);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // Up to four columns: coaching, then mental, knowledge and medical, then roles and style,
        // then personality and management when hidden values are shown.
        __builder.OpenElement(127, "div");
        __builder.AddAttribute(128, "class", "fm-si-grid");
        __builder.OpenElement(129, "div");
        __builder.AddAttribute(130, "class", "fm-si-col");
        __builder.AddContent(131, AttributeBlock("Coaching", Coaching));
        __builder.CloseElement();
        __builder.OpenElement(132, "div");
        __builder.AddAttribute(133, "class", "fm-si-col");
        __builder.AddContent(134, AttributeBlock("Mental", Mental));
        __builder.AddContent(135, AttributeBlock("Knowledge", Knowledge));
        __builder.AddContent(136, AttributeBlock("Medical", Medical));
        __builder.CloseElement();
        __builder.OpenElement(137, "div");
        __builder.AddAttribute(138, "class", "fm-si-col");
        __builder.OpenElement(139, "div");
        __builder.AddAttribute(140, "class", "fm-si-head");
        __builder.AddAttribute(141, "title", "The CA FM would give him in each job, from his attributes and the job's weights");
        __builder.AddContent(142, Figures.IsNonCheat ? "Roles" : "Role CA");
        __builder.CloseElement();
        // TopRoles reads Shown for the CA each role would give him. Only the role whose key equals
        // JobRoleKey is marked as his job, so nothing is marked when his job maps to no role.
        foreach (var (role, ca) in TopRoles)
        {
            var isJob = role.Key == JobRoleKey;
            __builder.OpenElement(143, "div");
            __builder.AddAttribute(144, "class", "fm-si-line " + (isJob ? "fm-si-line--job" : ""));
            // A null title leaves the attribute off the line.
            __builder.AddAttribute(145, "title", isJob ? "His current job" : null);
            __builder.OpenElement(146, "span");
            __builder.AddContent(147, role.Label);
            __builder.CloseElement();
            __builder.OpenElement(148, "span");
            __builder.AddAttribute(149, "class", "fm-si-value " + StaffStyles.RoleCaClass(ca));
            __builder.AddContent(150, Figures.RoleCa(ca));
            // Today's role CA is read from his own row's column for that role; anything that is
            // not an int becomes null and no delta shows. For example, 120 today and 127 projected
            // shows +7.
            var today = StaffColumns.Value(Row, role.Column) as int?;
            __builder.AddContent(151, Delta(today, ca));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Tactical style needs both a reading in Shown and a format that shows hidden values.
        if (HasStyle && Figures.ShowsHiddenAttributes)
        {
            __builder.AddContent(152, HiddenBlock("Tactical style", Style));
        }
        __builder.CloseElement();
        // The fourth column exists only when the format shows hidden values.
        if (Figures.ShowsHiddenAttributes)
        {
            __builder.OpenElement(153, "div");
            __builder.AddAttribute(154, "class", "fm-si-col");
            __builder.AddContent(155, HiddenBlock("Personality", Personality));
            __builder.AddContent(156, HiddenBlock("Management", Management));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // Foot: the close button.
        __builder.OpenElement(157, "div");
        __builder.AddAttribute(158, "class", "fm-modal-foot");
        __builder.OpenComponent<RadzenButton>(159);
        __builder.AddComponentParameter(160, "Text", "Close");
        __builder.AddComponentParameter(161, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddComponentParameter(162, "ButtonStyle", ButtonStyle.Primary);
        __builder.AddComponentParameter(163, "Size", ButtonSize.Small);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// A reused popup may show a different man: his projection is dropped and
    /// read again when it is next asked for.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The same man keeps his projection and horizon cache. _projectionFor starts at -1, so the
        // first parameters always reset.
        if (Row.StaffId == _projectionFor)
        {
            return;
        }
        _projectionFor = Row.StaffId;
        _projection = null;
        _atHorizon.Clear();
        // A new man starts unprojected, so he is never shown with the previous man's future.
        _projecting = false;
        _projectionProblem = null;
    }

    /// <summary>
    /// The row the popup shows: him as he stands today, or as the pass makes
    /// him <see cref="_seasons"/> seasons on.
    /// </summary>
    private StaffRow Shown
    {
        get
        {
            // Today's row is shown when not projecting or when no projection is loaded.
            if (!_projecting || _projection is null)
            {
                return Row;
            }
            if (_atHorizon.TryGetValue(_seasons, out var built))
            {
                return built;
            }
            // The point whose Seasons equals the chosen horizon; none means today's row is shown.
            var point = _projection.Points.FirstOrDefault(p => p.Seasons == _seasons);
            if (point is null)
            {
                return Row;
            }
            // Built from today's row, the projection's game and the point, then cached under this
            // horizon until the staff member changes.
            var row = StaffProjectionModel.At(Row, _projection.Game, point);
            _atHorizon[_seasons] = row;
            return row;
        }
    }

    private string ProjectTitle =>
        "Him as the pass projects him, season by season: CA, Role CA and every attribute, each with its change from today. The hidden values do not change.";

    /// <summary>
    /// Empty when the projection carries no date or its date matches GameDate; otherwise a " (made
    /// at …)" suffix for the banner.
    /// </summary>
    private string AsOfText =>
        _projection?.AsOf is { Length: > 0 } asOf && asOf != GameDate ? $" (made at {asOf})" : "";

    private async Task OnProjectAsync(bool on)
    {
        // Each flip starts with no message, so an old failure does not linger.
        _projectionProblem = null;
        if (!on)
        {
            _projecting = false;
            return;
        }
        // When the pass is refused the view stays as it was, and the key bump resets the switch
        // the user flipped.
        if (!await Pass.EnsureAsync("projection"))
        {
            _projectKey++;
            return;
        }
        // The fetch runs only when nothing is cached for this staff member.
        if (_projection is null)
        {
            _loading = true;
            try
            {
                // With no career handle no fetch happens, _projection stays null, and the check
                // below gives the not-stored message.
                var handle = await Careers.EnsureLoadedAsync();
                if (handle is not null)
                {
                    _projection = await Gateway.StaffProjectionAsync(handle.Key, Row.StaffId);
                }
            }
            catch (Exception ex)
            {
                // A failed read keeps the exception message as the problem; _loading is still
                // reset by the finally block.
                _projectionProblem = "The projection could not be read: " + ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }
        // Covers a null projection and one with no points alike, and resets the switch in both
        // cases.
        if (_projection is not { Points: { Count: > 0 } })
        {
            // ??= keeps an exception message set above instead of overwriting it.
            _projectionProblem ??= "No projection stored for him yet: it is made with the pass when the career is next read.";
            _projectKey++;
            return;
        }
        _projecting = true;
    }

    /// <summary>
    /// His change in a figure at the season shown. Nothing when he is not
    /// projected, ability is not shown, either value is missing, or nothing
    /// moves.
    /// </summary>
    private RenderFragment Delta(double? today, double? then) => __builder =>
    {
        // Both values are rounded with Math.Round's default before comparing. For example, 11.6
        // and 12.4 both become 12 and show nothing, while 11.4 and 12.6 become 11 and 13 and show
        // +2.
        if (_projecting && Figures.ShowsAbility && today is { } a && then is { } b && Math.Round(b) != Math.Round(a))
        {
            var d = Math.Round(b) - Math.Round(a);
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "fm-si-delta " + (d > 0 ? "up" : "down"));
            // The sign is drawn separately and the digits come from the absolute value, formatted
            // with the invariant culture.
            __builder.AddContent(2, d > 0 ? "+" : "−");
            __builder.AddContent(3, Math.Abs(d).ToString(CultureInfo.InvariantCulture));
            __builder.CloseElement();
        }
    };

    /// <summary>
    /// What he does and who for, for the subtitle.
    /// </summary>
    private string Subtitle => StaffInfo.Subtitle(Row, Shown);

    /// <summary>
    /// His potential range in the PA ring.
    /// </summary>
    private string PaRange => StaffInfo.PaRange(Row);

    /// <summary>
    /// The role he holds as his job, by its plain key, for marking it in the
    /// role list. Null when FM names no post.
    /// </summary>
    private string? JobRoleKey => StaffRoles.ForJob(Row.JobCode)?.Key;

    /// <summary>
    /// The roles he suits most, with the CA each would give him in that job.
    /// </summary>
    private IEnumerable<(StaffRole Role, int Ca)> TopRoles => StaffInfo.TopRoles(Row, Shown);

    /// <summary>
    /// Whether there is any reading of his tactical style.
    /// </summary>
    private bool HasStyle => StaffInfo.HasStyle(Shown);
    /// <summary>
    /// Reads the attribute from Shown, so it follows the chosen horizon.
    /// </summary>
    private double? Number(string property) => StaffInfo.Number(Shown, property);

    /// <summary>
    /// The same attribute on his own row: what the change is measured against
    /// when he is shown at another season.
    /// </summary>
    private static double? Number(StaffRow row, string property) => StaffInfo.Number(row, property);

    /// <summary>
    /// His contract end as text, for the Contract to fact.
    /// </summary>
    private string ContractText => StaffInfo.ContractText(Row);

    /// <summary>
    /// Red within a year, amber within two: the same runway the list's
    /// Contract column colours by.
    /// </summary>
    private string ContractClass => StaffPlannerViewModel.ContractUrgency(Row.ContractExpiryDate, GameDate) switch
    {
        1 => "fm-contract--next",
        2 => "fm-contract--soon",
        _ => "",
    };

    /// <summary>
    /// There are four bands. Anything not Good, High or Mid falls to the low class.
    /// </summary>
    private static string AttrClass(double value, bool inverted = false) =>
        StaffInfo.Band(value, inverted) switch
        {
            AttributeBand.Good => "fm-attr-good",
            AttributeBand.High => "fm-attr-high",
            AttributeBand.Mid => "fm-attr-mid",
            _ => "fm-attr-low",
        };

    /// <summary>
    /// Each attribute line takes its value from Shown, banded by AttrClass, and a Delta against the
    /// same attribute on Row.
    /// </summary>
    private RenderFragment AttributeBlock(string title, (string Property, string Label)[] items) => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-si-head");
        __builder.AddContent(2, title);
        __builder.CloseElement();
        foreach (var (property, label) in items)
        {
            var value = Number(property);
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "fm-si-line");
            __builder.OpenElement(5, "span");
            __builder.AddContent(6, label);
            __builder.CloseElement();
            __builder.OpenElement(7, "span");
            // A missing value gets no band class.
            __builder.AddAttribute(8, "class", "fm-si-value " + (value is { } v ? AttrClass(v) : ""));
            // Outside non-cheat mode the exact value shows on hover with one decimal, for example
            // 12.46 as "12.5".
            __builder.AddAttribute(9, "title", Figures.IsNonCheat ? null : value?.ToString("0.0", CultureInfo.InvariantCulture));
            // Rounded half away from zero before formatting, so 12.5 shows as 13; a missing value
            // shows a dash.
            __builder.AddContent(10, value is { } s ? Figures.StaffAttribute(Math.Round(s, MidpointRounding.AwayFromZero), "0") : "—");
            __builder.AddContent(11, Delta(Number(Row, property), value));
            __builder.CloseElement();
            __builder.CloseElement();
        }
    };

    /// <summary>
    /// A block of hidden values FM never shows on its own screens.
    /// </summary>
    private RenderFragment HiddenBlock(string title, (string Property, string Label)[] items) => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-si-head fm-si-head--hidden");
        __builder.AddAttribute(2, "title", "Never shown in FM");
        __builder.AddContent(3, title);
        __builder.CloseElement();
        foreach (var (property, label) in items)
        {
            var value = Number(property);
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "fm-si-line");
            __builder.OpenElement(6, "span");
            __builder.AddContent(7, label);
            __builder.CloseElement();
            __builder.OpenElement(8, "span");
            // Properties StaffInfo marks as inverted are banded reversed; a missing value or one
            // of zero or below gets no class.
            __builder.AddAttribute(9, "class", "fm-si-value " + (value is double v && v > 0 ? AttrClass(v, StaffInfo.IsInverted(property)) : ""));
            // The hover title shows the raw value even when the line shows a dash, so a zero
            // appears there as "0.0".
            __builder.AddAttribute(10, "title", value?.ToString("0.0", CultureInfo.InvariantCulture));
            // Shown as a plain rounded number with the invariant culture, not through the figure
            // format used for attributes.
            __builder.AddContent(11, value is double s && s > 0 ? Math.Round(s, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) : "—");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    };

    /// <summary>
    /// Only raises OnClose; the parent decides whether and how the popup goes away.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();
}
