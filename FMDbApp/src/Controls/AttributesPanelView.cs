using System.Collections.Generic;
using System.Windows.Input;
using FMReader.Models;
using FMTools.Suitability;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using UiImage = Microsoft.Maui.Controls.Image;

namespace FMDbApp.Controls
{
    /// <summary>
    /// A footballer's <see cref="PlayerAttributes"/> as a <see cref="PanelView"/> over an
    /// <see cref="AttributesTableView"/> — the reusable Technical / Mental / Physical /
    /// Goalkeeping card.
    ///
    /// The header carries an optional projection Switch (<see cref="ShowSwitch"/>,
    /// <see cref="IsProjected"/>, <see cref="CanProject"/>, <see cref="ProjectionText"/>), an
    /// optional role-filter checkbox (<see cref="ShowRoleFilter"/>/<see cref="ShowOnlyRoleAttributes"/>)
    /// and an optional <see cref="HeaderExtra"/> view; everything else forwards to the inner table
    /// (including <see cref="CompareAttributes"/> and <see cref="ExtraPhysicalRows"/>).
    /// </summary>
    public sealed class AttributesPanelView : ContentView
    {
        /// <summary>
        /// All of these are built in the constructor and never replaced. The visibility callbacks
        /// write to them directly.
        /// </summary>
        private readonly PanelView _panel;
        private readonly AttributesTableView _table;
        private readonly Microsoft.Maui.Controls.Switch _switch;
        private readonly Microsoft.Maui.Controls.Label _switchLabel;
        private readonly CheckBox _roleFilterCheck;
        private readonly Microsoft.Maui.Controls.Label _roleFilterLabel;

        /// <summary>Extra attribute rows appended to the physical group (the development
        /// view's derived Natural Fitness row). Forwards straight to the inner
        /// <see cref="AttributesTableView.ExtraPhysicalRows"/>; passed through, not cloned.</summary>
        public IReadOnlyList<AttributeExtraRow> ExtraPhysicalRows
        {
            get => (IReadOnlyList<AttributeExtraRow>)GetValue(ExtraPhysicalRowsProperty);
            set => SetValue(ExtraPhysicalRowsProperty, value);
        }

        /// <summary>Extra chips appended to the table's physical summary chip row (the
        /// development view's NF chip). Forwards straight to the inner
        /// <see cref="AttributesTableView.ExtraPhysicalChips"/>; passed through, not cloned.</summary>
        public IReadOnlyList<string> ExtraPhysicalChips
        {
            get => (IReadOnlyList<string>)GetValue(ExtraPhysicalChipsProperty);
            set => SetValue(ExtraPhysicalChipsProperty, value);
        }

        /// <summary>The Standout Skills row's chips. Forwards straight to the inner
        /// <see cref="AttributesTableView.StandoutSkills"/>; passed through, not cloned.</summary>
        public IReadOnlyList<StandoutSkillChip> StandoutSkills
        {
            get => (IReadOnlyList<StandoutSkillChip>)GetValue(StandoutSkillsProperty);
            set => SetValue(StandoutSkillsProperty, value);
        }

        /// <summary>An optional view slotted into the panel header's tools after the
        /// Switch text. Hosted in a stable wrapper for the panel's lifetime.</summary>
        public View HeaderExtra
        {
            get => (View)GetValue(HeaderExtraProperty);
            set => SetValue(HeaderExtraProperty, value);
        }

        /// <summary>
        /// Created by a field initializer, so it exists before any HeaderExtra value arrives and
        /// sits in the tools row from construction on. A new HeaderExtra only swaps this host's
        /// Content, never the tools children.
        /// </summary>
        private readonly ContentView _headerExtraHost = new ContentView { VerticalOptions = LayoutOptions.Center };

        public static readonly BindableProperty ExtraPhysicalRowsProperty =
            BindableProperty.Create(nameof(ExtraPhysicalRows), typeof(IReadOnlyList<AttributeExtraRow>), typeof(AttributesPanelView));

        public static readonly BindableProperty ExtraPhysicalChipsProperty =
            BindableProperty.Create(nameof(ExtraPhysicalChips), typeof(IReadOnlyList<string>), typeof(AttributesPanelView));

        public static readonly BindableProperty StandoutSkillsProperty =
            BindableProperty.Create(nameof(StandoutSkills), typeof(IReadOnlyList<StandoutSkillChip>), typeof(AttributesPanelView));

