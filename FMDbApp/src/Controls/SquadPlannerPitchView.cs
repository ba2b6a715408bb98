/*
 * Draws a football pitch and lays one draggable panel per squad slot over it. Each panel is
 * centred on its slot's Left/Top values, read as percentages of the overlay's width and height.
 * Panels are recreated only when a new Slots value is assigned. Most other bindable properties are
 * copied into every panel when it is created and pushed to all existing panels when they change. A
 * finished drag turns the panel's temporary translation into new percentages, clamps them so the
 * panel stays on the pitch, and then runs SlotMovedCommand. While IsLoading is true, the overlay
 * is hidden and a spinner shows instead.
 */
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// A top-down football pitch (gradient turf, painted markings, vertical turf stripes)
/// with the tactical slots as absolutely-positioned <see cref="SquadSlotPanelView"/>s laid
/// over it. Slot positions bind to the view model's 0-100 pitch coordinates; dropping a panel
/// moves its slot there and reports the move through <see cref="SlotMovedCommand"/>.
/// </summary>
public sealed class SquadPlannerPitchView : ContentView {
    /// <summary>
    /// Any change runs Rebuild, which recreates every panel. Only a newly assigned enumerable
    /// triggers this; the view does not subscribe to adds or removes inside the collection.
    /// </summary>
    public static readonly BindableProperty SlotsProperty = BindableProperty.Create(
        nameof(Slots), typeof(IEnumerable<SquadSlot>), typeof(SquadPlannerPitchView), default(IEnumerable<SquadSlot>),
        propertyChanged: OnSlotsChanged);

    public static readonly BindableProperty PhaseProperty = BindableProperty.Create(
        nameof(Phase), typeof(string), typeof(SquadPlannerPitchView), "IP",
        propertyChanged: OnPhaseChanged);

    /// <summary>
    /// A null or non-pair value is ignored by OnColumnsChanged, so existing panels keep their
    /// previous columns.
    /// </summary>
    public static readonly BindableProperty ColumnsProperty = BindableProperty.Create(
        nameof(Columns), typeof(SquadStatColumnPair), typeof(SquadPlannerPitchView), SquadStatColumns.Default,
        propertyChanged: OnColumnsChanged);

    public static readonly BindableProperty AssignCommandProperty = BindableProperty.Create(
        nameof(AssignCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: OnAssignCommandChanged);

    public static readonly BindableProperty OpenPlayerCommandProperty = BindableProperty.Create(
        nameof(OpenPlayerCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.OpenPlayerCommand = (ICommand?)v));

    public static readonly BindableProperty ClearEntryCommandProperty = BindableProperty.Create(
        nameof(ClearEntryCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.ClearEntryCommand = (ICommand?)v));

    public static readonly BindableProperty ToggleProspectCommandProperty = BindableProperty.Create(
        nameof(ToggleProspectCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.ToggleProspectCommand = (ICommand?)v));

    public static readonly BindableProperty ToggleFutureSeasonCommandProperty = BindableProperty.Create(
        nameof(ToggleFutureSeasonCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.ToggleFutureSeasonCommand = (ICommand?)v));

    public static readonly BindableProperty EditRoleCommandProperty = BindableProperty.Create(
        nameof(EditRoleCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.EditRoleCommand = (ICommand?)v));

    public static readonly BindableProperty DropPlayerCommandProperty = BindableProperty.Create(
        nameof(DropPlayerCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.DropPlayerCommand = (ICommand?)v));

    public static readonly BindableProperty LeagueSpreadCommandProperty = BindableProperty.Create(
        nameof(LeagueSpreadCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.LeagueSpreadCommand = (ICommand?)v));

    public static readonly BindableProperty SelectCommandProperty = BindableProperty.Create(
        nameof(SelectCommand), typeof(ICommand), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.SelectCommand = (ICommand?)v));

    /// <summary>
    /// Each panel is marked selected by reference equality with the new value. This matches the
    /// ReferenceEquals test in Rebuild, so a null selection clears every panel.
    /// </summary>
    public static readonly BindableProperty SelectedSlotProperty = BindableProperty.Create(
        nameof(SelectedSlot), typeof(SquadSlot), typeof(SquadPlannerPitchView), null,
        propertyChanged: (b, _, v) => Broadcast(b, p => p.IsSelected = p.Slot != null && (object)p.Slot == v));

