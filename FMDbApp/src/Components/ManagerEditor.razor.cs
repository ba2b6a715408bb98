/*
 * Lets the user view and edit the career manager read from the save: the attribute, personality
 * and reputation sliders act on a ManagerProfileDraft, and nothing is written directly. LoadAsync
 * asks ManagerEditorService for the profile, the game shape and whether writing is allowed, then
 * rebuilds the draft, re-basing any edit the service still holds for the same manager. Queue hands
 * the draft to the service, where it waits with the other pending save changes. Handlers on
 * PendingSaveChanges.Changed and SaveChangeWriter.Written keep the queued flag and the draft in
 * step with discards and writes, and Dispose removes them.
 */
using System.Linq;
using FMDatabase.Save;
using FMDbApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FMDbApp.Components;

public class ManagerEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Positions in the draft's trait list that PersonalityLabel reads; the Personality sliders
    /// index the draft's traits by the same positions, and index 0 is not passed to the label.
    /// </summary>
    private const int AmbitionIndex = 1;
    private const int LoyaltyIndex = 2;
    private const int PressureIndex = 3;
    private const int ProfessionalismIndex = 4;
    private const int SportsmanshipIndex = 5;
    private const int TemperamentIndex = 6;
    /// <summary>
    /// Passed to the draft's Attribute method, not to Trait, and supplies the determination
    /// argument of the personality label.
    /// </summary>
    private const int DeterminationOffset = -10;

    // The CA assessment role the "Current ability" figure is measured against.
    // See IxreVia.Contracts.Staff.StaffRoleWeights.
    private const string ManagerRole = "Manager";

    /// <summary>
    /// Maps each name in SaveStaffReader.Named (Item1) to its offset (Item2), so RoleCa can turn
    /// the weight table's names into draft reads. It is built once per type; ToDictionary throws if
    /// a name repeats, and the ordinal comparer makes lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, int> OffsetByName = SaveStaffReader.Named
        .ToDictionary(a => a.Item1, a => a.Item2, StringComparer.Ordinal);

    /// <summary>
    /// Null while loading and when the load returned no profile; BuildRenderTree then shows only
    /// the message paragraph, and renders the buttons and sliders that use the draft only when it
    /// is set.
    /// </summary>
    private ManagerProfileDraft? _draft;
    private string _status = "";

    // The save's shape, read with its file, so the role weights match it.
    private IxreVia.Contracts.Staff.StaffGame _game;

    // The role CA of the attributes as the file holds them, so the readout tracks
    // only the change you have made rather than FM's own arithmetic.
    private int _savedRoleCa;
    /// <summary>
    /// Set from the load result; when false, Locked disables every edit control and a read-only
    /// note is shown.
    /// </summary>
    private bool _canWrite;
    /// <summary>
    /// True for the length of LoadAsync; it locks the editors and disables Refresh, so the page
    /// cannot start a second load meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Whether the service holds this page's edit. Queue sets it, and LoadAsync sets it when it
    /// finds a waiting edit; a discard and every load clear it.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// A message from the load result, or from a failed reload after a write; shown in place of the
    /// editor while _draft is null.
    /// </summary>
    private string? _problem;

    [Inject] private SaveChangeWriter Writer { get; set; } = null!;
    [Inject] private PendingSaveChanges Pending { get; set; } = null!;
    [Inject] private ManagerEditorService Service { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Sequence numbers are constants tied to each call site, reused inside the loops, so the
        // renderer can match frames between renders; computed values would break that diffing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-page");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fm-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fm-head-row");
        builder.AddMarkupContent(6, "<h1>Your Manager</h1>\n            ");
        builder.OpenComponent<PendingChangesPill>(7);
        builder.CloseComponent();
        // The header facts need a profile, so they appear only once a draft exists, while the pill
        // renders regardless.
        if (_draft is { } draft)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "fm-me-facts");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "fm-sp-club");
            builder.AddContent(12, draft.Profile.Name);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(draft.Profile.Club))
            {
                builder.OpenElement(13, "span");
                builder.AddContent(14, draft.Profile.Club);
                builder.CloseElement();
            }
            builder.OpenElement(15, "span");
            builder.AddContent(16, draft.Profile.GameDate.ToString("d MMM yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n                    ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "title", CurrentAbilityNote);
            builder.AddContent(20, "Current ability ");
            builder.OpenElement(21, "strong");
            builder.AddContent(22, CurrentAbility);
            builder.CloseElement();
            // The "was" figure appears only when the estimate differs from the stored ability, for
            // example a stored 120 against an estimate of 127.
            if (CurrentAbility != draft.Profile.CurrentAbility)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "fm-me-was");
                builder.AddContent(25, " (was ");
                builder.AddContent(26, draft.Profile.CurrentAbility);
                builder.AddContent(27, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_draft is null)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "fm-me-message");
            // With no draft, this line shows the load problem if there is one, otherwise the
            // loading text.
            builder.AddContent(30, _problem ?? "Reading your manager…");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "fm-me-body");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "fm-me-actions");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "fm-me-btn");
            builder.AddAttribute(38, "disabled", Locked);
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MaxEverything));
            builder.AddContent(40, "Max everything");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "fm-me-btn");
            builder.AddAttribute(45, "disabled", Locked);
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModelCitizen));
            builder.AddContent(47, "Model Citizen");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "fm-me-btn");
            // Reset has nothing to undo on an unchanged draft, so it stays disabled then.
            builder.AddAttribute(52, "disabled", Locked || !_draft.HasChanges);
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddContent(54, "Reset");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                ");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "fm-me-btn fm-me-btn--primary");
            // && binds tighter than ||, so the button is enabled while unlocked and either the
            // draft has changes or an edit is already queued. The second case lets an unchanged
            // draft be queued, which drops the waiting edit.
            builder.AddAttribute(59, "disabled", Locked || !_draft.HasChanges && !_queued);
            builder.AddAttribute(60, "title", "Queued with your other pending changes; Sync to FM beside the save pill writes them all");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Queue));
            // The label switches to the drop wording only when an edit is queued and the draft
            // holds no further changes.
            builder.AddContent(62, _draft.HasChanges || !_queued ? "Add to pending changes" : "Drop the waiting edit");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n                ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "fm-me-btn");
            // Refresh is not tied to Locked, so it stays usable on a read-only game and only waits
            // out a running load.
            builder.AddAttribute(67, "disabled", _busy);
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (System.Func<System.Threading.Tasks.Task>)LoadAsync));
            builder.AddContent(69, "Refresh");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "fm-me-status");
            builder.AddAttribute(73, "role", "status");
            builder.AddContent(74, _status);
            builder.CloseElement();
            builder.CloseElement();

            if (!_canWrite)
            {
                builder.AddMarkupContent(75, "<p class=\"fm-me-note\">Editing your manager is not enabled for this game yet, so these values are read only.</p>");
            }

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "fm-me-groups");
            // GroupBy keeps groups in the order their first attribute appears in
            // ManagerProfiles.Editable, and keeps the listed order within each group.
            foreach (var group in ManagerProfiles.Editable.GroupBy(a => a.Group))
            {
                builder.OpenElement(78, "section");
                builder.AddAttribute(79, "class", "fm-sp-dept");
                builder.AddAttribute(80, "aria-label", group.Key);
                builder.OpenElement(81, "h2");
                builder.AddAttribute(82, "class", "fm-sp-dept-title");
                builder.AddContent(83, group.Key);
                builder.CloseElement();
                foreach (var attribute in group)
                {
                    var value = _draft.Attribute(attribute.Offset);
                    builder.OpenElement(84, "label");
                    builder.AddAttribute(85, "class", "fm-me-row");
                    builder.OpenElement(86, "span");
                    builder.AddContent(87, attribute.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(88, "\n                                ");
                    builder.OpenElement(89, "input");
                    builder.AddAttribute(90, "type", "range");
                    builder.AddAttribute(91, "min", "1");
                    builder.AddAttribute(92, "max", "20");
                    builder.AddAttribute(93, "step", "1");
                    builder.AddAttribute(94, "value", value);
                    builder.AddAttribute(95, "disabled", Locked);
                    builder.AddAttribute(96, "aria-label", attribute.Label);
                    // Each slider's callback captures its own attribute from the foreach variable
                    // and writes through Update, which ignores values that do not parse as
                    // integers.
                    builder.AddAttribute(97, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (Action<ChangeEventArgs>)(e => Update(e, v => _draft!.SetAttribute(attribute.Offset, v)))));
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\n                                ");
                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "fm-me-value");
                    builder.AddContent(101, value);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(102, "section");
            builder.AddAttribute(103, "class", "fm-sp-dept");
            builder.AddAttribute(104, "aria-label", "Personality");
            builder.AddMarkupContent(105, "<h2 class=\"fm-sp-dept-title\">Personality</h2>\n                    ");
            builder.OpenElement(106, "p");
            builder.AddAttribute(107, "class", "fm-me-reads");
            builder.AddContent(108, "Reads as ");
            builder.OpenElement(109, "strong");
            builder.AddContent(110, PersonalityLabel);
            builder.CloseElement();
            builder.CloseElement();
            for (var i = 0; i < ManagerProfiles.Traits.Count; i++)
            {
                // Copy of the loop counter for the closure below. A for variable is shared by all
                // iterations, so without the copy every slider would write to trait index
                // Traits.Count once the loop has ended.
                var index = i;
                var trait = ManagerProfiles.Traits[index];
                var value = _draft.Trait(index);
                builder.OpenElement(111, "label");
                builder.AddAttribute(112, "class", "fm-me-row");
                builder.OpenElement(113, "span");
                builder.AddContent(114, trait);
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                            ");
                builder.OpenElement(116, "input");
                builder.AddAttribute(117, "type", "range");
                builder.AddAttribute(118, "min", "1");
                builder.AddAttribute(119, "max", "20");
                builder.AddAttribute(120, "step", "1");
                builder.AddAttribute(121, "value", value);
                builder.AddAttribute(122, "disabled", Locked);
                builder.AddAttribute(123, "aria-label", trait);
                builder.AddAttribute(124, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (Action<ChangeEventArgs>)(e => Update(e, v => _draft!.SetTrait(index, v)))));
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n                            ");
                builder.OpenElement(126, "span");
                builder.AddAttribute(127, "class", "fm-me-value");
                builder.AddContent(128, value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n\n                ");

            builder.OpenElement(130, "section");
            builder.AddAttribute(131, "class", "fm-sp-dept");
            builder.AddAttribute(132, "aria-label", "Reputation");
            builder.AddMarkupContent(133, "<h2 class=\"fm-sp-dept-title\">Reputation</h2>\n                    ");

            builder.OpenElement(134, "label");
            builder.AddAttribute(135, "class", "fm-me-row");
            builder.AddMarkupContent(136, "<span>Home</span>\n                        ");
            builder.OpenElement(137, "input");
            builder.AddAttribute(138, "type", "range");
            builder.AddAttribute(139, "min", "0");
            // Reputations run from 0 to 10000 in steps of 50, unlike the 1 to 20 attribute and
            // trait scales; the draft's setter receives whatever integer the slider reports.
            builder.AddAttribute(140, "max", 10000);
            builder.AddAttribute(141, "step", "50");
            builder.AddAttribute(142, "value", _draft.HomeReputation);
            builder.AddAttribute(143, "disabled", Locked);
            builder.AddAttribute(144, "aria-label", "Home reputation");
            builder.AddAttribute(145, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (Action<ChangeEventArgs>)(e => Update(e, v => _draft!.HomeReputation = v))));
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n                        ");
            builder.OpenElement(147, "span");
            builder.AddAttribute(148, "class", "fm-me-value");
            // N0 groups thousands by the current culture, so 7500 shows as 7,500 under an English
            // culture.
            builder.AddContent(149, _draft.HomeReputation.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                    ");

            builder.OpenElement(151, "label");
            builder.AddAttribute(152, "class", "fm-me-row");
            builder.AddMarkupContent(153, "<span>Current</span>\n                        ");
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "type", "range");
            builder.AddAttribute(156, "min", "0");
            builder.AddAttribute(157, "max", 10000);
            builder.AddAttribute(158, "step", "50");
            builder.AddAttribute(159, "value", _draft.CurrentReputation);
            builder.AddAttribute(160, "disabled", Locked);
            builder.AddAttribute(161, "aria-label", "Current reputation");
            builder.AddAttribute(162, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (Action<ChangeEventArgs>)(e => Update(e, v => _draft!.CurrentReputation = v))));
            builder.CloseElement();
            builder.AddMarkupContent(163, "\n                        ");
            builder.OpenElement(164, "span");
            builder.AddAttribute(165, "class", "fm-me-value");
            builder.AddContent(166, _draft.CurrentReputation.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(167, "\n                    ");

            builder.OpenElement(168, "label");
            builder.AddAttribute(169, "class", "fm-me-row");
            builder.AddMarkupContent(170, "<span>World</span>\n                        ");
            builder.OpenElement(171, "input");
            builder.AddAttribute(172, "type", "range");
            builder.AddAttribute(173, "min", "0");
            builder.AddAttribute(174, "max", 10000);
            builder.AddAttribute(175, "step", "50");
            builder.AddAttribute(176, "value", _draft.WorldReputation);
            builder.AddAttribute(177, "disabled", Locked);
            builder.AddAttribute(178, "aria-label", "World reputation");
            builder.AddAttribute(179, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (Action<ChangeEventArgs>)(e => Update(e, v => _draft!.WorldReputation = v))));
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                        ");
            builder.OpenElement(181, "span");
            builder.AddAttribute(182, "class", "fm-me-value");
            builder.AddContent(183, _draft.WorldReputation.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Editing is locked both during a load and on a game that cannot be written.
    /// </summary>
    private bool Locked => _busy || !_canWrite;

    /// <summary>
    /// Feeds six trait values and determination into StaffStyles.PersonalityLabel, so the label
    /// changes as those sliders move. It reads _draft without a check and is used only inside the
    /// branch where a draft exists.
    /// </summary>
    private string PersonalityLabel
    {
        get
        {
            var d = _draft!;
            return StaffStyles.PersonalityLabel(
                d.Trait(AmbitionIndex), d.Trait(LoyaltyIndex), d.Trait(PressureIndex),
                d.Trait(ProfessionalismIndex), d.Trait(SportsmanshipIndex),
                d.Trait(TemperamentIndex), d.Attribute(DeterminationOffset));
        }
    }

    /// <summary>
    /// Shifts the stored ability by how far the role CA has moved since the load, then clamps to
    /// 1..200. Stored 120, saved role CA 118 and edited role CA 125 give 120 + 125 - 118 = 127, so
    /// a draft equal to the file shows the stored figure within the clamp.
    /// </summary>
    private int CurrentAbility =>
        System.Math.Clamp(
            _draft!.Profile.CurrentAbility + RoleCa(_draft) - _savedRoleCa,
            1, 200);

    // The readout is an estimate from the edited attributes, not the figure FM
    // stores, so it says so.
    private string CurrentAbilityNote =>
        "Estimated from the attributes as you edit them. FM works out its own " +
        "figure, and this is not written to the save.";

    // FM's weights for the role over the draft's attributes by name; names the
    // save reader does not know count as missing.
    private int RoleCa(ManagerProfileDraft draft) =>
        IxreVia.Contracts.Staff.StaffRoleWeights.RoleCa(
            _game, ManagerRole, name =>
                OffsetByName.TryGetValue(name, out var offset)
                    ? draft.PreciseAttribute(offset)
                    : null);

    /// <summary>
    /// Subscribes before the first load, so a discard or write that arrives during it is still
    /// seen; Dispose removes both handlers.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        // Follow discards and writes so the page never claims an edit still waits.
        Pending.Changed += OnPendingChanged;
        Writer.Written += OnWritten;
        // Returning the load task lets the first render show the loading message while the profile
        // is read.
        return LoadAsync();
    }

    /// <summary>
    /// Unsubscribing stops the shared services from calling into a page that has been torn down.
    /// </summary>
    public void Dispose()
    {
        Pending.Changed -= OnPendingChanged;
        Writer.Written -= OnWritten;
    }

    /// <summary>
    /// Runs through InvokeAsync because the services raise their events outside this component.
    /// Checking _queued first means only a page that believes it has a waiting edit reacts.
    /// </summary>
    private void OnPendingChanged() => InvokeAsync(() =>
    {
        // Something discarded our edit, so the page must stop saying it waits.
        // A write comes back through OnWritten instead, which reloads.
        if (_queued && Service.Queued == null && !Writer.IsWriting)
        {
            _queued = false;
            _status = "The waiting edit was discarded; nothing will be written for your manager.";
            StateHasChanged();
        }
    });

    /// <summary>
    /// Reloads after any write, so the sliders and the saved role CA reflect the new file. The task
    /// from InvokeAsync is not awaited, so this try/catch is what brings a failed reload onto the
    /// page instead of losing the exception.
    /// </summary>
    private void OnWritten(FMDbApp.Services.SaveWriteReport _) =>
        InvokeAsync(async () =>
        {
            try
            {
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _problem = ex.Message;
            }
            // When Service.LoadAsync fails, _draft is still null, so this render shows _problem in
            // the message paragraph.
            StateHasChanged();
        });

    /// <summary>
    /// Clears everything and renders the loading state before awaiting, so stale values never show
    /// beside a new load. The draft is then rebuilt from the profile just read.
    /// </summary>
    private async Task LoadAsync()
    {
        _busy = true;
        _status = "";
        _problem = null;
        _draft = null;
        StateHasChanged();

        try
        {
            // The result carries the problem text, the write permission, the game shape and a
            // profile that may be null.
            var load = await Service.LoadAsync();
            _problem = load.Problem;
            _canWrite = load.CanWrite;
            _game = load.Game;
            // A fresh draft starts from the file; with no profile, the message paragraph shows
            // load.Problem or the loading text.
            _draft = load.Profile is { } profile ? new ManagerProfileDraft(profile) : null;
            // Reset before the check below, so a flag left by an earlier load cannot survive.
            _queued = false;

            // Coming back to the page keeps a waiting edit for the same manager.
            if (load.Profile is { } saw &&
                Service.Queued is { } waiting && waiting.Profile.Name == saw.Name)
            {
                // Re-based over the save as it now reads.
                _draft = waiting.RebaseOnto(saw);
                // Matching is by manager name only. On a match the rebased waiting draft replaces
                // the fresh one, and the primary button can then drop it.
                _queued = true;
                _status = "Your edit is waiting with your other pending changes; " +
                    "press Sync to FM to write them.";
            }

            // Measured from the file, so the readout shows what the edit changes.
            _savedRoleCa = load.Profile is { } loaded
                ? RoleCa(new ManagerProfileDraft(loaded))
                : 0;
        }
        finally
        {
            // Clears _busy even when the load throws, so the page does not stay locked; the
            // exception still reaches the caller.
            _busy = false;
        }
    }

    /// <summary>
    /// Shared by every slider: it parses the raw input value, hands it to the given setter and
    /// clears the status line. A null value or non-integer text leaves the draft unchanged.
    /// </summary>
    private void Update(ChangeEventArgs e, Action<int> set)
    {
        if (!int.TryParse(e.Value?.ToString(), out var value)) return;
        set(value);
        _status = "";
    }

    /// <summary>
    /// The presets act on the draft alone; nothing is queued until Queue runs, and the old status
    /// text is cleared.
    /// </summary>
    private void MaxEverything()
    {
        _draft!.MaxEverything();
        _status = "";
    }

    private void ModelCitizen()
    {
        _draft!.SetModelCitizen();
        _status = "";
    }

    /// <summary>
    /// Only possible while the draft has changes, since the Reset button is disabled otherwise.
    /// </summary>
    private void Reset()
    {
        _draft!.Reset();
        _status = "";
    }

    /// <summary>
    /// Hands the current draft to the service even when it has no changes. _queued then follows
    /// HasChanges, so queueing an unchanged draft is what "Drop the waiting edit" does, and the
    /// status reports it as dropped.
    /// </summary>
    private void Queue()
    {
        Service.Queue(_draft!);
        _queued = _draft!.HasChanges;
        _status = _queued
            ? "Waiting with your other pending changes. Save your game in Football " +
                "Manager, then press Sync to FM beside the save pill and reload the save."
            : "The waiting edit was dropped; nothing will be written for your manager.";
    }
}
