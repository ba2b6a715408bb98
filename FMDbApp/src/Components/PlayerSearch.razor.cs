/*
 * Builds the whole player search page by hand into one render tree: a head with the title, a save
 * pill and a settings gear, then a filter panel, the virtualized grid and a status bar, then every
 * dialog. Host decides the layout. A null host gives a standalone page with the profile row; a
 * host can hide the scope row, the filter buttons and the chart, and can add its own header and
 * filter-panel parts. Pinned turns the filters modal into a drawer beside the grid, drops the
 * Apply buttons and the added scope rows, and freezes column order. Each dialog is drawn only
 * while its state field is set (_showFilters, _showColumns, _setupPendingDelete, _slotPickFor and
 * the rest), and the handlers wired here change those fields. Callbacks made through
 * EventCallback.Factory re-render this component when they finish, so a handler's changes show on
 * the next pass through this method.
 */
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Settings;
using IxreVia.ViewModels.Squad;
using IxreVia.ViewModels.Charts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

public partial class PlayerSearch : ComponentBase, IDisposable
{
    /// <summary>
    /// Builds the whole page by hand. Every sequence number is a literal tied to one place in the
    /// source, and the numbers rise along it. Blazor's diff matches frames between renders by these
    /// numbers. Computing them at run time, or giving one number to two places, makes the diff
    /// patch the wrong frames. A loop body repeats the same numbers on every pass, and SetKey is
    /// what tells those siblings apart. Gaps between numbers are allowed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // RadzenComponents hosts Radzen's dialogs, notifications, tooltips and context menus.
        // Without it, those services have nowhere to render.
        builder.OpenComponent<RadzenComponents>(0);
        // RadzenComponents is opened and closed with no parameters or children. It comes first in
        // the tree, so its frame keeps sequence 0 whatever the branches further down draw.
        builder.CloseComponent();
        // The whitespace markup frames only put line breaks and indentation into the DOM as text
        // nodes. They change nothing visible, but each still holds its own sequence number, so
        // moving one means renumbering nothing else as long as the order holds.
        builder.AddMarkupContent(1, "\n\n");
        // fm-page wraps everything this method draws: the head, fm-app with the panel, grid and
        // status bar, and after fm-app every dialog. Its matching close is the very last call in
        // the method.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fm-page");

