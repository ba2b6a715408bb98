using System.Text.Json;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Staff;

/// <summary>The whole plan. Every change rides on the document version: load, edit, save, and on conflict
/// adopt the newest and apply the edit once more — the player's intent wins, as everywhere else.</summary>
public sealed class StaffPlanStore
{
    private readonly IPageStateStore _pages;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _careerKey;
    private long _version;

    public StaffPlanStore(IPageStateStore pages) => _pages = pages;

    public StaffPlanDocument Plan { get; private set; } = new();

    public event EventHandler? Changed;
    public event EventHandler<StaffTargetsChangedEventArgs>? TargetsChanged;

    public async Task<StaffPlanDocument> LoadAsync(string careerKey, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await ReadAsync(careerKey, ct); return Plan; }
        finally { _gate.Release(); }
    }

    public string? CareerKey => _careerKey;

    /// <summary>Read the persisted plan afresh, raise <see cref="Changed"/>, and announce the targets that
    /// were added or removed compared with the plan held before. When a different career was held, every
    /// target of the new plan counts as added.</summary>
    public async Task ReloadAsync(string careerKey, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        HashSet<long> before;
        HashSet<long> after;
        try
        {
            // A different career's plan shares no targets with the new one, so an empty set makes
            // every loaded target count as added.
            before = _careerKey == careerKey ? TargetIds() : new();
            await ReadAsync(careerKey, ct);
            after = TargetIds();
        }
        finally { _gate.Release(); }
        // Events fire only after the gate is released, because SemaphoreSlim is not reentrant and
        // a handler that calls back into the store would otherwise wait forever.
        Changed?.Invoke(this, EventArgs.Empty);
        long[] added = after.Except(before).ToArray(), removed = before.Except(after).ToArray();
        if (added.Length + removed.Length > 0)
            TargetsChanged?.Invoke(this, new StaffTargetsChangedEventArgs(careerKey, added, removed));
    }

    /// <summary>Apply <paramref name="change"/> and persist; on a version conflict, adopt the newest and
    /// apply once more, so neither manager's work is lost.</summary>
    public async Task UpdateAsync(string careerKey, Action<StaffPlanDocument> change, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        await _gate.WaitAsync(ct);
        HashSet<long> before;
        HashSet<long> after;
        try
        {
            // Edits to the held career reuse the plan and version already in memory. Only a career
            // switch reads the plan first.
            if (_careerKey != careerKey) await ReadAsync(careerKey, ct);
            before = TargetIds();
            change(Plan);
            try { await SaveAsync(careerKey, ct); }
            catch (GatewayException e) when (e.IsConflict)
            {
                // A second conflict is not caught and propagates. The change delegate can
                // therefore run twice, the second time on a freshly read plan.
                await ReadAsync(careerKey, ct);
                // This is recomputed from the newest plan so the announced additions and removals
                // compare against what was actually stored.
                before = TargetIds();
                change(Plan);
                await SaveAsync(careerKey, ct);
            }
            after = TargetIds();
        }
        finally { _gate.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
        long[] added = after.Except(before).ToArray(), removed = before.Except(after).ToArray();
        if (added.Length + removed.Length > 0)
            TargetsChanged?.Invoke(this, new StaffTargetsChangedEventArgs(careerKey, added, removed));
    }

    private HashSet<long> TargetIds() => Plan.Targets.Select(t => t.StaffId).ToHashSet();

    public Task AddTargetAsync(string careerKey, long staffId, string roleKey, string name, CancellationToken ct = default) =>
        UpdateAsync(careerKey, plan =>
        {
            // Already a target as this role → nothing to do. As ANOTHER role → it moves there, since one
            // person holds one place in the plan.
            if (plan.Targets.Exists(t => t.StaffId == staffId && t.RoleKey == roleKey)) return;
            // This drops every entry for this person, including any duplicates, before the single
            // new one is added.
            plan.Targets.RemoveAll(t => t.StaffId == staffId);
            plan.Targets.Add(new StaffPlanTarget { StaffId = staffId, RoleKey = roleKey, Name = name });
        }, ct);

    public Task RemoveTargetAsync(string careerKey, long staffId, CancellationToken ct = default) =>
        UpdateAsync(careerKey, plan => plan.Targets.RemoveAll(t => t.StaffId == staffId), ct);

    /// <summary>Move within the same role's list — choosing order is per role.</summary>
    public Task MoveTargetAsync(string careerKey, long staffId, int delta, CancellationToken ct = default) =>
        UpdateAsync(careerKey, plan => MoveTarget(plan, staffId, delta), ct);

    public Task ChangeTargetAsync(string careerKey, long staffId, Action<StaffPlanTarget> change, CancellationToken ct = default) =>
        UpdateAsync(careerKey, plan =>
        {
            StaffPlanTarget? target = plan.Targets.Find(t => t.StaffId == staffId);
            if (target is not null) change(target);
        }, ct);

    /// <summary>
    /// This reorders only the slots of the target's role, and other roles keep their positions. For
    /// example, with [A coach, B scout, C coach, D coach], moving D by -1 gives [A, B, D, C].
    /// </summary>
    internal static void MoveTarget(StaffPlanDocument plan, long staffId, int delta)
    {
        StaffPlanTarget? target = plan.Targets.Find(t => t.StaffId == staffId);
        if (target is null || delta == 0) return;
        var indexes = plan.Targets.Select((t, i) => (t, i)).Where(x => x.t.RoleKey == target.RoleKey)
            .Select(x => x.i).ToList();
        int position = indexes.FindIndex(i => plan.Targets[i].StaffId == staffId);
        // An oversized delta stops at the end. Position 2 with a delta of -5 becomes 0.
        int newPosition = Math.Clamp(position + delta, 0, indexes.Count - 1);
        if (newPosition == position) return;
        var members = indexes.Select(i => plan.Targets[i]).ToList();
        members.RemoveAt(position);
        members.Insert(newPosition, target);
        for (int i = 0; i < indexes.Count; i++) plan.Targets[indexes[i]] = members[i];
    }

    public bool IsTarget(long staffId) => Plan.Targets.Any(t => t.StaffId == staffId);

    private async Task ReadAsync(string careerKey, CancellationToken ct)
    {
        StaffPlannerStateDto state = await _pages.StaffPlannerAsync(careerKey, ct);
        // The career and version change only after a successful read. If the read throws, the
        // previous plan stays held.
        _careerKey = careerKey;
        _version = state.Version;
        Plan = Parse(state.Json);
    }

    private async Task SaveAsync(string careerKey, CancellationToken ct)
    {
        var request = new SaveStaffPlannerStateRequest(JsonSerializer.Serialize(Plan, Json), _version);
        // Keeping the returned version lets the next save from this store pass without a conflict.
        _version = (await _pages.SaveStaffPlannerAsync(careerKey, request, ct)).Version;
    }

    private static StaffPlanDocument Parse(string json)
    {
        // Blank, literal-null or malformed text yields an empty plan instead of an exception.
        if (string.IsNullOrWhiteSpace(json)) return new StaffPlanDocument();
        try { return JsonSerializer.Deserialize<StaffPlanDocument>(json, Json) ?? new StaffPlanDocument(); }
        catch (JsonException) { return new StaffPlanDocument(); }
    }

    /// <summary>
    /// The Web defaults use camelCase names and match property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>One announcement of a change to the plan's target list, carrying exactly what moved:
/// the members that are newly there and the ones that left.</summary>
public sealed class StaffTargetsChangedEventArgs : EventArgs
{
    public StaffTargetsChangedEventArgs(
        string careerKey,
        IReadOnlyList<long> added,
        IReadOnlyList<long> removed)
    {
        CareerKey = careerKey;
        Added = added;
        Removed = removed;
    }

    /// <summary>The plan these targets belong to, so a subscriber of a different career ignores the event.</summary>
    public string CareerKey { get; }
    public IReadOnlyList<long> Added { get; }
    public IReadOnlyList<long> Removed { get; }
}
