using CommunityToolkit.Maui.Views;
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.Popups;

/// <summary>
/// The role picker for one squad slot in one phase: a position picker and a role picker
/// whose roles follow the chosen position. The result is the chosen position and role,
/// or null when the popup is cancelled or dismissed.
/// </summary>
public partial class SquadSlotRolePopup : Popup
{
    private readonly ScoringPhase _phase;
    private readonly TaskCompletionSource<SquadSlotRoleChoice?> _result = new();

    private IReadOnlyList<SquadRoleOption> _roles = [];
    private SquadSlotRoleChoice? _pending;

    public SquadSlotRolePopup(string title, string positionTypeName, string roleId,
        ScoringPhase phase)
    {
        InitializeComponent();
        _phase = phase;

        // Any phase other than InPossession is worded as out of possession.
        string phaseWord = phase == ScoringPhase.InPossession ? "in possession" : "out of possession";
        TitleLabel.Text = title;
        RoleCaption.Text = $"ROLE {phaseWord.ToUpperInvariant()}";
        NoteLabel.Text = $"The rows are scored against this role {phaseWord}. " +
                         $"The other phase keeps its own position and role.";

        PositionPicker.ItemsSource = SquadPositions.All.Select(o => o.DisplayName).ToList();
        // An unknown position type falls back to the first position instead of leaving nothing
        // selected.
        PositionPicker.SelectedIndex = Math.Max(0, IndexOfPosition(positionTypeName));

        // Called here so _roles holds this position's roles before IndexOfRole reads it.
        RebuildRoles();
        int roleIndex = IndexOfRole(roleId);
        // An unknown or null roleId leaves the role picker on the default first role.
        if (roleIndex >= 0) RolePicker.SelectedIndex = roleIndex;

        // Closed without Cancel (outside click or system dismiss). _pending is null unless
        // CompleteAsync ran and wrote it here first, so the single-shot TaskCompletionSource
        // always receives exactly one value and never hangs the awaiting caller.
        Closed += (_, _) => _result.TrySetResult(_pending);
    }

    public Task<SquadSlotRoleChoice?> Result => _result.Task;

    /// <summary>
    /// An out-of-range index also falls back to the first position, so Done always returns a
    /// position.
    /// </summary>
    private SquadPositionOption SelectedPosition =>
        PositionPicker.SelectedIndex >= 0 && PositionPicker.SelectedIndex < SquadPositions.All.Count
            ? SquadPositions.All[PositionPicker.SelectedIndex]
            : SquadPositions.All[0];

    private static int IndexOfPosition(string positionTypeName)
    {
        for (int i = 0; i < SquadPositions.All.Count; i++)
        {
            if (string.Equals(SquadPositions.All[i].PositionTypeName, positionTypeName,
                    StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private void OnPositionChanged(object sender, EventArgs e) => RebuildRoles();

    private void RebuildRoles()
    {
        _roles = SquadPositions.RolesFor(SelectedPosition, _phase);
        RolePicker.ItemsSource = _roles.Select(r => r.DisplayName).ToList();
        // Defaults to the first role offered for the position.
        RolePicker.SelectedIndex = _roles.Count > 0 ? 0 : -1;
    }

    private int IndexOfRole(string? roleId)
    {
        if (roleId is null) return -1;
        for (int i = 0; i < _roles.Count; i++)
        {
            if (string.Equals(_roles[i].RoleId, roleId, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    // The Closed handler resolves with _pending, which we set before awaiting CloseAsync.
    private async Task CompleteAsync(SquadSlotRoleChoice? result)
    {
        _pending = result;
        try
        {
            await CloseAsync();
        }
        finally
        {
            // Runs even if CloseAsync throws, so the caller's await still completes. Whichever of
            // this call and the Closed handler comes first sets the result, and the other
            // TrySetResult does nothing.
            _result.TrySetResult(_pending);
        }
    }

    private async void OnDoneClicked(object sender, EventArgs e)
    {
        // roleId is null when the position offers no roles or none is selected.
        string? roleId = RolePicker.SelectedIndex >= 0 && RolePicker.SelectedIndex < _roles.Count
            ? _roles[RolePicker.SelectedIndex].RoleId
            : null;
        await CompleteAsync(new SquadSlotRoleChoice(SelectedPosition.PositionTypeName, roleId));
    }

    private async void OnCancelClicked(object sender, EventArgs e) => await CompleteAsync(null);
}