        public static readonly BindableProperty HeaderExtraProperty =
            BindableProperty.Create(nameof(HeaderExtra), typeof(View), typeof(AttributesPanelView),
                propertyChanged: (b, _, value) => ((AttributesPanelView)b)._headerExtraHost.Content = (View)value);

        /// <summary>Forwards to the inner <see cref="PanelView.HeaderMinHeight"/>; -1 leaves it unset.</summary>
        public double HeaderMinHeight
        {
            get => (double)GetValue(HeaderMinHeightProperty);
            set => SetValue(HeaderMinHeightProperty, value);
        }

        /// <summary>
        /// -1 is the default and is forwarded like any other value. Any meaning it has is left to
        /// PanelView.
        /// </summary>
        public static readonly BindableProperty HeaderMinHeightProperty =
            BindableProperty.Create(nameof(HeaderMinHeight), typeof(double), typeof(AttributesPanelView), defaultValue: -1d);

        /// <summary>Forwards to the inner <see cref="PanelView.HeaderText"/> — hosts use it to
        /// rename the panel.</summary>
        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public static readonly BindableProperty HeaderTextProperty =
            BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(AttributesPanelView), defaultValue: "Attributes");

        /// <summary>Forwards to the inner <see cref="AttributesTableView.Attributes"/>.</summary>
        public PlayerAttributes Attributes
        {
            get => (PlayerAttributes)GetValue(AttributesProperty);
            set => SetValue(AttributesProperty, value);
        }

        /// <summary>Forwards to the inner <see cref="AttributesTableView.CompareAttributes"/>
        /// (e.g. Initial Ability → Current). Pass-through.</summary>
        public PlayerAttributes CompareAttributes
        {
            get => (PlayerAttributes)GetValue(CompareAttributesProperty);
            set => SetValue(CompareAttributesProperty, value);
        }

        public static readonly BindableProperty AttributesProperty =
            BindableProperty.Create(nameof(Attributes), typeof(PlayerAttributes), typeof(AttributesPanelView));

        public static readonly BindableProperty CompareAttributesProperty =
            BindableProperty.Create(nameof(CompareAttributes), typeof(PlayerAttributes), typeof(AttributesPanelView));

        /// <summary>Attribute advisor — forwards straight to the inner
        /// <see cref="AttributesTableView.AttributeTierByKey"/>; passed through, not cloned.</summary>
        public IReadOnlyDictionary<string, AttributeTier> AttributeTierByKey
        {
            get => (IReadOnlyDictionary<string, AttributeTier>)GetValue(AttributeTierByKeyProperty);
            set => SetValue(AttributeTierByKeyProperty, value);
        }

        public static readonly BindableProperty AttributeTierByKeyProperty =
            BindableProperty.Create(nameof(AttributeTierByKey), typeof(IReadOnlyDictionary<string, AttributeTier>), typeof(AttributesPanelView));

        /// <summary>Forwards to the inner <see cref="AttributesTableView.IsGoalkeeper"/>.</summary>
        public bool IsGoalkeeper
        {
            get => (bool)GetValue(IsGoalkeeperProperty);
            set => SetValue(IsGoalkeeperProperty, value);
        }

        public static readonly BindableProperty IsGoalkeeperProperty =
            BindableProperty.Create(nameof(IsGoalkeeper), typeof(bool), typeof(AttributesPanelView), defaultValue: false);

        /// <summary>Projected variant, toggled by the Switch and forwarded to the inner table;
        /// two-way, host-owned.</summary>
        public bool IsProjected
        {
            get => (bool)GetValue(IsProjectedProperty);
            set => SetValue(IsProjectedProperty, value);
        }