    /// <summary>
    /// Has no change callback and is not passed to panels; the drag completion handler reads it at
    /// that moment.
    /// </summary>
    public static readonly BindableProperty SlotMovedCommandProperty = BindableProperty.Create(
        nameof(SlotMovedCommand), typeof(ICommand), typeof(SquadPlannerPitchView));

    /// <summary>
    /// OnIsLoadingChanged hides the overlay through opacity and input transparency rather than
    /// removing panels, so panels and their handlers survive a load.
    /// </summary>
    public static readonly BindableProperty IsLoadingProperty = BindableProperty.Create(
        nameof(IsLoading), typeof(bool), typeof(SquadPlannerPitchView), false,
        propertyChanged: OnIsLoadingChanged);

    private readonly AbsoluteLayout _overlay;
    /// <summary>
    /// Keeps each exact delegate that Rebuild added to a slot, so the next Rebuild can unsubscribe
    /// it. Without this, old slots would keep repositioning removed panels.
    /// </summary>
    private readonly List<(SquadSlot Slot, PropertyChangedEventHandler Handler)> _slotHandlers = new();
    /// <summary>
    /// Pairs each panel with its slot for RepositionAll, since overlay children alone do not give
    /// the slot back.
    /// </summary>
    private readonly List<(SquadSlotPanelView Panel, SquadSlot Slot)> _panels = new();
    private readonly ActivityIndicator _spinner;

    public IEnumerable<SquadSlot>? Slots {
        get => (IEnumerable<SquadSlot>?)GetValue(SlotsProperty);
        set => SetValue(SlotsProperty, value);
    }

    public string Phase {
        get => (string)GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }

    public SquadStatColumnPair Columns {
        get => (SquadStatColumnPair)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public ICommand? AssignCommand {
        get => (ICommand?)GetValue(AssignCommandProperty);
        set => SetValue(AssignCommandProperty, value);
    }

    public ICommand? OpenPlayerCommand {
        get => (ICommand?)GetValue(OpenPlayerCommandProperty);
        set => SetValue(OpenPlayerCommandProperty, value);
    }

    public ICommand? ClearEntryCommand {
        get => (ICommand?)GetValue(ClearEntryCommandProperty);
        set => SetValue(ClearEntryCommandProperty, value);
    }

    public ICommand? ToggleProspectCommand {
        get => (ICommand?)GetValue(ToggleProspectCommandProperty);
        set => SetValue(ToggleProspectCommandProperty, value);
    }

    public ICommand? ToggleFutureSeasonCommand {
        get => (ICommand?)GetValue(ToggleFutureSeasonCommandProperty);
        set => SetValue(ToggleFutureSeasonCommandProperty, value);
    }

    public ICommand? EditRoleCommand {
        get => (ICommand?)GetValue(EditRoleCommandProperty);
        set => SetValue(EditRoleCommandProperty, value);
    }

    public ICommand? DropPlayerCommand {
        get => (ICommand?)GetValue(DropPlayerCommandProperty);
        set => SetValue(DropPlayerCommandProperty, value);
    }

    public ICommand? LeagueSpreadCommand {
        get => (ICommand?)GetValue(LeagueSpreadCommandProperty);
        set => SetValue(LeagueSpreadCommandProperty, value);
    }

    public ICommand? SelectCommand {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    /// <summary>Currently selected slot; null for none.</summary>
    public SquadSlot? SelectedSlot {
        get => (SquadSlot?)GetValue(SelectedSlotProperty);
        set => SetValue(SelectedSlotProperty, value);
    }

    /// <summary>Fires with the moved slot once a drag settles at its new spot.</summary>
    public ICommand? SlotMovedCommand {
        get => (ICommand?)GetValue(SlotMovedCommandProperty);
        set => SetValue(SlotMovedCommandProperty, value);
    }

    /// <summary>True while the team is loading; the panels are hidden behind a spinner
    /// centred on the pitch.</summary>
    public bool IsLoading {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    /// <summary>Fires whenever a slot panel's summary hover state changes (entering or
    /// leaving), with the slot and the panel's bounds on the pitch.</summary>
    public event EventHandler<(SquadSlot Slot, bool Over, Rect Bounds)>? SlotSummaryHover;

    public SquadPlannerPitchView() {
        var turf = new GraphicsView { Drawable = new PitchDrawable(), HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };

        _overlay = new AbsoluteLayout { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        // Slot positions are percentages of the overlay size, so every resize must recompute all
        // panel bounds.
        _overlay.SizeChanged += (_, _) => RepositionAll();

        _spinner = new ActivityIndicator {
            Color = ThemeColors.AccentLight,
            WidthRequest = 36,
            HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsRunning = false,
            IsVisible = false,
        };

        // All three children share one grid cell and stack in order: markings at the bottom, then
        // panels, then the spinner on top.
        var grid = new Grid { Children = { turf, _overlay, _spinner } };
        var card = new Border {
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Stroke = ThemeColors.LineSoft,
            StrokeThickness = 1,
            Background = new LinearGradientBrush(new GradientStopCollection {
                new(ThemeColors.PitchTurf, 0f),
                new(Color.FromArgb("#0C1A17"), 0.65f),
                new(ThemeColors.PitchTurfDeep, 1f)
            }, new Point(0, 0), new Point(0.6, 1)),
            Padding = 0,
            Content = grid
        };
        Content = card;
    }

    private static void OnSlotsChanged(BindableObject bindable, object oldValue, object newValue) {
        if (bindable is SquadPlannerPitchView view) view.Rebuild();
    }

    private static void OnPhaseChanged(BindableObject bindable, object oldValue, object newValue) {
        if (bindable is not SquadPlannerPitchView view) return;
        // Only panels already on the overlay are updated here; panels created later read Phase in
        // Rebuild.
        foreach (var panel in view._overlay.Children.OfType<SquadSlotPanelView>())
            panel.Phase = (string)newValue;
    }

    private static void OnColumnsChanged(BindableObject bindable, object oldValue, object newValue) {
        if (bindable is not SquadPlannerPitchView view || newValue is not SquadStatColumnPair columns) return;
        foreach (var panel in view._overlay.Children.OfType<SquadSlotPanelView>())
            panel.Columns = columns;
    }

    private static void OnIsLoadingChanged(BindableObject bindable, object oldValue, object newValue) {
        if (bindable is not SquadPlannerPitchView view) return;
        var loading = (bool)newValue;
        view._spinner.IsRunning = loading;
        view._spinner.IsVisible = loading;
        // Zero opacity plus InputTransparent keeps panels laid out but invisible and unclickable,
        // so they can appear again without being rebuilt.
        view._overlay.Opacity = loading ? 0 : 1;
        view._overlay.InputTransparent = loading;
    }

    private static void OnAssignCommandChanged(BindableObject bindable, object oldValue, object newValue) =>
        Broadcast(bindable, p => p.AssignCommand = (ICommand?)newValue);

    /// <summary>
    /// Used by every command and selection property to push one change to all current panels. It
    /// does nothing when the bindable is some other type or the overlay is empty.
    /// </summary>
    private static void Broadcast(BindableObject bindable, Action<SquadSlotPanelView> apply) {
        if (bindable is not SquadPlannerPitchView view) return;
        foreach (var panel in view._overlay.Children.OfType<SquadSlotPanelView>()) {
            apply(panel);
        }
    }

    private void Rebuild() {
        // Detaching must happen before the lists are cleared, because _slotHandlers is the only
        // record of which delegates to remove.
        foreach (var entry in _slotHandlers) entry.Slot.PropertyChanged -= entry.Handler;
        _slotHandlers.Clear();
        _panels.Clear();
        _overlay.Children.Clear();
        // With null Slots the overlay stays empty and no slot is subscribed.
        if (Slots == null) return;

        // Each new panel gets the view's current values; later changes reach it through Broadcast
        // and the property callbacks.
        foreach (var slot in Slots) {
            var panel = new SquadSlotPanelView {
                Slot = slot,
                Phase = Phase,
                Columns = Columns,
                AssignCommand = AssignCommand,
                OpenPlayerCommand = OpenPlayerCommand,
                ClearEntryCommand = ClearEntryCommand,
                ToggleProspectCommand = ToggleProspectCommand,
                ToggleFutureSeasonCommand = ToggleFutureSeasonCommand,
                EditRoleCommand = EditRoleCommand,
                LeagueSpreadCommand = LeagueSpreadCommand,
                DropPlayerCommand = DropPlayerCommand,
                SelectCommand = SelectCommand,
                IsSelected = ReferenceEquals(slot, SelectedSlot),
            };
            AttachDrag(panel, slot);
            // The rectangle is built from the panel's position and size in overlay coordinates at
            // the moment the hover state changes, not at creation.
            panel.SummaryHoverChanged += (_, over) => SlotSummaryHover?.Invoke(this, (slot, over, new Rect(panel.X, panel.Y, panel.Width, panel.Height)));

            // A named local function gives one delegate instance that can be stored in
            // _slotHandlers and removed later. An anonymous lambda here could not be unsubscribed.
            void positionHandler(object? _, PropertyChangedEventArgs e) {
                if (e.PropertyName is nameof(SquadSlot.Left) or nameof(SquadSlot.Top)) Position(panel, slot);
            }
            slot.PropertyChanged += positionHandler;
            _slotHandlers.Add((slot, positionHandler));

            // A new panel has no size until it is measured, so Position returns early. This
            // handler repeats the placement once a real size exists.
            panel.SizeChanged += (_, _) => Position(panel, slot);
            Position(panel, slot);
            _panels.Add((panel, slot));
            _overlay.Children.Add(panel);
        }
    }

    private void RepositionAll() {
        foreach (var (panel, slot) in _panels) Position(panel, slot);
    }

    /// <summary>
    /// Centres the panel on the slot's percentage point. For example, an 800×500 overlay, Left 25,
    /// Top 50 and a 120×80 panel give X = 200 − 60 = 140 and Y = 250 − 40 = 210.
    /// </summary>
    private void Position(SquadSlotPanelView panel, SquadSlot slot) {
        var width = _overlay.Width;
        var height = _overlay.Height;
        // Placement needs both overlay and panel sizes; until both are positive it leaves the
        // current bounds in place.
        if (width <= 0 || height <= 0 || panel.Width <= 0 || panel.Height <= 0) return;
        // Width and height are AutoSize, so only X and Y come from this method; the panel keeps
        // sizing itself.
        var bounds = new Rect(slot.Left / 100 * width - panel.Width / 2,
                              slot.Top / 100 * height - panel.Height / 2,
                              AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize);
        // Bounds that differ only by a sub-pixel epsilon are left alone, so the size-changed
        // and property-changed callbacks don't keep re-dirtying the layout.
        var current = AbsoluteLayout.GetLayoutBounds(panel);
        if (Math.Abs(current.X - bounds.X) < 0.5 && Math.Abs(current.Y - bounds.Y) < 0.5 &&
            current.Width == bounds.Width && current.Height == bounds.Height) return;
        AbsoluteLayout.SetLayoutBounds(panel, bounds);
    }

    /// <summary>
    /// While dragging, only TranslationX/Y move the panel and its layout bounds stay fixed. On
    /// completion the offset is folded into the slot's percentages and the translation is zeroed.
    /// </summary>
    private void AttachDrag(SquadSlotPanelView panel, SquadSlot slot) {
        panel.DragStarted += (_, _) => {
            // Reset any stale translation before dragging.
            panel.TranslationX = 0;
            panel.TranslationY = 0;
            panel.IsDragging = true;
            // Raising ZIndex keeps the dragged panel drawn above its neighbours until the drop.
            panel.ZIndex = 1;
        };
        panel.DragDelta += (_, total) => {
            // The offset is applied as given by DragDelta, which is treated as the total offset
            // since the drag began rather than an increment.
            panel.TranslationX = total.X;
            panel.TranslationY = total.Y;
        };
        panel.DragCompleted += (_, _) => {
            var dx = panel.TranslationX;
            var dy = panel.TranslationY;
            // Translation is cleared before new bounds are set, so the drop offset is not counted
            // twice.
            panel.TranslationX = 0;
            panel.TranslationY = 0;
            panel.IsDragging = false;
            panel.ZIndex = 0;
            var width = _overlay.Width;
            var height = _overlay.Height;
            // Without an overlay size the percentages cannot be computed, so the slot keeps its
            // old position.
            if (width > 0 && height > 0) {
                // Example: overlay width 800, panel width 120, Left 25, dx 200 gives 25 + 25 = 50.
                // The half-panel margin is 60 / 800 × 100 = 7.5, so the range is [7.5, 92.5] and
                // 50 stands. With dx −400 the result is clamped to 7.5.
                slot.Left = Clamp(slot.Left + dx / width * 100, panel.Width / 2 / width * 100);
                slot.Top = Clamp(slot.Top + dy / height * 100, panel.Height / 2 / height * 100);
            }
            // Covers the case where the slot raises no Left/Top notification (for example, an
            // unchanged value or no overlay size). In that case positionHandler would not snap the
            // panel back to its bounds.
            Position(panel, slot);
            // Runs only after the slot holds its new coordinates, with the slot as parameter, and
            // only when CanExecute allows it.
            if (SlotMovedCommand is { } command && command.CanExecute(slot)) command.Execute(slot);
        };
    }

    /// <summary>
    /// When half the panel spans 50% or more of the axis, the lower bound would exceed the upper
    /// and Math.Clamp would throw, so the panel is centred at 50 instead.
    /// </summary>
    private static double Clamp(double percent, double halfPanelPercent) =>
        halfPanelPercent >= 50 ? 50 : Math.Clamp(percent, halfPanelPercent, 100 - halfPanelPercent);

    /// <summary>Vertical turf stripes with the outer lines, halfway line, centre circle,
    /// both penalty areas and both six-yard boxes.</summary>
    private sealed class PitchDrawable : IDrawable {
        /// <summary>
        /// The dirty rectangle's size is used as the whole pitch size; the pitch is drawn with
        /// goals at the left and right edges.
        /// </summary>
        public void Draw(ICanvas canvas, RectF dirtyRect) {
            var w = dirtyRect.Width;
            var h = dirtyRect.Height;
            if (w <= 0 || h <= 0) return;

            canvas.FillColor = Colors.White.WithAlpha(0.014f);
            // Bands 62 wide are filled every 124, so filled and bare stripes alternate at equal
            // width. The last band may extend past the right edge.
            for (float x = 0; x < w; x += 124) canvas.FillRectangle(x, 0, 62, h);

            // The line margin is 3% of the shorter side, so at 800×500 every marking sits 15 units
            // in from the edge.
            var m = Math.Min(w, h) * 0.03f;
            canvas.StrokeColor = ThemeColors.PitchLine;
            canvas.StrokeSize = 1.6f;
            canvas.DrawRectangle(m, m, w - m * 2, h - m * 2);
            canvas.DrawLine(w / 2, m, w / 2, h - m);

            // The circle radius scales with the shorter side; at 800×500 it is 70, centred on the
            // halfway line.
            var centre = Math.Min(w, h) * 0.14f;
            canvas.DrawEllipse(w / 2 - centre, h / 2 - centre, centre * 2, centre * 2);

            var boxW = w * 0.10f;
            var boxH = h * 0.42f;
            // The penalty areas are 10% of the width deep and 42% of the height tall, centred
            // vertically on each goal line. At 800×500 that is 80×210.
            canvas.DrawRectangle(m, h / 2 - boxH / 2, boxW, boxH);
            canvas.DrawRectangle(w - m - boxW, h / 2 - boxH / 2, boxW, boxH);

            var sixW = w * 0.04f;
            var sixH = h * 0.23f;
            // The six-yard boxes are 4% × 23% (32×115 at 800×500) and are drawn inside the penalty
            // areas from the same goal lines.
            canvas.DrawRectangle(m, h / 2 - sixH / 2, sixW, sixH);
            canvas.DrawRectangle(w - m - sixW, h / 2 - sixH / 2, sixW, sixH);
        }
    }
}