        // Page head: title, pending changes, save pill and settings.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fm-head");
        // The title and the chrome group share this one row inside fm-head. The row, the title and
        // the chrome group are all closed before the host header is added.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-head-row");
        builder.OpenElement(8, "h1");
        // A host may supply its own title; a standalone page reads "Scouting".
        builder.AddContent(9, Host?.Title ?? "Scouting");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n            ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "fm-head-chrome");
        // PendingChangesPill is rendered with no parameters from this page, in every layout, ahead
        // of the optional save pill and the gear.
        builder.OpenComponent<PendingChangesPill>(13);
        builder.CloseComponent();
        // SaveName must not be null. An empty name means no save pill.
        if (Vm.SaveName.Length > 0)
        {
            // An explicit type of button stops a click from submitting an enclosing form, which is
            // what a button element does by default. Every plain button on this page sets it for
            // the same reason.
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "fm-save-pill");
            builder.AddAttribute(17, "title", "About this save");
            // ShowSaveDetailsAsync returns the task from SaveInfo.ShowAsync. The callback awaits
            // that task and then re-renders this component, so anything the dialog changed shows
            // once it is closed.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSaveDetailsAsync));
            builder.AddMarkupContent(19, "<span class=\"fm-save-dot\"></span>");
            // The save name goes in as text content, not markup, so any angle brackets in a save's
            // name show as typed and are not read as HTML.
            builder.AddContent(20, Vm.SaveName);
            builder.CloseElement();
        }
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "fm-gear");
        builder.AddAttribute(24, "title", "Football Manager and in-game faces");
        // OpenGameSettingsAsync forwards to PluginSetup.ShowAsync, so the gear has no state of its
        // own on this page. It re-renders only when that task completes.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGameSettingsAsync));
        // The gear's visible content is this single icon-font character. Its title supplies the
        // hover text.
        builder.AddContent(26, "\uEB40");
        builder.CloseElement();
        // These three closes end fm-head-chrome, fm-head-row and fm-head in that order. An
        // unbalanced open or close here would nest the host header and the whole app inside the
        // head.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n\n    ");
        // A null host header renders nothing.
        builder.AddContent(28, Host?.Header);
        builder.AddMarkupContent(29, "\n\n    ");

        // fm-app holds the filter panel, the grid and the status bar. It is closed before the
        // dialogs, which sit beside it inside fm-page.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fm-app");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "fm-filter-panel");

        // Profile row: only when the page stands on its own.
        if (Host == null)
        {
            // The profile row uses a native select rather than a Radzen dropdown. Its value
            // attribute picks the shown option, and option frames carry the slot keys.
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "fm-apply-row fm-profile-row");
            builder.AddMarkupContent(36, "<span class=\"fm-flabel\">Profile</span>\n                ");
            builder.OpenElement(37, "select");
            builder.AddAttribute(38, "class", "fm-profile-select");
            // Selects the chosen slot's key. With no slot chosen, the selection falls on the
            // valueless "All players" option.
            builder.AddAttribute(39, "value", Profiles.Slot?.SlotKey ?? "");
            // The change event carries the chosen option's value as a string: a slot key, or the
            // empty string for the All players option. OnProfileChosenAsync gets it through
            // ChangeEventArgs.
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProfileChosenAsync));
            builder.AddAttribute(41, "title", "A slot's search profile from the Squad Planner, or every player");
            builder.OpenElement(42, "option");
            // An attribute added with no value renders as present but empty, so this option's
            // value is the empty string that the select falls back to when no slot is chosen.
            builder.AddAttribute(43, "value");
            builder.AddMarkupContent(44, "All players · no profile");
            builder.CloseElement();
            // Slot options get no SetKey. Blazor matches them by their place in the list, so a
            // reordered Slots list rewrites each option's text and value in place instead of
            // moving elements.
            foreach (var slot in Profiles.Slots)
            {
                builder.OpenElement(45, "option");
                builder.AddAttribute(46, "value", slot.SlotKey);
                // Each slot is listed by its in-possession position key and its profile name.
                builder.AddContent(47, slot.PositionFor(ScoringPhase.InPossession).Key + " · " + slot.ProfileName);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Read once, so every label in this block uses the same slot.
            var chosen = Profiles.Slot;
            // With no chosen slot, the phase labels, the Now/Youth segments and the profile
            // actions are all left out. The row then holds only the Profile label and the select.
            if (chosen != null)
            {
                // Both phases of the chosen slot are shown; the out-of-possession one is muted.
                builder.AddMarkupContent(48, "<span class=\"fm-phase-tag\">IP</span>\n                    ");
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "fm-scope-name");
                builder.AddContent(51, chosen.PositionFor(ScoringPhase.InPossession).Key + " · " + chosen.RoleLabelFor(ScoringPhase.InPossession));
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                    ");
                builder.AddMarkupContent(53, "<span class=\"fm-phase-tag fm-phase-tag--oop\">OOP</span>\n                    ");
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "fm-scope-name fm-muted");
                builder.AddContent(56, chosen.PositionFor(ScoringPhase.OutOfPossession).Key + " · " + chosen.RoleLabelFor(ScoringPhase.OutOfPossession));
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                    ");

                // The Now/Youth pair is a radio group drawn as two segment buttons. Profiles.Tier
                // alone decides which one carries the on class, and a click goes to
                // SelectTierAsync rather than changing anything here.
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "fm-seg");
                builder.AddAttribute(60, "role", "radiogroup");
                builder.AddAttribute(61, "aria-label", "Search for");
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                // The "on" class marks the chosen segment, and aria-checked must agree with it for
                // screen readers.
                builder.AddAttribute(64, "class", Profiles.Tier == ProfileTier.Now ? "on" : "");
                builder.AddAttribute(65, "role", "radio");
                builder.AddAttribute(66, "aria-checked", Profiles.Tier == ProfileTier.Now ? "true" : "false");
                builder.AddAttribute(67, "title", "A player for this season");
                // Each button's lambda fixes its own tier.
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTierAsync(ProfileTier.Now)));
                builder.AddContent(69, "Now");
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n                        ");
                // The Youth button repeats the Now button's frames with Youth's tier, label and
                // title. Its sequence numbers follow on from Now's, since the two are separate
                // places in the source.
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "class", Profiles.Tier == ProfileTier.Youth ? "on" : "");
                builder.AddAttribute(74, "role", "radio");
                builder.AddAttribute(75, "aria-checked", Profiles.Tier == ProfileTier.Youth ? "true" : "false");
                builder.AddAttribute(76, "title", "A young player to grow into the slot");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTierAsync(ProfileTier.Youth)));
                builder.AddContent(78, "Youth");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, "\n                    ");

                // Copy from is offered whenever a slot is chosen. The unsaved note, Revert and the
                // state of Save depend on Profiles.IsDirty(Vm) below.
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "fm-profile-actions");
                builder.OpenComponent<RadzenButton>(82);
                builder.AddComponentParameter(83, "Text", "Copy from");
                builder.AddComponentParameter(84, "Icon", "content_copy");
                // CopyFromAsync is handed to the button as a method group. The factory wraps it,
                // so the page re-renders after the copy finishes.
                builder.AddComponentParameter(85, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CopyFromAsync));
                builder.AddComponentParameter(86, "ButtonStyle", ButtonStyle.Light);
                builder.AddComponentParameter(87, "Size", ButtonSize.Small);
                builder.AddComponentParameter(88, "title", "Copy another profile's filters into this one: now, youth or both. This profile keeps its own effective CA and role fit minimums");
                builder.CloseComponent();
                // IsDirty is asked twice per render: here, and for the Save button's Disabled
                // state. Revert and the unsaved note show only while it returns true.
                if (Profiles.IsDirty(Vm))
                {
                    builder.AddMarkupContent(89, "<span class=\"fm-unsaved\">Changes not saved to the profile</span>\n                            ");
                    builder.OpenComponent<RadzenButton>(90);
                    builder.AddComponentParameter(91, "Text", "Revert");
                    // While this button shows, it runs RevertProfileAsync. The next render drops
                    // the button and the unsaved note as soon as IsDirty returns false.
                    builder.AddComponentParameter(92, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, RevertProfileAsync));
                    builder.AddComponentParameter(93, "ButtonStyle", ButtonStyle.Light);
                    builder.AddComponentParameter(94, "Size", ButtonSize.Small);
                    builder.CloseComponent();
                }
                builder.OpenComponent<RadzenButton>(95);
                builder.AddComponentParameter(96, "Text", "Save to profile");
                builder.AddComponentParameter(97, "Icon", "save");
                // SaveProfileAsync writes the current filters into the chosen slot's profile. The
                // button's Disabled state, set next, keeps it inert while nothing differs.
                builder.AddComponentParameter(98, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfileAsync));
                // Save is active only while the filters differ from the profile.
                builder.AddComponentParameter(99, "Disabled", !Profiles.IsDirty(Vm));
                builder.AddComponentParameter(100, "ButtonStyle", ButtonStyle.Primary);
                builder.AddComponentParameter(101, "Size", ButtonSize.Small);
                builder.AddComponentParameter(102, "title", "Write these filters back into the slot's profile, which the Squad Planner and the hub's alerts use");
                builder.CloseComponent();
                // Closes fm-profile-actions. The segment group was closed just before it, so the
                // segments and the actions sit side by side inside the profile row.
                builder.CloseElement();
            }
            // Closes the profile row. The chips block below is its sibling and still lies inside
            // the standalone branch.
            builder.CloseElement();

            // This sits inside the standalone branch, so a hosted page never shows these chips,
            // even when pinned.
            if (Pinned)
            {
                // Chips are fetched once for this render from the current Vm, and every tier row
                // below picks its own chips out of this one result.
                var chips = Profiles.Chips(Vm);
                // Maps the tab onto the filter tier. Every tab other than Now counts as Youth.
                var tabTier = Profiles.Tier == ProfileTier.Now ? ProfileFilterTier.Now : ProfileFilterTier.Youth;
                // fm-profile-chips holds one fm-ptier row per entry in ProfileTierRows, each with
                // a tag, its chips and either the add button or the empty note.
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "fm-profile-chips");
                // ProfileTierRows yields tier and label pairs, and its order fixes the order of
                // the rows. The rows get no SetKey and are matched by position.
                foreach (var (tier, label) in ProfileTierRows)
                {
                    // A row is "other" when it is neither Shared nor the tier of the open tab, that
                    // is, Youth rows on the Now tab and the reverse. Other rows are dimmed, their
                    // chips' titles say so, and they get no "+ Filter" button. An empty other row
                    // reads "Nothing set", while an empty row for the current tab shows only the
                    // add button.
                    var other = tier != ProfileFilterTier.Shared && tier != tabTier;
                    builder.OpenElement(105, "div");
                    // When the row is not other, the class string ends in a trailing space.
                    // Browsers ignore the space, so the row simply gets fm-ptier.
                    builder.AddAttribute(106, "class", "fm-ptier " + (other ? "fm-ptier--other" : ""));
                    builder.OpenElement(107, "span");
                    // The CSS modifier comes from the enum member's name in lower case: Shared gives
                    // fm-ptier-tag--shared. Renaming a member therefore changes its class.
                    builder.AddAttribute(108, "class", "fm-ptier-tag fm-ptier-tag--" + tier.ToString().ToLowerInvariant());
                    // The label comes from ProfileTierRows, while the tag's CSS modifier comes
                    // from the enum name. The two can differ without affecting each other.
                    builder.AddContent(109, label);
                    builder.CloseElement();
                    builder.AddMarkupContent(110, "\n                            ");
                    builder.OpenElement(111, "div");
                    builder.AddAttribute(112, "class", "fm-ptier-chips");
                    // The chips are filtered once per tier row here and checked again with Any
                    // below, so chips is enumerated several times per render.
                    foreach (var chip in chips.Where(c => c.Tier == tier))
                    {
                        builder.OpenElement(113, "span");
                        builder.AddAttribute(114, "class", "fm-pchip");
                        builder.AddAttribute(115, "title", other ? "Used on the other tab" : "Click to change it in the filters");
                        // Each chip captures its row's other flag. A chip on a dimmed row passes
                        // true, and OnProfileChipClick then does nothing, so only chips of the
                        // Shared row and the open tab's row open the filters.
                        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnProfileChipClick(other)));
                        builder.AddContent(117, chip.Text);
                        builder.CloseElement();
                    }
                    if (!other)
                    {
                        builder.OpenElement(118, "button");
                        builder.AddAttribute(119, "type", "button");
                        builder.AddAttribute(120, "class", "fm-pchip fm-pchip--add");
                        // The add button goes straight to OpenFilters. It is drawn only on rows
                        // that are not other, so a dimmed row cannot gain filters from here.
                        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFilters));
                        builder.AddContent(122, "+ Filter");
                        builder.CloseElement();
                    }
                    else if (!chips.Any(c => c.Tier == tier))
                    {
                        builder.AddMarkupContent(123, "<span class=\"fm-muted\">Nothing set</span>");
                    }
                    // The two closes end fm-ptier-chips and then the fm-ptier row, so each pass of
                    // the loop leaves the builder at the same depth it started.
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes fm-profile-chips. The block is drawn only when pinned, so an unpinned
                // standalone page shows the profile row without chips.
                builder.CloseElement();
            }
        }

        // Position, role and tactic.
        if (Host?.HideScope != true && !Pinned)
        {
            // Host?.HideScope != true treats a null host and a host whose HideScope is false
            // alike: both show the row. Only a host that sets HideScope, or pinning, removes it.
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "fm-apply-row fm-scope-row");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "fm-seg fm-pos-seg");
            builder.AddAttribute(128, "role", "radiogroup");
            builder.AddAttribute(129, "aria-label", "Position");
            // PositionChoices is enumerated here for the main row, and again inside each added
            // row, so it is walked once plus once per added scope each render.
            foreach (var position in Vm.PositionChoices)
            {
                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "type", "button");
                // Both the on class and aria-checked compare against Vm.PositionKey. Exactly one
                // button lights when PositionKey matches a choice, and none does if it matches no
                // choice.
                builder.AddAttribute(132, "class", position.Key == Vm.PositionKey ? "on" : "");
                builder.AddAttribute(133, "role", "radio");
                builder.AddAttribute(134, "aria-checked", position.Key == Vm.PositionKey ? "true" : "false");
                builder.AddAttribute(135, "title", position.DisplayName);
                // foreach gives each pass its own variable, so each button captures its own
                // position.
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPositionChangedAsync(position.Key)));
                // Blazor throws when two keyed siblings share a key, so the keys in
                // PositionChoices must be distinct. The key keeps each button matched to its
                // position when the list changes.
                builder.SetKey(position.Key);
                // The button shows the short key. The full name is its title and is also spelled
                // out in the span that follows the group.
                builder.AddContent(137, position.Key);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n            ");
            builder.OpenElement(139, "span");
            builder.AddAttribute(140, "class", "fm-scope-name");
            // Vm.Position.DisplayName names the current position beside the segments. The role
            // picker below is given the same name through PositionName.
            builder.AddContent(141, Vm.Position.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n\n            ");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "fm-field fm-field--inline");
            // This title repeats the RolePicker's Title below; keep the two in step.
            builder.AddMarkupContent(145, "<span class=\"fm-flabel\" title=\"Optional. Adds one Role fit column, out of 20, and a minimum role fit filter. Nothing else changes with the role.\">Role</span>\n                ");
            // RolePicker gets the role id in through Value and reports changes through
            // ValueChanged. The page does not bind the two together, so OnRoleChangedAsync decides
            // what Vm.RoleId becomes before the next render shows it.
            builder.OpenComponent<RolePicker>(146);
            builder.AddComponentParameter(147, "Choices", Vm.RoleChoices);
            builder.AddComponentParameter(148, "Value", Vm.RoleId);
            // The callback is typed for a string role id. OnRoleChangedAsync is handed over as a
            // method group, and the page re-renders once its task ends.
            builder.AddComponentParameter(149, "ValueChanged", EventCallback.Factory.Create<string>(this, OnRoleChangedAsync));
            builder.AddComponentParameter(150, "PositionName", Vm.Position.DisplayName);
            builder.AddComponentParameter(151, "Title", "Optional. Adds one Role fit column, out of 20, and a minimum role fit filter. Nothing else changes with the role.");
            builder.CloseComponent();
            builder.CloseElement();
            // Offered only while Vm allows another scope.
            if (Vm.CanAddScope)
            {
                builder.OpenComponent<RadzenButton>(152);
                builder.AddComponentParameter(153, "Text", "Add position / role");
                builder.AddComponentParameter(154, "Icon", "add");
                // AddScopeAsync adds a row below. Once Vm.CanAddScope turns false, the next render
                // stops offering the button.
                builder.AddComponentParameter(155, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddScopeAsync));
                builder.AddComponentParameter(156, "ButtonStyle", ButtonStyle.Light);
                builder.AddComponentParameter(157, "Size", ButtonSize.Small);
                builder.AddComponentParameter(158, "title", "Measure the same players in a second role or at a second position - an out-of-possession role beside an in-possession one, say. Adds that role's fit column and, at another position, that position's effective CA and familiarity. Who is listed is still decided by the position above.");
                builder.CloseComponent();
            }
            // Drawn only when Vm has a TacticalFit.
            if (Vm.TacticalFit != null)
            {
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "fm-field fm-field--inline");
                builder.AddMarkupContent(161, "<span class=\"fm-flabel\" title=\"The tactic the Tactical Fit (TF) column is scored against: its style settings and team instructions. Your saved FM27 tactics are read from the save; Neutral sets every style setting to the middle.\">Tactic</span>\n                    ");
                builder.OpenComponent<RadzenDropDown<int>>(162);
                // The dropdown cannot write TacticChoice itself. It shows the option whose Index
                // equals TacticChoice, and a pick reaches Vm only through OnTacticChangedAsync.
                builder.AddComponentParameter(163, "Value", Vm.TacticChoice);
                builder.AddComponentParameter(164, "ValueChanged", EventCallback.Factory.Create<int>(this, OnTacticChangedAsync));
                // RadzenDropDown reads Name and Index from each option by property name.
                // TacticOptions items must expose both, and Index must be an int to match the
                // dropdown's value type.
                builder.AddComponentParameter(165, "Data", Vm.TacticOptions);
                builder.AddComponentParameter(166, "TextProperty", "Name");
                builder.AddComponentParameter(167, "ValueProperty", "Index");
                builder.AddComponentParameter(168, "Style", "width: 240px");
                builder.CloseComponent();
                builder.CloseElement();
            }
            // Closes the main scope row. Added scope rows follow as separate siblings, each with
            // its own class modifier.
            builder.CloseElement();
        }

        // Positions and roles added beside the main one.
        IEnumerable<SearchScope> addedScopes = Pinned ? Array.Empty<SearchScope>() : Vm.AddedScopes;
        // A pinned page enumerates an empty array, so its added scopes stay in Vm.AddedScopes
        // untouched and are drawn again on the first render after unpinning.
        foreach (var scope in addedScopes)
        {
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "fm-apply-row fm-scope-row fm-scope-row--added");
            // Keys the row by slot, so an added scope keeps its pickers' component state when a
            // row above it is removed. Slots must be distinct across AddedScopes.
            builder.SetKey(scope.Slot);
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "fm-seg fm-pos-seg");
            builder.AddAttribute(173, "role", "radiogroup");
            // The label counts from the slot number minus one: slot 2 reads "Added position 1".
            builder.AddAttribute(174, "aria-label", $"Added position {scope.Slot - 1}");
            foreach (var position in Vm.PositionChoices)
            {
                builder.OpenElement(175, "button");
                builder.AddAttribute(176, "type", "button");
                // Each added row marks its own scope.PositionKey, independently of the main row's
                // PositionKey, so the same key can be on in several rows at once.
                builder.AddAttribute(177, "class", position.Key == scope.PositionKey ? "on" : "");
                builder.AddAttribute(178, "role", "radio");
                builder.AddAttribute(179, "aria-checked", position.Key == scope.PositionKey ? "true" : "false");
                builder.AddAttribute(180, "title", position.DisplayName);
                // The lambda captures both this row's scope and this button's position, so the
                // handler learns which added scope to change and to which position key.
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnScopePositionChangedAsync(scope, position.Key)));
                // Keys only need to be unique within one row, so every added row repeats the same
                // position keys.
                builder.SetKey(position.Key);
                builder.AddContent(182, position.Key);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n                ");
            builder.OpenElement(184, "span");
            builder.AddAttribute(185, "class", "fm-scope-name");
            // The added row names its own scope's position, which can differ from the page's
            // position shown in the main row.
            builder.AddContent(186, scope.Position.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(187, "\n\n                ");
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "fm-field fm-field--inline");
            // This title repeats the RolePicker's Title below; keep the two in step.
            builder.AddMarkupContent(190, "<span class=\"fm-flabel\" title=\"Adds this role's fit column, out of 20, and a minimum role fit filter for it.\">Role</span>\n                    ");
            builder.OpenComponent<RolePicker>(191);
            builder.AddComponentParameter(192, "Choices", scope.RoleChoices);
            builder.AddComponentParameter(193, "Value", scope.RoleId);
            // Captures this row's scope, so the role change goes to the right added scope.
            builder.AddComponentParameter(194, "ValueChanged", EventCallback.Factory.Create<string>(this, roleId => OnScopeRoleChangedAsync(scope, roleId)));
            builder.AddComponentParameter(195, "PositionName", scope.Position.DisplayName);
            builder.AddComponentParameter(196, "Title", "Adds this role's fit column, out of 20, and a minimum role fit filter for it.");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n\n                ");
            builder.OpenElement(198, "button");
            builder.AddAttribute(199, "type", "button");
            builder.AddAttribute(200, "class", "fm-scope-remove");
            builder.AddAttribute(201, "aria-label", "Remove this position and role");
            builder.AddAttribute(202, "title", "Remove this position and role, with its columns.");
            // RemoveScopeAsync receives the scope object captured for this row. Because rows are
            // keyed by slot, the rows after it keep their pickers' state when it goes.
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveScopeAsync(scope)));
            // The visible × is only a glyph. The aria-label above gives assistive technology the
            // button's action, and the title gives sighted users the same on hover.
            builder.AddContent(204, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Filters, columns, chart, shortlists and apply.
        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "fm-apply-row");
        // A host may hide the filter toggle, while the Columns button that follows is drawn in
        // every layout.
        if (Host?.HideFilterButtons != true)
        {
            builder.OpenComponent<RadzenButton>(207);
            // FilterButtonText is read at render time, so the button's text follows the filter
            // state on each render.
            builder.AddComponentParameter(208, "Text", FilterButtonText);
            builder.AddComponentParameter(209, "Icon", "filter_list");
            // ToggleFilters shuts the filters through CloseFilters when they are open and only
            // sets _showFilters when they are shut, so closing can do more work than opening.
            builder.AddComponentParameter(210, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFilters));
            builder.AddComponentParameter(211, "title", "Search filters");
            // The Secondary style signals that at least one filter is active.
            builder.AddComponentParameter(212, "ButtonStyle", Vm.ActiveFilterCount > 0 ? ButtonStyle.Secondary : ButtonStyle.Light);
            builder.CloseComponent();
        }
        builder.OpenComponent<RadzenButton>(213);
        builder.AddComponentParameter(214, "Text", "Columns");
        builder.AddComponentParameter(215, "Icon", "view_column");
        builder.AddComponentParameter(216, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumns));
        builder.AddComponentParameter(217, "title", "Show / hide columns");
        builder.AddComponentParameter(218, "ButtonStyle", ButtonStyle.Light);
        builder.CloseComponent();
        // HideChart removes only the button. The chart dialog further down still depends on
        // _showChart alone.
        if (Host?.HideChart != true)
        {
            builder.OpenComponent<RadzenButton>(219);
            builder.AddComponentParameter(220, "Text", "Chart");
            builder.AddComponentParameter(221, "Icon", "bubble_chart");
            builder.AddComponentParameter(222, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenChart));
            // The chart needs the database, so it is disabled without one.
            builder.AddComponentParameter(223, "Disabled", !Vm.IsDatabaseAvailable);
            builder.AddComponentParameter(224, "title", "Plot the players the grid lists: two figures against each other, and optionally a third as each bubble's size.");
            builder.AddComponentParameter(225, "ButtonStyle", ButtonStyle.Light);
            builder.CloseComponent();
        }
        // Read once, so the check and the count below use the same selection.
        var chartSelection = Vm.ChartSelection;
        if (chartSelection != null)
        {
            // The chip carries the on class while a chart selection limits the grid. Its clear
            // button below is the only control here that removes that limit.
            builder.OpenElement(226, "span");
            builder.AddAttribute(227, "class", "fm-chip on");
            builder.AddAttribute(228, "title", "The grid shows only the players a box on the chart took in.");
            builder.AddMarkupContent(229, "\n                    Chart selection: ");
            // N0 formats with the current culture's group separator and no decimals: 1234 shows as
            // "1,234" under an English culture.
            builder.AddContent(230, chartSelection.Count.ToString("N0"));
            builder.AddContent(231, " player");
            // Only a count of exactly one is singular; zero reads "0 players".
            builder.AddContent(232, chartSelection.Count == 1 ? "" : "s");
            builder.AddMarkupContent(233, "\n                    ");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "type", "button");
            builder.AddAttribute(236, "class", "fm-chip-clear");
            builder.AddAttribute(237, "aria-label", "Clear the chart selection");
            // ClearChartSelectionAsync runs from the chip's ×. Once Vm.ChartSelection is null
            // again, the next render drops the chip.
            builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearChartSelectionAsync));
            builder.AddContent(239, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Only a hosted page offers this button. The ShortlistManager further down is rendered
        // either way.
        if (Host != null)
        {
            builder.OpenComponent<RadzenButton>(240);
            builder.AddComponentParameter(241, "Text", "Shortlists");
            builder.AddComponentParameter(242, "Icon", "playlist_add_check");
            builder.AddComponentParameter(243, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenShortlists));
            // The current shortlist's label is read at render time, so the title follows a change
            // of list on the next render.
            builder.AddComponentParameter(244, "title", "The shortlists inside the loaded save and in FM's own folder. Current: " + Shortlist.CurrentLabel + " - the list the grid's + buttons add to.");
            builder.AddComponentParameter(245, "ButtonStyle", ButtonStyle.Light);
            builder.CloseComponent();
        }
        // The checkbox appears when projected data exists, or when projection cannot be used at
        // all; the second title covers that case. When projection can be used but there is no
        // projected data, the checkbox is left out.
        if (Vm.HasProjection || !CanUseProjection)
        {
            builder.OpenElement(246, "label");
            builder.AddAttribute(247, "class", "fm-check");
            builder.AddAttribute(248, "title", CanUseProjection
                ? "Show every attribute, and everything computed from one, as projected at the ability each player's development lets him reach: effective CA, vs CA, the skill bands and the role fit, ranked against today's players. Value rank becomes his impact at that peak against today's price: who to buy before the rise. The development score is unaffected - it is scored from personality, which does not develop. It is an expected outcome, not a promise. On a test career it never saw, 87 % of players 21 and under who went on to play regularly finished within 10 of their projected ability, and about four in five of everyone that age. Young players who got their football finished a point or two above it on average; those who rarely played, level with it or a little below."
                : "Attribute projection is part of the Backroom pass. Tick to see what it brings.");
            builder.OpenComponent<RadzenCheckBox<bool>>(249);
            builder.AddComponentParameter(250, "Value", Vm.UseProjectedAttributes);
            builder.AddComponentParameter(251, "Name", "projected");
            // The box is one-way: it shows Vm.UseProjectedAttributes on each render, and a tick
            // only reaches Vm through OnUseProjectedAttributesChanged. If Vm does not change, the
            // next render draws the box as it was.
            builder.AddComponentParameter(252, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnUseProjectedAttributesChanged));
            // Ties the checkbox's identity to _projectedKey. Giving that field a new value makes
            // Blazor dispose this checkbox and build a fresh one instead of updating it, which
            // drops any state the component held.
            builder.SetKey(_projectedKey);
            builder.CloseComponent();
            builder.AddMarkupContent(253, "\n                    ");
            builder.AddMarkupContent(254, "<span>Use projected attributes and scores</span>");
            builder.CloseElement();
        }
        // fm-apply-actions groups the busy spinner and the split button, so the spinner sits
        // beside Apply while a search runs.
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "fm-apply-actions");
        // The same IsBusy flag draws this spinner and disables the split button, the filters'
        // Reset and the foot's Apply, so no second apply or reset can start from these controls
        // mid-search.
        if (Vm.IsBusy)
        {
            builder.OpenComponent<RadzenProgressBarCircular>(257);
            builder.AddComponentParameter(258, "ShowValue", false);
            builder.AddComponentParameter(259, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(260, "Size", ProgressBarCircularSize.ExtraSmall);
            builder.CloseComponent();
        }
        // Hidden when pinned. The Apply button in the filter panel's foot is hidden then too, so a
        // pinned page draws neither.
        if (Host?.HideFilterButtons != true && !Pinned)
        {
            builder.OpenComponent<RadzenSplitButton>(261);
            builder.AddComponentParameter(262, "Text", "Apply filters");
            builder.AddComponentParameter(263, "Icon", "check");
            // OnApplySplitClick receives the RadzenSplitButtonItem that was clicked. The Reset
            // item is told apart by the Value it carries.
            builder.AddComponentParameter(264, "Click", EventCallback.Factory.Create<RadzenSplitButtonItem>(this, OnApplySplitClick));
            builder.AddComponentParameter(265, "Disabled", Vm.IsBusy);
            builder.AddComponentParameter(266, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(267, "title", "Filter changes take effect on Apply, not as you type.");
            // The split button's items are a child fragment written through their own builder.
            // OnApplySplitClick receives the clicked item, and Reset carries ResetItem as its
            // Value.
            builder.AddAttribute(268, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<RadzenSplitButtonItem>(269);
                items.AddComponentParameter(270, "Text", "Reset");
                items.AddComponentParameter(271, "Icon", "restart_alt");
                items.AddComponentParameter(272, "Value", ResetItem);
                items.CloseComponent();
            }));
            builder.CloseComponent();
        }
        // The two closes end fm-apply-actions and then the apply row that holds all the buttons
        // above.
        builder.CloseElement();
        builder.CloseElement();
        // Closes the filter panel. The grid and the status bar follow, inside fm-app.
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n\n    ");

        // The grid.
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "fm-grid");
        // The grid loads on demand. It calls OnLoadDataAsync as it scrolls and sorts, shows _rows,
        // and sizes its scroll range from _count. So _count must hold the full match count, not
        // the number of rows loaded.
        builder.OpenComponent<RadzenDataGrid<PlayerRow>>(276);
        // _rows holds only the rows most recently loaded. The grid reads them together with _count
        // and asks for more through LoadData as the user scrolls.
        builder.AddComponentParameter(277, "Data", _rows);
        builder.AddComponentParameter(278, "Count", _count);
        builder.AddComponentParameter(279, "LoadData", EventCallback.Factory.Create<LoadDataArgs>(this, OnLoadDataAsync));
        // Compact density and a page size of 100 apply to this virtualized grid. The rows
        // themselves still arrive only through OnLoadDataAsync.
        builder.AddComponentParameter(280, "PageSize", 100);
        builder.AddComponentParameter(281, "Density", Density.Compact);
        builder.AddComponentParameter(282, "AllowVirtualization", true);
        builder.AddComponentParameter(283, "AllowSorting", true);
        // Multi-column sorting is off, so each load carries at most one sorted column, which
        // matches the single property and order that _primedSort holds.
        builder.AddComponentParameter(284, "AllowMultiColumnSorting", false);
        // Column filters stay off; the filter panel on this page sets the filters.
        builder.AddComponentParameter(285, "AllowFiltering", false);
        builder.AddComponentParameter(286, "AllowColumnResize", true);
        // Columns can be reordered only when not pinned. OnColumnReordered hears of each move.
        builder.AddComponentParameter(287, "AllowColumnReorder", !Pinned);
        // ColumnReordered still has a handler while pinned, but with AllowColumnReorder false the
        // grid offers no drag to raise it.
        builder.AddComponentParameter(288, "ColumnReordered", EventCallback.Factory.Create<DataGridColumnReorderedEventArgs<PlayerRow>>(this, OnColumnReordered));
        builder.AddComponentParameter(289, "SelectionMode", DataGridSelectionMode.Single);
        // Single selection means a click selects one row at a time, and OnRowSelect receives that
        // row.
        builder.AddComponentParameter(290, "RowSelect", EventCallback.Factory.Create<PlayerRow>(this, OnRowSelect));
        builder.AddComponentParameter(291, "GridLines", DataGridGridLines.Both);
        // Virtualization needs a bounded height. The grid fills fm-grid, so that container must
        // have one.
        builder.AddComponentParameter(292, "Style", "height: 100%");
        // Columns is given the GridColumns method as a fragment. The grid runs it with its own
        // builder, so the sequence numbers inside GridColumns are counted apart from this
        // method's.
        builder.AddAttribute(293, "Columns", (RenderFragment)GridColumns);
        // _grid is null until the grid's first render has finished, so anything that runs before
        // then must allow for that.
        builder.AddComponentReferenceCapture(334, grid => _grid = (RadzenDataGrid<PlayerRow>)grid);
        // Closes the grid component. Its reference capture was the last frame added to it, after
        // all of its parameters and the Columns fragment.
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(335, "\n\n    ");

        // The status bar sits under the grid inside fm-app, with the result summary on the left
        // and the status line in the fm-right span.
        builder.OpenElement(336, "div");
        builder.AddAttribute(337, "class", "fm-statusbar");
        builder.OpenElement(338, "span");
        // ResultDetail is the hover text over the summary, so the longer account of the results
        // shows only on hover.
        builder.AddAttribute(339, "title", Vm.ResultDetail);
        builder.AddContent(340, Vm.ResultSummary);
        builder.CloseElement();
        builder.AddMarkupContent(341, "\n        ");
        builder.OpenElement(342, "span");
        builder.AddAttribute(343, "class", "fm-right");
        // Vm.StatusLine is read on every render, so it updates whenever some other handler's
        // change triggers a render.
        builder.AddContent(344, Vm.StatusLine);
        builder.CloseElement();
        builder.CloseElement();
        // Closes fm-app. The dialogs below sit outside it.
        builder.CloseElement();

        // Search filters: a modal, or a drawer beside the grid when pinned.
        if (_showFilters)
        {
            // The filters dialog comes after fm-app in the document. While it is open, the grid
            // and panel stay in the tree underneath it.
            builder.OpenElement(345, "div");
            // When pinned, the same panel becomes a drawer beside the grid instead of a modal over
            // the page. Outside clicks go to OnFilterBackdropClick rather than straight to
            // CloseFilters.
            builder.AddAttribute(346, "class", Pinned ? "fm-filter-drawer" : "fm-modal-backdrop");
            builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFilterBackdropClick));
            builder.OpenElement(348, "div");
            // Pinned adds fm-modal-docked. Unpinned, the class string ends in a trailing space,
            // which browsers ignore.
            builder.AddAttribute(349, "class", "fm-modal fm-modal-filters " + (Pinned ? "fm-modal-docked" : ""));
            // Stops clicks inside the panel from bubbling up to the backdrop. Without it, every
            // click in the filters would also run OnFilterBackdropClick.
            builder.AddEventStopPropagationAttribute(350, "onclick", true);
            builder.OpenElement(351, "div");
            builder.AddAttribute(352, "class", "fm-modal-head");
            builder.OpenElement(353, "div");
            builder.AddMarkupContent(354, "<h2 class=\"fm-modal-title\">Search filters</h2>\n                        ");
            builder.OpenElement(355, "span");
            builder.AddAttribute(356, "class", "fm-filter-note");
            // FilterCountLine is read on each render, so the note follows cards being added or
            // removed while the dialog is open.
            builder.AddContent(357, FilterCountLine);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(358, "\n                    ");
            builder.OpenElement(359, "div");
            builder.AddAttribute(360, "class", "fm-modal-head-actions");
            builder.OpenComponent<RadzenButton>(361);
            builder.AddComponentParameter(362, "Text", "Add filters");
            builder.AddComponentParameter(363, "Icon", "add");
            builder.AddComponentParameter(364, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddFilters));
            builder.AddComponentParameter(365, "ButtonStyle", ButtonStyle.Secondary);
            builder.AddComponentParameter(366, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(367, "\n                        ");
            builder.OpenComponent<RadzenButton>(368);
            builder.AddComponentParameter(369, "Text", "Reset");
            // ResetAsync is disabled while Vm.IsBusy, the same rule as the split button's Reset
            // item in the apply row.
            builder.AddComponentParameter(370, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
            builder.AddComponentParameter(371, "Disabled", Vm.IsBusy);
            builder.AddComponentParameter(372, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(373, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(374, "\n                        ");
            builder.OpenElement(375, "button");
            builder.AddAttribute(376, "type", "button");
            builder.AddAttribute(377, "class", "fm-modal-close");
            builder.AddAttribute(378, "aria-label", "Close");
            // The × in the head and the Close button in the foot both run CloseFilters, as does a
            // backdrop click when not pinned.
            builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFilters));
            builder.AddContent(380, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(381, "\n\n                ");

            // The body shows either the empty state or the card list, never both, depending on
            // Vm.ShownFilterCount.
            builder.OpenElement(382, "div");
            builder.AddAttribute(383, "class", "fm-modal-body");
            // With no filters shown, the body offers only the add button.
            if (Vm.ShownFilterCount == 0)
            {
                // The empty state appears when ShownFilterCount is 0. Vm can still hold filter
                // values, since only the shown cards are counted here.
                builder.OpenElement(384, "div");
                builder.AddAttribute(385, "class", "fm-filters-empty");
                builder.OpenElement(386, "p");
                builder.AddAttribute(387, "class", "fm-filter-note");
                builder.AddContent(388, "No filters in use. Add the ones you want - effective CA or a skill band at ");
                builder.AddContent(389, Vm.Position.DisplayName);
                builder.AddContent(390, ", who he is, any attribute, any other figure - and set them here.");
                builder.CloseElement();
                builder.AddMarkupContent(391, "\n                            ");
                builder.OpenComponent<RadzenButton>(392);
                builder.AddComponentParameter(393, "Text", "Add filters");
                builder.AddComponentParameter(394, "Icon", "add");
                // The Add filters button here and the one in the head both run OpenAddFilters, so
                // either one opens the same FilterAddDialog.
                builder.AddComponentParameter(395, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddFilters));
                builder.AddComponentParameter(396, "ButtonStyle", ButtonStyle.Secondary);
                builder.AddComponentParameter(397, "Size", ButtonSize.Small);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(398, "div");
                builder.AddAttribute(399, "class", "fm-fcards");
                // The cards render in this fixed order, whatever order the filters were added in.
                if (Vm.IsDedicatedFilterShown("effectiveCa"))
                {
                    builder.OpenComponent<SearchFilterCard>(400);
                    builder.AddComponentParameter(401, "Label", "Min effective CA");
                    // A callback made through EventCallback.Factory re-renders this component once
                    // it finishes, so removing a card needs no extra StateHasChanged.
                    builder.AddComponentParameter(402, "OnRemove", EventCallback.Factory.Create(this, () => RemoveDedicatedFilter("effectiveCa")));
                    builder.AddComponentParameter(403, "Title", "The lowest effective CA at " + Vm.Position.DisplayName + " to show. Effective CA is what he is worth here in CA units - see the column's note.");
                    // EffectiveCaFilterContent is passed as a method group cast to RenderFragment.
                    // The card calls it with its own builder, so its sequence numbers do not clash
                    // with this method's.
                    builder.AddAttribute(404, "ChildContent", (RenderFragment)EffectiveCaFilterContent);
                    builder.CloseComponent();
                }
                // Each scope goes through IsRoleFitFilterShown, so only scopes whose role fit key
                // is shown get a card, in Vm.Scopes order.
                foreach (var scope in Vm.Scopes.Where(IsRoleFitFilterShown))
                {
                    // The role is read once and used in the title, while the label comes from
                    // Vm.RoleFitFilterLabel for the same scope.
                    var role = scope.Role;
                    builder.OpenComponent<SearchFilterCard>(425);
                    builder.AddComponentParameter(426, "Label", Vm.RoleFitFilterLabel(scope));
                    builder.AddComponentParameter(427, "OnRemove", EventCallback.Factory.Create(this, () => RemoveRoleFitFilter(scope)));
                    builder.AddComponentParameter(428, "Title", "The lowest role fit, out of 20, for " + role.DisplayName + ".");
                    // Role fit, skill, attribute and score cards get content built per item by a
                    // method call, since each needs its own scope, skill or row. The fixed cards
                    // pass prebuilt method groups instead.
                    builder.AddAttribute(429, "ChildContent", RoleFitFilterContent(scope));
                    // RoleFitFilterKey must be unique among the scopes whose card is shown.
                    builder.SetKey(scope.RoleFitFilterKey);
                    builder.CloseComponent();
                }
                // Skill cards appear for each skill in Vm.Skills whose prefixed key is shown, in
                // Vm.Skills order. Removing one toggles that same prefixed key.
                foreach (var skill in Vm.Skills.Where(IsSkillFilterShown))
                {
                    // Computed once and used for both the label and the title.
                    var skillName = SkillName(skill);
                    builder.OpenComponent<SearchFilterCard>(439);
                    builder.AddComponentParameter(440, "Label", skillName);
                    builder.AddComponentParameter(441, "OnRemove", EventCallback.Factory.Create(this, () => RemoveSkillFilter(skill)));
                    builder.AddComponentParameter(442, "Title", $"The lowest {skillName} band for his level at {Vm.Position.DisplayName}. Elite is the top 5% of players who play here, Strong the top 20%, Average the middle, Below the bottom 20%.");
                    builder.AddAttribute(443, "ChildContent", SkillFilterContent(skill));
                    // Skill keys must be unique among the shown skill cards.
                    builder.SetKey(skill.Key);
                    builder.CloseComponent();
                }
                // Each identity card is gated by IsIdentityFilterShown with one property string
                // and removed through RemoveIdentityFilter with the same string. The two strings
                // must match, or a removed card would stay drawn.
                if (Vm.IsIdentityFilterShown("Name"))
                {
                    builder.OpenComponent<SearchFilterCard>(453);
                    builder.AddComponentParameter(454, "Label", "Name");
                    builder.AddComponentParameter(455, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("Name")));
                    // The Name card's content is a method on this class. Its text box writes
                    // Vm.Search on each input, and the search runs on Apply or on Enter.
                    builder.AddAttribute(456, "ChildContent", (RenderFragment)NameFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("Club"))
                {
                    builder.OpenComponent<SearchFilterCard>(464);
                    builder.AddComponentParameter(465, "Label", "Club");
                    builder.AddComponentParameter(466, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("Club")));
                    builder.AddComponentParameter(467, "Title", "Matches the short club name as a prefix and the full name anywhere. Has no club lists free agents and the unattached, and greys the box while ticked.");
                    // The content properties hand back render methods without running them.
                    // Nothing in a card is drawn until SearchFilterCard renders its ChildContent.
                    builder.AddAttribute(468, "ChildContent", ClubFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("PositionSummary"))
                {
                    builder.OpenComponent<SearchFilterCard>(487);
                    builder.AddComponentParameter(488, "Label", "Listed at");
                    builder.AddComponentParameter(489, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("PositionSummary")));
                    builder.AddComponentParameter(490, "Title", "Listed positions in FM's own terms, OR-ed. Independent of the page's position, which only decides what is measured.");
                    builder.AddAttribute(491, "ChildContent", ListedAtFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("Nation"))
                {
                    builder.OpenComponent<SearchFilterCard>(503);
                    builder.AddComponentParameter(504, "Label", "Nation");
                    builder.AddComponentParameter(505, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("Nation")));
                    builder.AddAttribute(506, "ChildContent", NationFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("Gender"))
                {
                    builder.OpenComponent<SearchFilterCard>(514);
                    builder.AddComponentParameter(515, "Label", "Gender");
                    builder.AddComponentParameter(516, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("Gender")));
                    builder.AddAttribute(517, "ChildContent", GenderFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("IsNewgen"))
                {
                    builder.OpenComponent<SearchFilterCard>(524);
                    builder.AddComponentParameter(525, "Label", "Newgen");
                    builder.AddComponentParameter(526, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("IsNewgen")));
                    builder.AddComponentParameter(527, "Title", "Newgens are the players the game created during the career, youth intakes included. The rest are the shipped database's real players.");
                    builder.AddAttribute(528, "ChildContent", NewgenFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("Traits"))
                {
                    builder.OpenComponent<SearchFilterCard>(535);
                    builder.AddComponentParameter(536, "Label", "Traits");
                    builder.AddComponentParameter(537, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("Traits")));
                    builder.AddComponentParameter(538, "Title", "Player traits, AND-ed: only players with every ticked trait are listed.");
                    builder.AddAttribute(539, "ChildContent", TraitsFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("Age"))
                {
                    builder.OpenComponent<SearchFilterCard>(553);
                    builder.AddComponentParameter(554, "Label", "Age");
                    builder.AddComponentParameter(555, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("Age")));
                    // AgeCeiling is read from Vm when the title is built, so the stated no-maximum
                    // bound matches whatever ceiling Vm reports.
                    builder.AddComponentParameter(556, "Title", $"Age in the save. Leave the upper bound at {Vm.AgeCeiling} for no maximum.");
                    builder.AddAttribute(557, "ChildContent", AgeFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("HeightCm"))
                {
                    builder.OpenComponent<SearchFilterCard>(575);
                    builder.AddComponentParameter(576, "Label", "Height (cm)");
                    builder.AddComponentParameter(577, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("HeightCm")));
                    // The height card's title explains 0 as no bound. The numbers themselves are
                    // handled inside HeightFilterContent and Vm.
                    builder.AddComponentParameter(578, "Title", "Height in cm. 0 means no bound. With projected attributes on, a newgen under 20 is matched on his expected adult height.");
                    builder.AddAttribute(579, "ChildContent", HeightFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("CurrentAbility"))
                {
                    builder.OpenComponent<SearchFilterCard>(597);
                    builder.AddComponentParameter(598, "Label", "Current ability");
                    builder.AddComponentParameter(599, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("CurrentAbility")));
                    builder.AddAttribute(600, "ChildContent", CurrentAbilityFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("PotentialAbility"))
                {
                    // From potential ability through current reputation, the card contents come
                    // from FilterCards. That helper is made on the first read of FilterFragments
                    // and then reused on every later render.
                    builder.OpenComponent<SearchFilterCard>(618);
                    builder.AddComponentParameter(619, "Label", "Potential ability");
                    builder.AddComponentParameter(620, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("PotentialAbility")));
                    builder.AddAttribute(621, "ChildContent", PotentialAbilityFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("WageGbpPerWeek"))
                {
                    builder.OpenComponent<SearchFilterCard>(639);
                    // The wage card has no title. SearchFilterCard then gets no Title parameter at
                    // all, rather than an empty one.
                    builder.AddComponentParameter(640, "Label", "Wage £/wk");
                    builder.AddComponentParameter(641, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("WageGbpPerWeek")));
                    builder.AddAttribute(642, "ChildContent", WageFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("AskingPriceGbp"))
                {
                    builder.OpenComponent<SearchFilterCard>(658);
                    builder.AddComponentParameter(659, "Label", "Asking price £");
                    builder.AddComponentParameter(660, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("AskingPriceGbp")));
                    builder.AddComponentParameter(661, "Title", "FM's own asking price, read from the save; the estimate for the few it holds none for.");
                    builder.AddAttribute(662, "ChildContent", AskingPriceFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("JoinLikelihoodBand"))
                {
                    builder.OpenComponent<SearchFilterCard>(678);
                    builder.AddComponentParameter(679, "Label", "Interest");
                    builder.AddComponentParameter(680, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("JoinLikelihoodBand")));
                    // Interest is OR-ed, as the title says, unlike Traits above, which is AND-ed.
                    builder.AddComponentParameter(681, "Title", "Interest in joining us, OR-ed: any ticked verdict qualifies. Transfer only, Loan only or Transfer or loan, as FM's own dialog asks it; the Interest column follows the choice. FM's own words for the transfer verdicts your club has evaluated, our flags for the rest. Needs a save with a managed club.");
                    builder.AddAttribute(682, "ChildContent", InterestFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("WorkPermitStatus"))
                {
                    builder.OpenComponent<SearchFilterCard>(703);
                    builder.AddComponentParameter(704, "Label", "Permit (est.)");
                    builder.AddComponentParameter(705, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("WorkPermitStatus")));
                    builder.AddComponentParameter(706, "Title", "Work permit for your club's nation, OR-ed: any ticked verdict qualifies. Needs a save with a managed club. Our estimate, not FM's own verdict. It follows FM's points system over FM's own record of his matches, his club's results and his internationals. FM's answer has no middle: \"Will get a permit\" and \"Won't get a permit\" are the ones we are sure of, \"Likely\" passes him narrowly and \"Long shot\" fails him on what we can see. Against FM's Work Permit Chance filter it agreed on about 24 players in 25 (96 %): least reliable for players aged 18 to 20. \"Not needed\" and \"No permit system\" come straight from FM's rule files. Check FM's own screen before you bid.");
                    builder.AddAttribute(707, "ChildContent", WorkPermitFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("SquadFitRank"))
                {
                    builder.OpenComponent<SearchFilterCard>(719);
                    builder.AddComponentParameter(720, "Label", "Squad fit");
                    builder.AddComponentParameter(721, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("SquadFitRank")));
                    builder.AddComponentParameter(722, "Title", "The worst Squad Fit to list: how easily he would fit into your club's social groups, in FM's words. Needs a save with a managed club.");
                    builder.AddAttribute(723, "ChildContent", SquadFitFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("CurrentReputation"))
                {
                    builder.OpenComponent<SearchFilterCard>(734);
                    builder.AddComponentParameter(735, "Label", "Current rep");
                    builder.AddComponentParameter(736, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("CurrentReputation")));
                    builder.AddComponentParameter(737, "Title", "Reputation where he plays now, 0-10,000. Leave the upper bound at 10000 for no maximum.");
                    builder.AddAttribute(738, "ChildContent", CurrentReputationFilterContent);
                    builder.CloseComponent();
                }
                if (Vm.IsIdentityFilterShown("WorldReputation"))
                {
                    builder.OpenComponent<SearchFilterCard>(756);
                    builder.AddComponentParameter(757, "Label", "World rep");
                    builder.AddComponentParameter(758, "OnRemove", EventCallback.Factory.Create(this, () => RemoveIdentityFilter("WorldReputation")));
                    builder.AddComponentParameter(759, "Title", "Reputation worldwide, 0-10,000. Leave the upper bound at 10000 for no maximum.");
                    builder.AddAttribute(760, "ChildContent", WorldReputationFilterContent);
                    builder.CloseComponent();
                }
                // The shortlist filter is dedicated, not an identity filter, so it is checked and
                // removed through the dedicated key "inShortlist".
                if (Vm.IsDedicatedFilterShown("inShortlist"))
                {
                    builder.OpenComponent<SearchFilterCard>(778);
                    builder.AddComponentParameter(779, "Label", "Only");
                    builder.AddComponentParameter(780, "OnRemove", EventCallback.Factory.Create(this, () => RemoveDedicatedFilter("inShortlist")));
                    // Shortlist.CurrentName is read at render time, so the title names whichever
                    // list is current when the dialog is drawn.
                    builder.AddComponentParameter(781, "Title", "Only players on the current shortlist (" + Shortlist.CurrentName + ") - the list the grid's + buttons add to, chosen in Manage shortlists. Read when the search runs.");
                    builder.AddAttribute(782, "ChildContent", ShortlistFilterContent);
                    builder.CloseComponent();
                }
                // ToList enumerates a copy, so a change to the list cannot break this loop. The
                // remove callback runs after the render, against the live list.
                foreach (var row in Vm.AttributeFilters.ToList())
                {
                    builder.OpenComponent<SearchFilterCard>(788);
                    builder.AddComponentParameter(789, "Label", row.Column.Name);
                    builder.AddComponentParameter(790, "Title", row.Column.Tooltip);
                    // The remove callback captures the row object from the copied list, so
                    // RemoveAttributeFilter is handed the same instance the card was keyed by.
                    builder.AddComponentParameter(791, "OnRemove", EventCallback.Factory.Create(this, () => RemoveAttributeFilter(row)));
                    builder.AddAttribute(792, "ChildContent", AttributeFilterContent(row));
                    // Keyed by the row object itself, so a card follows its filter by reference. A
                    // new row object for the same column gets a new card.
                    builder.SetKey(row);
                    builder.CloseComponent();
                }
                foreach (var row in Vm.ScoreFilters.ToList())
                {
                    // The bounds are worked out per row and passed into the card's content.
                    var bounds = PlayerColumns.FilterBounds(row.Column);
                    builder.OpenComponent<SearchFilterCard>(810);
                    // Score cards are labelled by FilterName, while attribute cards use the
                    // column's Name.
                    builder.AddComponentParameter(811, "Label", row.Column.FilterName);
                    builder.AddComponentParameter(812, "Title", row.Column.Tooltip);
                    builder.AddComponentParameter(813, "OnRemove", EventCallback.Factory.Create(this, () => RemoveScoreFilter(row)));
                    builder.AddAttribute(814, "ChildContent", ScoreFilterContent(row, bounds));
                    // Keyed by VisibilityKey, which must therefore be unique across ScoreFilters.
                    builder.SetKey(row.Column.VisibilityKey);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            // Closes the modal body, whichever branch drew it. The host's footer, if any, comes
            // next, between the body and the foot.
            builder.CloseElement();
            builder.AddMarkupContent(832, "\n\n                ");
            // A null FilterPopupFooter adds nothing. A standalone page therefore goes straight
            // from the body to the foot.
            builder.AddContent(833, Host?.FilterPopupFooter);
            builder.AddMarkupContent(834, "\n\n                ");
            builder.OpenElement(835, "div");
            builder.AddAttribute(836, "class", "fm-modal-foot");
            builder.OpenComponent<RadzenButton>(837);
            builder.AddComponentParameter(838, "Text", "Close");
            builder.AddComponentParameter(839, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFilters));
            builder.AddComponentParameter(840, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(841, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(842, "\n                    ");
            // Host actions sit between Close and Apply, so a host's buttons appear ahead of the
            // Apply button when it is drawn.
            builder.AddContent(843, Host?.FilterPopupActions);
            // Not drawn when pinned, just like the split button in the head.
            if (!Pinned)
            {
                builder.OpenComponent<RadzenButton>(844);
                builder.AddComponentParameter(845, "Text", "Apply filters");
                // ApplyFiltersAsync is disabled while Vm.IsBusy, as is the split button in the
                // apply row.
                builder.AddComponentParameter(846, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFiltersAsync));
                builder.AddComponentParameter(847, "Disabled", Vm.IsBusy);
                builder.AddComponentParameter(848, "ButtonStyle", ButtonStyle.Primary);
                builder.AddComponentParameter(849, "Size", ButtonSize.Small);
                builder.CloseComponent();
            }
            // The three closes end the foot, the panel and the backdrop or drawer, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // FilterAddDialog is in the tree only while _showAddFilters is set. Closing it removes the
        // component, and any state it held goes with it.
        if (_showAddFilters)
        {
            builder.OpenComponent<FilterAddDialog>(850);
            // The dialog gets the same Vm object the cards read from, so what it adds is what the
            // cards behind it show.
            builder.AddComponentParameter(851, "Vm", Vm);
            // Each change the dialog reports redraws this page, so cards for newly added filters
            // appear while the dialog is still open.
            builder.AddComponentParameter(852, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
            // CloseAddFilters clears _showAddFilters, and the next render leaves the dialog out.
            builder.AddComponentParameter(853, "OnClose", EventCallback.Factory.Create(this, CloseAddFilters));
            builder.CloseComponent();
        }

        // Always rendered and shown through Visible, so the manager stays mounted between
        // openings. OnChanged runs ReloadShortlistedAsync.
        builder.OpenComponent<ShortlistManager>(854);
        // Visible carries _showShortlists, so opening and closing change a parameter and do not
        // mount a new manager.
        builder.AddComponentParameter(855, "Visible", _showShortlists);
        // CloseShortlists and ReloadShortlistedAsync are the manager's way back to this page. The
        // manager itself is drawn in every layout.
        builder.AddComponentParameter(856, "OnClose", EventCallback.Factory.Create(this, CloseShortlists));
        builder.AddComponentParameter(857, "OnChanged", EventCallback.Factory.Create(this, ReloadShortlistedAsync));
        builder.CloseComponent();

        // Chart of the listed players.
        if (_showChart)
        {
            builder.OpenElement(858, "div");
            builder.AddAttribute(859, "class", "fm-modal-backdrop");
            // A click on the backdrop closes the chart. The stop-propagation flag on the panel
            // inside keeps clicks on the chart from reaching this handler.
            builder.AddAttribute(860, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseChart));
            builder.OpenElement(861, "div");
            builder.AddAttribute(862, "class", "fm-modal fm-modal-chart");
            builder.AddEventStopPropagationAttribute(863, "onclick", true);
            builder.OpenElement(864, "div");
            builder.AddAttribute(865, "class", "fm-modal-head");
            builder.OpenElement(866, "div");
            builder.AddMarkupContent(867, "<h2 class=\"fm-modal-title\">Chart</h2>\n                        ");
            builder.OpenElement(868, "span");
            builder.AddAttribute(869, "class", "fm-filter-note");
            builder.AddContent(870, "The players the grid lists at ");
            // ScopeDisplayName is read at render time, so the note names whatever scope is current
            // when the chart opens.
            builder.AddContent(871, Vm.ScopeDisplayName);
            builder.AddContent(872, ", two figures against each other. Change the filters on the page to change which players.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(873, "\n                    ");
            builder.OpenElement(874, "div");
            builder.AddAttribute(875, "class", "fm-modal-head-actions");
            builder.OpenElement(876, "button");
            builder.AddAttribute(877, "type", "button");
            builder.AddAttribute(878, "class", "fm-modal-close");
            builder.AddAttribute(879, "aria-label", "Close");
            builder.AddAttribute(880, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseChart));
            builder.AddContent(881, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(882, "\n\n                ");
            builder.OpenElement(883, "div");
            builder.AddAttribute(884, "class", "fm-modal-body");
            builder.OpenComponent<BubbleChart>(885);
            // The chart is given Vm itself as its Source, so it plots from the same view model
            // that feeds the grid.
            builder.AddComponentParameter(886, "Source", Vm);
            // OpenPlayerFromChart receives the player's id as a long from the chart.
            builder.AddComponentParameter(887, "OnOpenPlayer", EventCallback.Factory.Create<long>(this, OpenPlayerFromChart));
            // The ids the chart reports go to FilterToChartSelectionAsync. The chip in the apply
            // row shows while Vm.ChartSelection is not null.
            builder.AddComponentParameter(888, "OnSelect", EventCallback.Factory.Create<IReadOnlyList<long>>(this, FilterToChartSelectionAsync));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Column picker.
        if (_showColumns)
        {
            builder.OpenElement(889, "div");
            builder.AddAttribute(890, "class", "fm-modal-backdrop");
            // The backdrop, the × and Done all run CloseColumns, so every way out of the picker
            // ends in the same handler.
            builder.AddAttribute(891, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.OpenElement(892, "div");
            builder.AddAttribute(893, "class", "fm-modal");
            builder.AddEventStopPropagationAttribute(894, "onclick", true);
            builder.OpenElement(895, "div");
            builder.AddAttribute(896, "class", "fm-modal-head");
            builder.OpenElement(897, "div");
            builder.AddMarkupContent(898, "<h2 class=\"fm-modal-title\">Show / hide columns</h2>\n                        ");
            builder.OpenElement(899, "span");
            builder.AddAttribute(900, "class", "fm-filter-note");
            // VisibleColumns is enumerated again here, and once more in the save dialog, so the
            // count can differ from the grid's only if Vm changed in between.
            builder.AddContent(901, Vm.VisibleColumns.Count());
            builder.AddContent(902, " of ");
            // The total counts every column in every picker section, shown or hidden: for example,
            // 14 of 90 shown.
            builder.AddContent(903, Vm.PickerSections.Sum(s => s.Columns.Count()));
            builder.AddContent(904, " shown, at ");
            builder.AddContent(905, Vm.ScopeDisplayName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(906, "\n                    ");
            builder.OpenElement(907, "div");
            builder.AddAttribute(908, "class", "fm-modal-head-actions");
            builder.OpenComponent<RadzenButton>(909);
            builder.AddComponentParameter(910, "Text", "Save as...");
            // Save as and Load open sub-dialogs. Those are drawn later in the document than the
            // picker, and the picker stays open beneath them.
            builder.AddComponentParameter(911, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSaveSetup));
            builder.AddComponentParameter(912, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(913, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(914, "\n                        ");
            builder.OpenComponent<RadzenButton>(915);
            builder.AddComponentParameter(916, "Text", "Load...");
            builder.AddComponentParameter(917, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLoadSetup));
            builder.AddComponentParameter(918, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(919, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(920, "\n                        ");
            builder.OpenComponent<RadzenButton>(921);
            builder.AddComponentParameter(922, "Text", "Reset to defaults");
            // ResetColumns calls Vm.ResetColumns. The boxes below read Vm on the next render, so
            // they show the defaults without any extra step.
            builder.AddComponentParameter(923, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumns));
            builder.AddComponentParameter(924, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(925, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(926, "\n                        ");
            builder.OpenElement(927, "button");
            builder.AddAttribute(928, "type", "button");
            builder.AddAttribute(929, "class", "fm-modal-close");
            builder.AddAttribute(930, "aria-label", "Close");
            builder.AddAttribute(931, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.AddContent(932, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(933, "\n\n                ");

            builder.OpenElement(934, "div");
            // fm-modal-body carries the CloseAbout handler. Each about toggle and each note stops
            // its clicks from reaching it.
            builder.AddAttribute(935, "class", "fm-modal-body");
            // Any click in the picker body closes an open column note. The note's toggle and the
            // note itself stop propagation below, so clicking them never reaches this handler.
            builder.AddAttribute(936, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAbout));
            // Sections are ordered by PickerOrder, then each is passed through InPopupOrder before
            // it is drawn.
            foreach (var section in Vm.PickerSections.OrderBy(PickerOrder).Select(PlayerColumns.InPopupOrder))
            {
                // Each section is an fm-cols-section block with a head of title and all/none
                // links, followed by its subgroups.
                builder.OpenElement(937, "div");
                builder.AddAttribute(938, "class", "fm-cols-section");
                // Sections are keyed by their Section value, so the Section values in
                // PickerSections must be distinct.
                builder.SetKey(section.Section);
                builder.OpenElement(939, "div");
                builder.AddAttribute(940, "class", "fm-cols-section-head");
                builder.OpenElement(941, "span");
                builder.AddAttribute(942, "class", "fm-cols-section-title");
                // SectionTitle works the heading out from the section. The header below a subgroup
                // uses subgroup.Name directly instead.
                builder.AddContent(943, SectionTitle(section));
                builder.CloseElement();
                builder.AddMarkupContent(944, "\n                                ");
                builder.OpenElement(945, "a");
                // The empty script link keeps the anchor clickable and focusable without
                // navigating; the click goes to the onclick handler.
                builder.AddAttribute(946, "href", "javascript:void(0)");
                // The all and none links capture this section. SetSectionVisible then passes every
                // column in section.Columns to Vm in one call.
                builder.AddAttribute(947, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSectionVisible(section, true)));
                builder.AddContent(948, "all");
                builder.CloseElement();
                builder.AddMarkupContent(949, "\n                                ");
                builder.OpenElement(950, "a");
                builder.AddAttribute(951, "href", "javascript:void(0)");
                builder.AddAttribute(952, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSectionVisible(section, false)));
                builder.AddContent(953, "none");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(954, "\n\n                            ");

                builder.OpenElement(955, "div");
                // The attributes section gets an extra class for its own layout.
                builder.AddAttribute(956, "class", section.Section == PlayerColumnSection.Attributes ? "fm-columns-groups fm-columns-groups--attributes" : "fm-columns-groups");
                // Subgroups are drawn in the order the section lists them, after InPopupOrder has
                // been applied to the section.
                foreach (var subgroup in section.Subgroups)
                {
                    builder.OpenElement(957, "div");
                    // GroupClass takes both the section and the subgroup, so a subgroup's class
                    // can depend on the section it sits in.
                    builder.AddAttribute(958, "class", GroupClass(section, subgroup));
                    // Subgroups are keyed by name, so names must be distinct within one section.
                    // The same name may appear in different sections.
                    builder.SetKey(subgroup.Name);
                    // A section with a single subgroup that has the section's own name gets no
                    // subgroup header, because the header would only repeat the section's title
                    // and its all/none links. With several subgroups, or one named differently,
                    // each subgroup gets its own header.
                    if (section.Subgroups.Count != 1 || subgroup.Name != section.Name)
                    {
                        builder.OpenElement(959, "div");
                        builder.AddAttribute(960, "class", "fm-columns-group-header");
                        builder.OpenElement(961, "span");
                        builder.AddAttribute(962, "class", "fm-section-title");
                        builder.AddContent(963, subgroup.Name);
                        builder.CloseElement();
                        builder.AddMarkupContent(964, "\n                                                ");
                        builder.OpenElement(965, "a");
                        builder.AddAttribute(966, "href", "javascript:void(0)");
                        // The subgroup's links work like the section's, limited to
                        // subgroup.Columns.
                        builder.AddAttribute(967, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSubgroupVisible(subgroup, true)));
                        builder.AddContent(968, "all");
                        builder.CloseElement();
                        builder.AddMarkupContent(969, "\n                                                ");
                        builder.OpenElement(970, "a");
                        builder.AddAttribute(971, "href", "javascript:void(0)");
                        builder.AddAttribute(972, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSubgroupVisible(subgroup, false)));
                        builder.AddContent(973, "none");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(974, "div");
                    builder.AddAttribute(975, "class", "fm-columns-overall");
                    // Only subgroup.Overall is listed, one checkbox row each. Nothing else in the
                    // subgroup gets a row here.
                    foreach (var column in subgroup.Overall)
                    {
                        builder.OpenElement(976, "div");
                        builder.AddAttribute(977, "class", "fm-columns-item");
                        // VisibilityKey must be unique within one subgroup's list.
                        builder.SetKey(column.VisibilityKey);
                        builder.OpenElement(978, "label");
                        builder.AddAttribute(979, "class", "fm-columns-option");
                        // The column's tooltip is the hover text for the whole label, checkbox and
                        // name together.
                        builder.AddAttribute(980, "title", column.Tooltip);
                        builder.OpenElement(981, "input");
                        builder.AddAttribute(982, "type", "checkbox");
                        // The tick is read from Vm on every render and is not bound two-way.
                        // OnColumnToggled has to change Vm for the box to stay as clicked.
                        builder.AddAttribute(983, "checked", Vm.IsColumnVisible(column));
                        // OnColumnToggled reads e.Value as a nullable bool and treats a missing
                        // value as false, so an odd change event hides the column rather than
                        // showing it.
                        builder.AddAttribute(984, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnColumnToggled(column, e)));
                        builder.CloseElement();
                        builder.AddMarkupContent(985, "\n                                                        ");
                        builder.OpenElement(986, "span");
                        // PickerLabel is what the picker shows, and the same label titles the
                        // column's note and its aria-label.
                        builder.AddContent(987, column.PickerLabel);
                        builder.CloseElement();
                        builder.CloseElement();
                        // The "i" button appears only for columns with an explanation. The note
                        // below is drawn whenever IsAboutOpen is true.
                        if (!string.IsNullOrEmpty(column.Explanation))
                        {
                            builder.OpenElement(988, "button");
                            builder.AddAttribute(989, "type", "button");
                            builder.AddAttribute(990, "class", "fm-about-toggle");
                            builder.AddAttribute(991, "title", "About this column");
                            // aria-expanded mirrors IsAboutOpen, so the toggle reports true
                            // exactly when its note is drawn below it.
                            builder.AddAttribute(992, "aria-expanded", IsAboutOpen(column) ? "true" : "false");
                            // ToggleAbout gets this column. _aboutOpen holds one key at most, so
                            // at most one note is drawn across the whole picker.
                            builder.AddAttribute(993, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAbout(column)));
                            // Without this, the same click would also reach the body's CloseAbout
                            // and shut the note this button just opened.
                            builder.AddEventStopPropagationAttribute(994, "onclick", true);
                            builder.AddContent(995, "i");
                            builder.CloseElement();
                        }
                        // The note check also runs for columns with no explanation. It returns
                        // false for them unless their key was somehow left open.
                        if (IsAboutOpen(column))
                        {
                            builder.OpenElement(996, "div");
                            builder.AddAttribute(997, "class", "fm-about");
                            builder.AddAttribute(998, "role", "dialog");
                            // The aria-label repeats the column's PickerLabel, so each open note
                            // is announced under its own column's name.
                            builder.AddAttribute(999, "aria-label", "About " + column.PickerLabel);
                            // Clicks inside an open note, such as selecting its text, stay here
                            // and do not close it through the body's handler.
                            builder.AddEventStopPropagationAttribute(1000, "onclick", true);
                            builder.OpenElement(1001, "div");
                            builder.AddAttribute(1002, "class", "fm-about-head");
                            builder.OpenElement(1003, "span");
                            builder.AddAttribute(1004, "class", "fm-about-title");
                            builder.AddContent(1005, column.PickerLabel);
                            builder.CloseElement();
                            builder.AddMarkupContent(1006, "\n                                                                ");
                            builder.OpenElement(1007, "button");
                            builder.AddAttribute(1008, "type", "button");
                            builder.AddAttribute(1009, "class", "fm-about-close");
                            builder.AddAttribute(1010, "aria-label", "Close");
                            // The note's close button sits inside the note, which stops
                            // propagation. Its own CloseAbout handler is therefore the only one
                            // that runs for this click.
                            builder.AddAttribute(1011, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAbout));
                            builder.AddContent(1012, "×");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(1013, "\n                                                            ");
                            builder.OpenElement(1014, "p");
                            builder.AddAttribute(1015, "class", "fm-about-text");
                            // The explanation goes in as text, so any markup in it shows literally
                            // rather than being parsed.
                            builder.AddContent(1016, column.Explanation);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1017, "\n\n                ");
            builder.OpenElement(1018, "div");
            builder.AddAttribute(1019, "class", "fm-modal-foot");
            builder.OpenComponent<RadzenButton>(1020);
            builder.AddComponentParameter(1021, "Text", "Done");
            // Done, the ×, and a backdrop click all close the picker the same way. There is no
            // separate cancel that undoes ticks.
            builder.AddComponentParameter(1022, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.AddComponentParameter(1023, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(1024, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Save the column setup under a name.
        if (_showSaveSetup)
        {
            builder.OpenElement(1025, "div");
            // The --sub classes mark this as a dialog over the column picker, which stays in the
            // tree underneath while this one is open.
            builder.AddAttribute(1026, "class", "fm-modal-backdrop fm-modal-backdrop--sub");
            builder.AddAttribute(1027, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSaveSetup));
            builder.OpenElement(1028, "div");
            builder.AddAttribute(1029, "class", "fm-modal fm-modal--sub");
            // The stop-propagation flag keeps clicks on the dialog from reaching the backdrop's
            // CloseSaveSetup, so typing in the name box leaves the dialog open.
            builder.AddEventStopPropagationAttribute(1030, "onclick", true);
            builder.OpenElement(1031, "div");
            builder.AddAttribute(1032, "class", "fm-modal-head");
            builder.OpenElement(1033, "div");
            builder.AddMarkupContent(1034, "<h2 class=\"fm-modal-title\">Save column setup</h2>\n                        ");
            builder.OpenElement(1035, "span");
            builder.AddAttribute(1036, "class", "fm-filter-note");
            builder.AddContent(1037, Vm.VisibleColumns.Count());
            builder.AddContent(1038, " columns are showing.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1039, "\n                    ");
            builder.OpenElement(1040, "div");
            builder.AddAttribute(1041, "class", "fm-modal-head-actions");
            builder.OpenElement(1042, "button");
            builder.AddAttribute(1043, "type", "button");
            builder.AddAttribute(1044, "class", "fm-modal-close");
            builder.AddAttribute(1045, "aria-label", "Close");
            builder.AddAttribute(1046, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSaveSetup));
            builder.AddContent(1047, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1048, "\n\n                ");
            builder.OpenElement(1049, "div");
            builder.AddAttribute(1050, "class", "fm-modal-body fm-modal-body--sub");
            builder.OpenElement(1051, "div");
            builder.AddAttribute(1052, "class", "fm-field fm-field--wide");
            builder.AddMarkupContent(1053, "<span class=\"fm-flabel\">Name</span>\n                        ");
            builder.OpenElement(1054, "input");
            builder.AddAttribute(1055, "class", "fm-setup-input");
            builder.AddAttribute(1056, "type", "text");
            builder.AddAttribute(1057, "autofocus");
            // The input caps typed names at 60 characters.
            builder.AddAttribute(1058, "maxlength", 60);
            builder.AddAttribute(1059, "placeholder", "e.g. Striker scouting");
            // The value is rewritten from _setupName on every render, and OnSetupNameInput stores
            // each keystroke, so the box and the field hold the same text. Null becomes the empty
            // string on input.
            builder.AddAttribute(1060, "value", _setupName);
            // oninput fires on every keystroke rather than on blur, so a render follows each one.
            builder.AddAttribute(1061, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSetupNameInput));
            // OnSetupNameKeyDown handles keys in the name box. Each input event also clears
            // _setupError, so a stale error goes away as soon as the name changes.
            builder.AddAttribute(1062, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSetupNameKeyDown));
            builder.CloseElement();
            builder.CloseElement();
            // An error outranks the replace warning, and either one takes the place of the plain
            // note.
            if (!string.IsNullOrEmpty(_setupError))
            {
                builder.OpenElement(1063, "p");
                builder.AddAttribute(1064, "class", "fm-modal-note fm-modal-note--warn");
                builder.AddContent(1065, _setupError);
                builder.CloseElement();
            }
            else if (SaveWouldReplace)
            {
                // The replace warning shows only when there is no error and SaveWouldReplace is
                // true, and it quotes the name that would be written.
                builder.OpenElement(1066, "p");
                builder.AddAttribute(1067, "class", "fm-modal-note fm-modal-note--warn");
                builder.AddMarkupContent(1068, "\n                            &ldquo;");
                // SetupNameToSave goes in as text between the two entity quotes. The quotes are
                // markup frames and render as curly quotation marks.
                builder.AddContent(1069, SetupNameToSave);
                builder.AddMarkupContent(1070, "&rdquo; is already saved. Saving replaces it.\n                        ");
                builder.CloseElement();
            }
            else
            {
                // The plain note is static markup in one frame, drawn when there is neither an
                // error nor a clash.
                builder.AddMarkupContent(1071, "<p class=\"fm-modal-note\">\n                            Keeps every tick in the picker - shown and hidden alike - under this name,\n                            for as long as you keep it. A setup holds for every position, and survives\n                            later changes to the columns.\n                        </p>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(1072, "\n\n                ");
            builder.OpenElement(1073, "div");
            builder.AddAttribute(1074, "class", "fm-modal-foot");
            builder.OpenComponent<RadzenButton>(1075);
            builder.AddComponentParameter(1076, "Text", "Cancel");
            // Cancel, the × and a backdrop click all run CloseSaveSetup.
            builder.AddComponentParameter(1077, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSaveSetup));
            builder.AddComponentParameter(1078, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(1079, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(1080, "\n                    ");
            builder.OpenComponent<RadzenButton>(1081);
            // The label turns to Replace when the name is already taken. SetupNameToSave must not
            // be null, since its Length gates the button.
            builder.AddComponentParameter(1082, "Text", SaveWouldReplace ? "Replace" : "Save");
            // SaveSetup runs from here. The label switches to Replace on the same SaveWouldReplace
            // test that shows the warning above.
            builder.AddComponentParameter(1083, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSetup));
            builder.AddComponentParameter(1084, "Disabled", SetupNameToSave.Length == 0);
            builder.AddComponentParameter(1085, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(1086, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Load a saved column setup.
        if (_showLoadSetup)
        {
            builder.OpenElement(1087, "div");
            builder.AddAttribute(1088, "class", "fm-modal-backdrop fm-modal-backdrop--sub");
            // The load dialog closes the same three ways as the save dialog: backdrop, ×, and
            // Cancel.
            builder.AddAttribute(1089, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLoadSetup));
            builder.OpenElement(1090, "div");
            builder.AddAttribute(1091, "class", "fm-modal fm-modal--sub");
            builder.AddEventStopPropagationAttribute(1092, "onclick", true);
            builder.OpenElement(1093, "div");
            builder.AddAttribute(1094, "class", "fm-modal-head");
            builder.OpenElement(1095, "div");
            builder.AddMarkupContent(1096, "<h2 class=\"fm-modal-title\">Load column setup</h2>\n                        ");
            builder.OpenElement(1097, "span");
            builder.AddAttribute(1098, "class", "fm-filter-note");
            // LoadSetupNote is worked out elsewhere on the page and is shown as text in the head.
            builder.AddContent(1099, LoadSetupNote);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1100, "\n                    ");
            builder.OpenElement(1101, "div");
            builder.AddAttribute(1102, "class", "fm-modal-head-actions");
            builder.OpenElement(1103, "button");
            builder.AddAttribute(1104, "type", "button");
            builder.AddAttribute(1105, "class", "fm-modal-close");
            builder.AddAttribute(1106, "aria-label", "Close");
            builder.AddAttribute(1107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLoadSetup));
            builder.AddContent(1108, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1109, "\n\n                ");
            builder.OpenElement(1110, "div");
            builder.AddAttribute(1111, "class", "fm-modal-body fm-modal-body--sub");
            // A setup error shows above the list in this dialog too.
            if (!string.IsNullOrEmpty(_setupError))
            {
                builder.OpenElement(1112, "p");
                builder.AddAttribute(1113, "class", "fm-modal-note fm-modal-note--warn");
                builder.AddContent(1114, _setupError);
                builder.CloseElement();
            }
            // With no saved setups, only the note shows and OK stays disabled.
            if (Vm.ColumnPresets.Count == 0)
            {
                builder.AddMarkupContent(1115, "<p class=\"fm-modal-note\">\n                            Nothing saved yet. Set the columns the way you want them and use\n                            &ldquo;Save as...&rdquo; to keep them under a name.\n                        </p>");
            }
            else
            {
                builder.OpenElement(1116, "div");
                builder.AddAttribute(1117, "class", "fm-setup-list");
                builder.AddAttribute(1118, "role", "listbox");
                builder.AddAttribute(1119, "aria-label", "Saved column setups");
                // Presets are listed in Vm.ColumnPresets order, each as a row with a name, a meta
                // line and a delete button.
                foreach (var preset in Vm.ColumnPresets)
                {
                    // IsSelectedSetup is called once per row, and the result drives both the
                    // selected class and aria-selected, so the two always agree.
                    var selected = IsSelectedSetup(preset.Name);
                    builder.OpenElement(1120, "div");
                    builder.AddAttribute(1121, "class", selected ? "fm-setup-row fm-setup-row--selected" : "fm-setup-row");
                    builder.AddAttribute(1122, "role", "option");
                    builder.AddAttribute(1123, "aria-selected", selected ? "true" : "false");
                    // A single click runs SelectSetup, which only records the name in
                    // _selectedSetup. Nothing loads until OK or a double-click.
                    builder.AddAttribute(1124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSetup(preset.Name)));
                    // A double-click comes after the two clicks that select the row, so
                    // LoadSelectedSetup finds this preset already selected.
                    builder.AddAttribute(1125, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSelectedSetup));
                    // The name serves as both the key and the selection, so two presets with one
                    // name would clash here and in IsSelectedSetup.
                    builder.SetKey(preset.Name);
                    builder.OpenElement(1126, "div");
                    builder.AddAttribute(1127, "class", "fm-setup-row-text");
                    builder.OpenElement(1128, "span");
                    builder.AddAttribute(1129, "class", "fm-setup-row-name");
                    builder.AddContent(1130, preset.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(1131, "\n                                        ");
                    builder.OpenElement(1132, "span");
                    builder.AddAttribute(1133, "class", "fm-setup-row-meta");
                    // SetupMeta builds the second line of each row from the preset.
                    builder.AddContent(1134, SetupMeta(preset));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(1135, "\n                                    ");
                    builder.OpenElement(1136, "button");
                    builder.AddAttribute(1137, "type", "button");
                    builder.AddAttribute(1138, "class", "fm-setup-delete");
                    builder.AddAttribute(1139, "title", "Delete \"" + preset.Name + "\"");
                    builder.AddAttribute(1140, "aria-label", "Delete \"" + preset.Name + "\"");
                    // AskDeleteSetup stores the name in _setupPendingDelete, and the confirmation
                    // drawn below reads that field.
                    builder.AddAttribute(1141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDeleteSetup(preset.Name)));
                    // Keeps the click from reaching the row's onclick, so deleting a setup does
                    // not also select it.
                    builder.AddEventStopPropagationAttribute(1142, "onclick", true);
                    builder.AddContent(1143, "×");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1144, "\n\n                ");
            builder.OpenElement(1145, "div");
            builder.AddAttribute(1146, "class", "fm-modal-foot");
            builder.OpenComponent<RadzenButton>(1147);
            builder.AddComponentParameter(1148, "Text", "Cancel");
            builder.AddComponentParameter(1149, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLoadSetup));
            builder.AddComponentParameter(1150, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(1151, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(1152, "\n                    ");
            builder.OpenComponent<RadzenButton>(1153);
            builder.AddComponentParameter(1154, "Text", "OK");
            // OK runs the same LoadSelectedSetup as a double-click on a row.
            builder.AddComponentParameter(1155, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSelectedSetup));
            // OK stays off until a setup is selected.
            builder.AddComponentParameter(1156, "Disabled", _selectedSetup == null);
            builder.AddComponentParameter(1157, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(1158, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Confirm deleting a saved setup.
        var pendingDelete = _setupPendingDelete;
        // Reading the field into a local fixes the name for this render, so the text, the backdrop
        // and the buttons all use one value.
        if (pendingDelete != null)
        {
            builder.OpenElement(1159, "div");
            // This confirmation comes later in the document than the load dialog it is opened
            // from.
            builder.AddAttribute(1160, "class", "fm-modal-backdrop fm-modal-backdrop--alert");
            // A backdrop click cancels, just like the Cancel button. Only Delete runs
            // ConfirmDeleteSetup.
            builder.AddAttribute(1161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteSetup));
            builder.OpenElement(1162, "div");
            builder.AddAttribute(1163, "class", "fm-modal fm-modal--alert");
            builder.AddEventStopPropagationAttribute(1164, "onclick", true);
            // The head is fixed, so it goes in as one markup frame instead of separate elements.
            builder.AddMarkupContent(1165, "<div class=\"fm-modal-head\"><div><h2 class=\"fm-modal-title\">Delete column setup</h2></div></div>\n\n                ");
            builder.OpenElement(1166, "div");
            builder.AddAttribute(1167, "class", "fm-modal-body fm-modal-body--sub");
            builder.OpenElement(1168, "p");
            builder.AddAttribute(1169, "class", "fm-modal-note");
            builder.AddMarkupContent(1170, "\n                        Delete &ldquo;");
            // The pending name is added as text between entity quotes, so a name with markup in it
            // shows literally.
            builder.AddContent(1171, pendingDelete);
            builder.AddMarkupContent(1172, "&rdquo;? This cannot be undone. The columns showing\n                        now are not affected.\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1173, "\n\n                ");
            builder.OpenElement(1174, "div");
            builder.AddAttribute(1175, "class", "fm-modal-foot");
            builder.OpenComponent<RadzenButton>(1176);
            builder.AddComponentParameter(1177, "Text", "Cancel");
            builder.AddComponentParameter(1178, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteSetup));
            builder.AddComponentParameter(1179, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(1180, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(1181, "\n                    ");
            builder.OpenComponent<RadzenButton>(1182);
            builder.AddComponentParameter(1183, "Text", "Delete");
            // Delete uses the Warning style, the only button on the page that does, and runs
            // ConfirmDeleteSetup.
            builder.AddComponentParameter(1184, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteSetup));
            builder.AddComponentParameter(1185, "ButtonStyle", ButtonStyle.Warning);
            builder.AddComponentParameter(1186, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Which of the profile's slots a player is monitored for.
        var picking = _slotPickFor;
        // _slotPickFor is read into a local once, so the title and every slot button's handler use
        // the same player.
        if (picking != null)
        {
            builder.OpenElement(1187, "div");
            builder.AddAttribute(1188, "class", "fm-modal-backdrop fm-modal-backdrop--alert");
            // Closing the picker clears _slotPickFor through CloseSlotPick, and the next render
            // leaves the dialog out.
            builder.AddAttribute(1189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSlotPick));
            builder.OpenElement(1190, "div");
            builder.AddAttribute(1191, "class", "fm-modal fm-modal--alert");
            builder.AddEventStopPropagationAttribute(1192, "onclick", true);
            builder.OpenElement(1193, "div");
            builder.AddAttribute(1194, "class", "fm-modal-head");
            builder.OpenElement(1195, "div");
            builder.OpenElement(1196, "h2");
            builder.AddAttribute(1197, "class", "fm-modal-title");
            builder.AddContent(1198, "Monitor ");
            // The player's name is added as text content inside the h2, between two fixed strings.
            builder.AddContent(1199, picking.Name);
            builder.AddContent(1200, " for which position?");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1201, "\n                    ");
            builder.OpenElement(1202, "div");
            builder.AddAttribute(1203, "class", "fm-modal-head-actions");
            builder.OpenElement(1204, "button");
            builder.AddAttribute(1205, "type", "button");
            builder.AddAttribute(1206, "class", "fm-modal-close");
            builder.AddAttribute(1207, "aria-label", "Close");
            builder.AddAttribute(1208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSlotPick));
            builder.AddContent(1209, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1210, "\n\n                ");
            builder.OpenElement(1211, "div");
            builder.AddAttribute(1212, "class", "fm-modal-body fm-modal-body--sub");
            builder.OpenElement(1213, "p");
            builder.AddAttribute(1214, "class", "fm-modal-note");
            builder.AddContent(1215, "This profile is shared by ");
            // Counts the slots offered below.
            builder.AddContent(1216, Profiles.TargetSlots.Count);
            builder.AddContent(1217, " positions in your tactic. He goes on the one you pick, on its ");
            // Any tier other than Now reads Youth, as with the chips above.
            builder.AddContent(1218, Profiles.Tier == ProfileTier.Now ? "Now" : "Youth");
            builder.AddContent(1219, " monitoring list.");
            builder.CloseElement();
            builder.AddMarkupContent(1220, "\n                    ");
            builder.OpenElement(1221, "div");
            builder.AddAttribute(1222, "class", "fm-slotpick");
            // One button is drawn per target slot, in Profiles.TargetSlots order and with no key,
            // so they are matched by position between renders.
            foreach (var slot in Profiles.TargetSlots)
            {
                builder.OpenElement(1223, "button");
                builder.AddAttribute(1224, "type", "button");
                builder.AddAttribute(1225, "class", "fm-slotpick-option");
                // Captures both the player read above and this loop's slot.
                builder.AddAttribute(1226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MonitorInSlotAsync(picking, slot)));
                builder.OpenElement(1227, "span");
                builder.AddAttribute(1228, "class", "fm-slotpick-key");
                // Each option shows the slot's label and then its in-possession role. The
                // out-of-possession role is not shown here.
                builder.AddContent(1229, slot.Label);
                builder.CloseElement();
                builder.AddMarkupContent(1230, "\n                                ");
                builder.OpenElement(1231, "span");
                builder.AddAttribute(1232, "class", "fm-slotpick-role");
                builder.AddContent(1233, slot.RoleLabelFor(ScoringPhase.InPossession));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes fm-page. Every dialog above sits inside it, after fm-app.
        builder.CloseElement();
    }
}