        /// <summary>
        /// The default mode is TwoWay, so a host binding receives user toggles without naming a
        /// mode.
        /// </summary>
        public static readonly BindableProperty IsProjectedProperty =
            BindableProperty.Create(nameof(IsProjected), typeof(bool), typeof(AttributesPanelView), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>Whether the projection Switch is enabled.</summary>
        public bool CanProject
        {
            get => (bool)GetValue(CanProjectProperty);
            set => SetValue(CanProjectProperty, value);
        }

        /// <summary>
        /// CanProject defaults to true, so the Switch is usable unless a host turns it off.
        /// </summary>
        public static readonly BindableProperty CanProjectProperty =
            BindableProperty.Create(nameof(CanProject), typeof(bool), typeof(AttributesPanelView), defaultValue: true);

        /// <summary>Text beside the Switch. Default "Project future attributes"; the host sets
        /// the final value.</summary>
        public string ProjectionText
        {
            get => (string)GetValue(ProjectionTextProperty);
            set => SetValue(ProjectionTextProperty, value);
        }

        public static readonly BindableProperty ProjectionTextProperty =
            BindableProperty.Create(nameof(ProjectionText), typeof(string), typeof(AttributesPanelView), defaultValue: "Project future attributes");

        /// <summary>Whether the projection Switch and its text are visible.</summary>
        public bool ShowSwitch
        {
            get => (bool)GetValue(ShowSwitchProperty);
            set => SetValue(ShowSwitchProperty, value);
        }

        /// <summary>
        /// Hides or shows the Switch and its text together, so the text never appears without its
        /// Switch.
        /// </summary>
        public static readonly BindableProperty ShowSwitchProperty =
            BindableProperty.Create(nameof(ShowSwitch), typeof(bool), typeof(AttributesPanelView), defaultValue: true,
                propertyChanged: (b, _, value) =>
                {
                    // Runs only when ShowSwitch changes. With the default of true it never runs,
                    // and the Switch and its text keep their built-in visibility.
                    var self = (AttributesPanelView)b;
                    self._switch.IsVisible = (bool)value;
                    self._switchLabel.IsVisible = (bool)value;
                });

        /// <summary>Whether the "Only show role attributes" checkbox and its label appear.</summary>
        public bool ShowRoleFilter
        {
            get => (bool)GetValue(ShowRoleFilterProperty);
            set => SetValue(ShowRoleFilterProperty, value);
        }

        /// <summary>The role-filter checkbox's value, read/written by the host and forwarded to the
        /// inner <see cref="AttributesTableView.ShowOnlyRoleAttributes"/>.</summary>
        public bool ShowOnlyRoleAttributes
        {
            get => (bool)GetValue(ShowOnlyRoleAttributesProperty);
            set => SetValue(ShowOnlyRoleAttributesProperty, value);
        }

        public static readonly BindableProperty ShowRoleFilterProperty =
            BindableProperty.Create(nameof(ShowRoleFilter), typeof(bool), typeof(AttributesPanelView), defaultValue: false,
                propertyChanged: (b, _, value) =>
                {
                    // Runs only when ShowRoleFilter changes. The default of false relies on the
                    // checkbox and label being created hidden.
                    var self = (AttributesPanelView)b;
                    self._roleFilterCheck.IsVisible = (bool)value;
                    self._roleFilterLabel.IsVisible = (bool)value;
                });

        /// <summary>
        /// The default mode is TwoWay, so a host binding sees checkbox taps without naming a mode.
        /// </summary>
        public static readonly BindableProperty ShowOnlyRoleAttributesProperty =
            BindableProperty.Create(nameof(ShowOnlyRoleAttributes), typeof(bool), typeof(AttributesPanelView), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>Forwards to the inner <see cref="AttributesTableView.IsEditable"/>.</summary>
        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        public static readonly BindableProperty IsEditableProperty =
            BindableProperty.Create(nameof(IsEditable), typeof(bool), typeof(AttributesPanelView), defaultValue: false);

        /// <summary>Forwards straight to the inner <see cref="AttributesTableView.AdjustCommand"/>;
        /// the host owns the persistence.</summary>
        public ICommand AdjustCommand
        {
            get => (ICommand)GetValue(AdjustCommandProperty);
            set => SetValue(AdjustCommandProperty, value);
        }

        public static readonly BindableProperty AdjustCommandProperty =
            BindableProperty.Create(nameof(AdjustCommand), typeof(ICommand), typeof(AttributesPanelView));

        public AttributesPanelView()
        {
            // Scale shrinks only what is drawn, so layout still reserves the Switch's unscaled
            // size.
            _switch = new Microsoft.Maui.Controls.Switch { VerticalOptions = LayoutOptions.Center, Scale = 0.8 };
            _switchLabel = new Microsoft.Maui.Controls.Label
            {
                FontFamily = "InterRegular",
                FontSize = 12.5,
                TextColor = ThemeColors.TextMuted,
                VerticalOptions = LayoutOptions.Center
            };

            // The role-filter checkbox; tapping its label toggles it too.
            _roleFilterCheck = new CheckBox { VerticalOptions = LayoutOptions.Center, Scale = 0.8, IsVisible = false, MinimumHeightRequest = 0, MinimumWidthRequest = 0, HeightRequest = 24, WidthRequest = 24 };
            // Starts hidden to match ShowRoleFilter's default of false. The ShowRoleFilter
            // callback runs only on a change, so nothing else hides this label at first.
            _roleFilterLabel = new Microsoft.Maui.Controls.Label
            {
                Text = "Only show role attributes",
                FontFamily = "InterRegular",
                FontSize = 12.5,
                TextColor = ThemeColors.TextMuted,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            var labelTap = new TapGestureRecognizer();
            // Flips the checkbox rather than ShowOnlyRoleAttributes, so the change reaches the
            // property through the two-way binding below and then the table.
            labelTap.Tapped += (_, _) => _roleFilterCheck.IsChecked = !_roleFilterCheck.IsChecked;
            _roleFilterLabel.GestureRecognizers.Add(labelTap);
            // Order is checkbox, its label, Switch, Switch text, then the HeaderExtra host, which
            // puts any extra view after the Switch text. End alignment pushes the group to the
            // header's trailing edge.
            var tools = new HorizontalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.End,
                Children = { _roleFilterCheck, _roleFilterLabel, _switch, _switchLabel, _headerExtraHost }
            };

            _table = new AttributesTableView();
            // The panel receives the tools row and the table here. Only the bindings below connect
            // them to this view's properties.
            _panel = new PanelView { HeaderTools = tools, PanelContent = _table };
            Content = _panel;

            // Every binding names this view as its source, so the BindingContext that the panel
            // and table inherit from the host never redirects these forwards.
            _panel.SetBinding(PanelView.HeaderTextProperty, new Binding(nameof(HeaderText), source: this));
            _panel.SetBinding(PanelView.HeaderMinHeightProperty, new Binding(nameof(HeaderMinHeight), source: this));
            _table.SetBinding(AttributesTableView.AttributesProperty, new Binding(nameof(Attributes), source: this));
            _table.SetBinding(AttributesTableView.ExtraPhysicalRowsProperty, new Binding(nameof(ExtraPhysicalRows), source: this));
            _table.SetBinding(AttributesTableView.ExtraPhysicalChipsProperty, new Binding(nameof(ExtraPhysicalChips), source: this));
            _table.SetBinding(AttributesTableView.StandoutSkillsProperty, new Binding(nameof(StandoutSkills), source: this));
            _table.SetBinding(AttributesTableView.CompareAttributesProperty, new Binding(nameof(CompareAttributes), source: this));
            _table.SetBinding(AttributesTableView.AttributeTierByKeyProperty, new Binding(nameof(AttributeTierByKey), source: this));
            // IsProjected reaches the table only through this binding. The Switch writes the
            // property, not the table.
            _table.SetBinding(AttributesTableView.IsProjectedProperty, new Binding(nameof(IsProjected), source: this));
            _table.SetBinding(AttributesTableView.IsGoalkeeperProperty, new Binding(nameof(IsGoalkeeper), source: this));
            // The table sees the role filter only through ShowOnlyRoleAttributes, never through
            // the checkbox directly.
            _table.SetBinding(AttributesTableView.ShowOnlyRoleAttributesProperty, new Binding(nameof(ShowOnlyRoleAttributes), source: this));
            _table.SetBinding(AttributesTableView.IsEditableProperty, new Binding(nameof(IsEditable), source: this));
            _table.SetBinding(AttributesTableView.AdjustCommandProperty, new Binding(nameof(AdjustCommand), source: this));
            // Two-way, so a tap on the checkbox or its label writes ShowOnlyRoleAttributes, which
            // then reaches the table through its own binding. A host write moves the checkbox.
            _roleFilterCheck.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ShowOnlyRoleAttributes), mode: BindingMode.TwoWay, source: this));
            // Two-way, so a user toggle writes IsProjected, which the table binding forwards. A
            // host write moves the Switch.
            _switch.SetBinding(Microsoft.Maui.Controls.Switch.IsToggledProperty, new Binding(nameof(IsProjected), mode: BindingMode.TwoWay, source: this));
            // Only the Switch follows CanProject. Its text stays enabled, and IsProjected keeps
            // its value while the Switch is disabled.
            _switch.SetBinding(IsEnabledProperty, new Binding(nameof(CanProject), source: this));
            _switchLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(ProjectionText), source: this));
        }
    }
}
