/*
 * Renders the shortlist management modal by building its render tree by hand, and sends every
 * create, rename, delete, select, export and import through the injected ShortlistService. The
 * component's own state sits in private fields: the active tab, the lists last read for it, the
 * names of any rename or delete in progress, and a result line split into an error and a notice.
 * Each time Visible turns from false to true, that state is reset, a tab is chosen and the lists
 * are read off the render thread. Writes also run off the render thread. Successful create, rename
 * and import writes, and every delete, then raise OnChanged so the host can update. Deleting takes
 * two steps: the row's button only records the name, and the separate confirm dialog does the
 * write.
 */
using IxreVia.Contracts.Import;
using FMDbApp.Services;
using FMPlayerDb;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

/// <summary>The management modal for shortlists, reached from the top bar: the explicit
/// create/rename/delete, choosing the current list, and moving lists between the save and the shortlists
/// folder. Two tabs, and they file differently - see <see cref="ShortlistSource"/>.</summary>
public class ShortlistManager : ComponentBase
{
    /// <summary>
    /// The store this modal reads and writes. Most calls take the active tab, so the same call
    /// works on either the save or the shortlists folder. Export always goes from the save to the
    /// folder, and Import always goes from the folder into the save.
    /// </summary>
    [Inject] private ShortlistService Shortlist { get; set; } = default!;

    /// <summary>Whether this modal is shown.</summary>
    [Parameter] public bool Visible { get; set; }

    /// <summary>
    /// Raised by the backdrop, the × button and Done, all through CloseAsync. The component never
    /// sets Visible itself, so the host must hide the modal in response.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Raised whenever this changes which shortlists exist, or which one is current, so the host
    /// can refresh what it shows about them.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// The tab being shown. Each opening in OnParametersSetAsync overwrites this default, so it
    /// only matters before the first opening.
    /// </summary>
    private ShortlistSource _tab = ShortlistSource.Save;
    /// <summary>
    /// The lists on the active tab. Only the newest RefreshAsync call replaces it, so an older,
    /// slower read can never overwrite a newer one.
    /// </summary>
    private IReadOnlyList<ShortlistInfo> _lists = Array.Empty<ShortlistInfo>();
    /// <summary>
    /// Text of the new-list box. It is kept current on every keystroke, so the Create button's
    /// disabled state is recomputed as the user types.
    /// </summary>
    private string _newName = string.Empty;
    /// <summary>
    /// Text of a failed write. RunAsync overwrites it with the write's return value, so a
    /// successful write also clears an earlier error.
    /// </summary>
    private string? _error;
    private string? _notice;
    /// <summary>
    /// Name of the row currently shown as an inline rename editor, or null. Only one row can be
    /// edited at a time, because a single name is stored.
    /// </summary>
    private string? _renaming;
    private string _renameText = string.Empty;
    /// <summary>
    /// When not null, the delete confirm dialog is drawn over the modal for this name. Clearing it
    /// closes that dialog without writing anything.
    /// </summary>
    private string? _pendingDelete;
    /// <summary>
    /// Value of Visible at the previous parameter set. OnParametersSetAsync compares against it to
    /// catch the moment the modal opens.
    /// </summary>
    private bool _wasVisible;

    /// <summary>Set while the lists are read off the render thread; the view shows a reading note
    /// meanwhile.</summary>
    private bool _loading;
    /// <summary>Counts reads of the lists, so only the latest one lands.</summary>
    private int _refreshVersion;
    /// <summary>
    /// True while a write started from this modal is running off the render thread. It disables
    /// Create, the rename confirm, Export and Import.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as Folder || (HasSave &amp;&amp; SaveProblem
    /// is null). The folder tab always counts as writable. The save tab is writable only when a
    /// save is loaded and the service reports no problem with it.
    /// </summary>
    private bool CanWrite => _tab == ShortlistSource.Folder || Shortlist.HasSave && Shortlist.SaveProblem is null;

    /// <summary>The counts line for the active tab.</summary>
    private string HeadNote
    {
        get
        {
            // For example, three lists on the folder tab give "3 shortlists in the folder. A click
            // makes one the app's current shortlist."
            var where = _tab == ShortlistSource.Save ? "in the save" : "in the folder";
            return _lists.Count switch
            {
                0 => $"Nothing {where} yet. A click on a list makes it the app's current shortlist.",
                1 => $"1 shortlist {where}. A click makes it the app's current shortlist.",
                _ => $"{_lists.Count} shortlists {where}. A click makes one the app's current shortlist.",
            };
        }
    }

    /// <summary>A pencil icon for the rename action, inlined as markup.</summary>
    private const string PencilIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M4 20h4L18.5 9.5a2.828 2.828 0 1 0-4-4L4 16v4" />
          <path d="M13.5 6.5l4 4" />
        </svg>
        """;

    private const string ExportIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M4 17v2a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2v-2" />
          <path d="M7 9l5-5l5 5" />
          <path d="M12 4v12" />
        </svg>
        """;

    private const string ImportIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M4 17v2a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2v-2" />
          <path d="M7 11l5 5l5-5" />
          <path d="M12 4v12" />
        </svg>
        """;

    /// <summary>
    /// The sequence numbers are fixed per source position, and Blazor's diff uses them to match
    /// frames from one render to the next. Each number must stay unique across this method,
    /// RenderLists (84-165) and RenderDeleteConfirm (187-218), and must not be reused for a
    /// different element when the code changes. Returning while hidden renders nothing, so the
    /// modal leaves no markup when closed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-modal-backdrop");
        // A click on the dimmed backdrop closes the modal.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fm-modal fm-modal-shortlists");
        // Stops clicks inside the dialog from bubbling to the backdrop, which would otherwise
        // close the modal on every click.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Head: title, counts line and the close button.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-modal-head");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h2 class=\"fm-modal-title\">Manage shortlists</h2>\n");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "fm-filter-note");
        builder.AddContent(12, HeadNote);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "fm-modal-head-actions");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "fm-modal-close");
        builder.AddAttribute(19, "aria-label", "Close");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(21, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "fm-modal-body fm-modal-body--sub");

        // Tabs.
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "fm-seg fm-shortlist-tabs");
        builder.AddAttribute(27, "role", "tablist");
        builder.AddAttribute(28, "aria-label", "Where the shortlists are");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "role", "tab");
        builder.AddAttribute(32, "class", _tab == ShortlistSource.Save ? "on" : "");
        builder.AddAttribute(33, "aria-selected", _tab == ShortlistSource.Save ? "true" : "false");
        builder.AddAttribute(34, "title", Shortlist.HasSave
            ? "The shortlists inside " + Shortlist.SaveName + ".fm"
            : "The shortlists inside the loaded save");
        // The lambda captures the target tab. SwitchTabAsync ignores a click on the tab that is
        // already active.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTabAsync(ShortlistSource.Save)));
        builder.AddContent(36, "In save");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "role", "tab");
        builder.AddAttribute(41, "class", _tab == ShortlistSource.Folder ? "on" : "");
        builder.AddAttribute(42, "aria-selected", _tab == ShortlistSource.Folder ? "true" : "false");
        builder.AddAttribute(43, "title", Shortlist.Folder);
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTabAsync(ShortlistSource.Folder)));
        builder.AddContent(45, "Shortlists folder");
        builder.CloseElement();
        builder.CloseElement();

        // Result line: an error wins over a notice.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "fm-modal-note fm-modal-note--warn");
            builder.AddContent(48, _error);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(_notice))
        {
            builder.OpenElement(49, "p");
            builder.AddAttribute(50, "class", "fm-modal-note");
            builder.AddContent(51, _notice);
            builder.CloseElement();
        }

        // New list.
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "fm-field fm-field--wide");
        builder.AddAttribute(54, "style", "flex-direction:row; align-items:center; gap:8px");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "class", "fm-setup-input");
        builder.AddAttribute(57, "type", "text");
        builder.AddAttribute(58, "style", "flex:1");
        // Caps typed names at 60 characters. The rename box uses the same limit.
        builder.AddAttribute(59, "maxlength", 60);
        builder.AddAttribute(60, "placeholder", _tab == ShortlistSource.Save ? "New shortlist in the save..." : "New shortlist file...");
        builder.AddAttribute(61, "disabled", !CanWrite);
        builder.AddAttribute(62, "value", _newName);
        // Null input falls back to an empty string, so the later Trim calls never see null.
        builder.AddAttribute(63, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _newName = e.Value?.ToString() ?? string.Empty));
        builder.AddAttribute(64, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewNameKeyDown));
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");
        builder.OpenComponent<RadzenButton>(66);
        builder.AddComponentParameter(67, "Text", "Create");
        builder.AddComponentParameter(68, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddComponentParameter(69, "Size", ButtonSize.Small);
        // Whitespace-only names count as blank: "  " trims to length 0, so Create stays disabled.
        builder.AddComponentParameter(70, "Disabled", _newName.Trim().Length == 0 || !CanWrite || _busy);
        builder.AddComponentParameter(71, "ButtonStyle", ButtonStyle.Primary);
        builder.CloseComponent();
        builder.CloseElement();

        // Only one body state is shown, in this order of priority: reading, a save problem (save
        // tab only), an empty tab, then the rows. While loading, _lists may still hold the
        // previous tab's lists, and this branch keeps them hidden.
        if (_loading)
        {
            builder.AddMarkupContent(72, "<p class=\"fm-modal-note\">Reading the save...</p>");
        }
        else if (_tab == ShortlistSource.Save && Shortlist.SaveProblem is { } problem)
        {
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", "fm-modal-note fm-modal-note--warn");
            builder.AddContent(75, problem);
            builder.CloseElement();
        }
        else if (_lists.Count == 0)
        {
            builder.OpenElement(76, "p");
            builder.AddAttribute(77, "class", "fm-modal-note");
            if (_tab == ShortlistSource.Save)
            {
                builder.AddContent(78, "No shortlists in ");
                // AddContent escapes its text while AddMarkupContent inserts raw HTML. That is why
                // user-chosen names and save names always go through AddContent here and in the
                // rows.
                builder.AddContent(79, Shortlist.SaveName);
                builder.AddMarkupContent(80, ".fm yet. Create one above, or import one from the shortlists folder - "
                    + "or just add a player from the grid, and the current list (&ldquo;");
                builder.AddContent(81, Shortlist.CurrentName);
                builder.AddMarkupContent(82, "&rdquo;) is created the first time someone is put on it.");
            }
            else
            {
                builder.AddMarkupContent(83, "No shortlist files yet. Create one above, or export a list from the save - "
                    + "or just add a player from the grid while a folder list is current, and it is created the "
                    + "first time someone is put on it.");
            }

            builder.CloseElement();
        }
        else
        {
            RenderLists(builder);
        }

        // Where the lists on this tab live.
        if (_tab == ShortlistSource.Save)
        {
            // These frames use sequence numbers 166 and up, after the range RenderLists uses,
            // because both are written into the same method's sequence space.
            builder.OpenElement(166, "p");
            builder.AddAttribute(167, "class", "fm-modal-note");
            builder.AddAttribute(168, "title", Shortlist.SavePath);
            builder.AddMarkupContent(169, "These are the shortlists inside the loaded save");
            builder.AddContent(170, Shortlist.HasSave ? ", " + Shortlist.SaveName + ".fm" : "");
            builder.AddMarkupContent(171, ". A change here is written into the save file itself, with the untouched "
                + "original kept beside it as ");
            builder.AddMarkupContent(172, "<code>.fm-backup</code>. Football Manager reads the file when it loads the "
                + "save, so reload it to see a change - and make changes before FM saves over the file again, or they "
                + "are lost. Export puts a copy in the shortlists folder for use in any save.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(173, "p");
            builder.AddAttribute(174, "class", "fm-modal-note");
            builder.AddAttribute(175, "title", Shortlist.Folder);
            builder.AddMarkupContent(176, "These are FM's own shortlist files, in the shortlists folder under Football "
                + "Manager's data folder (Documents\\Sports Interactive\\");
            builder.AddContent(177, FmInstall.ActiveGame.UserDataFolderName);
            builder.AddMarkupContent(178, " unless the Football Manager sheet says otherwise) - what FM's import dialog "
                + "offers. Import puts a file's players on the save's list of the same name, creating it if need be.");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(179, "\n\n");

        // Foot.
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(182);
        builder.AddComponentParameter(183, "Text", "Done");
        builder.AddComponentParameter(184, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddComponentParameter(185, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(186, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Drawn after the modal's outer div closes, so the confirm dialog is a sibling with its
        // own backdrop layered over the modal rather than nested inside it.
        if (_pendingDelete is { } pending)
        {
            RenderDeleteConfirm(builder, pending);
        }
    }

    /// <summary>
    /// Draws one row per list on the active tab. A row shows either the name with its actions or,
    /// for the row being renamed, an inline editor.
    /// </summary>
    private void RenderLists(RenderTreeBuilder builder)
    {
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "fm-setup-list");
        builder.AddAttribute(86, "role", "listbox");
        builder.AddAttribute(87, "aria-label", "Shortlists");

        foreach (var list in _lists)
        {
            // Asked per tab, so a list with the same name on the other tab is not marked current
            // here.
            var current = Shortlist.IsCurrent(_tab, list.Name);

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", current ? "fm-setup-row fm-setup-row--selected" : "fm-setup-row");
            builder.AddAttribute(90, "role", "option");
            builder.AddAttribute(91, "aria-selected", current ? "true" : "false");
            builder.AddAttribute(92, "title", current
                ? "\"" + list.Name + "\" is the current shortlist"
                : "Make \"" + list.Name + "\" the current shortlist");
            // A click anywhere on the row selects it. Each inner control stops propagation so that
            // its own click does not select the row as well.
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(list.Name)));
            // Keys rows by name so Blazor matches them across refreshes and renames. This relies
            // on names being unique within one tab's list, because Blazor throws on duplicate
            // sibling keys.
            builder.SetKey(list.Name);

            if (_renaming is not null && _renaming == list.Name)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "style", "display:flex; flex:1; align-items:center; gap:6px");
                // Clicks inside the editor must not reach the row's select handler.
                builder.AddEventStopPropagationAttribute(96, "onclick", true);
                builder.OpenElement(97, "input");
                builder.AddAttribute(98, "class", "fm-setup-input");
                builder.AddAttribute(99, "type", "text");
                builder.AddAttribute(100, "style", "flex:1");
                // Sets the HTML autofocus attribute, so the browser can focus the box as the
                // editor appears.
                builder.AddAttribute(101, "autofocus");
                builder.AddAttribute(102, "maxlength", 60);
                builder.AddAttribute(103, "value", _renameText);
                builder.AddAttribute(104, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _renameText = e.Value?.ToString() ?? string.Empty));
                builder.AddAttribute(105, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRenameKeyDown));
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n");
                builder.OpenComponent<RadzenButton>(107);
                builder.AddComponentParameter(108, "Text", "Rename");
                builder.AddComponentParameter(109, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRenameAsync));
                builder.AddComponentParameter(110, "Size", ButtonSize.Small);
                builder.AddComponentParameter(111, "Disabled", _renameText.Trim().Length == 0 || _busy);
                builder.AddComponentParameter(112, "ButtonStyle", ButtonStyle.Primary);
                builder.CloseComponent();
                builder.AddMarkupContent(113, "\n");
                builder.OpenComponent<RadzenButton>(114);
                builder.AddComponentParameter(115, "Text", "Cancel");
                builder.AddComponentParameter(116, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRename));
                builder.AddComponentParameter(117, "Size", ButtonSize.Small);
                builder.AddComponentParameter(118, "ButtonStyle", ButtonStyle.Light);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "fm-setup-row-text");
                builder.OpenElement(121, "span");
                builder.AddAttribute(122, "class", "fm-setup-row-name");
                builder.AddContent(123, list.Name);
                if (current)
                {
                    builder.AddMarkupContent(124, "<span class=\"fm-shortlist-current\">current</span>");
                }

                builder.CloseElement();
                builder.AddMarkupContent(125, "\n");
                builder.OpenElement(126, "span");
                builder.AddAttribute(127, "class", "fm-setup-row-meta");
                builder.AddContent(128, Meta(list));
                builder.CloseElement();
                builder.CloseElement();

                // The move action depends on the tab: save rows offer Export to the folder, and
                // folder rows offer Import into the save.
                if (_tab == ShortlistSource.Save)
                {
                    builder.OpenElement(129, "button");
                    builder.AddAttribute(130, "type", "button");
                    builder.AddAttribute(131, "class", "fm-setup-action fm-setup-action--move");
                    builder.AddAttribute(132, "title", $"Export \"{list.Name}\" to the shortlists folder as {list.Name}.fmf");
                    builder.AddAttribute(133, "aria-label", "Export \"" + list.Name + "\"");
                    builder.AddAttribute(134, "disabled", _busy);
                    builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(list.Name)));
                    builder.AddEventStopPropagationAttribute(136, "onclick", true);
                    builder.AddMarkupContent(137, ExportIcon);
                    builder.AddMarkupContent(138, "<span>Export</span>");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(139, "button");
                    builder.AddAttribute(140, "type", "button");
                    builder.AddAttribute(141, "class", "fm-setup-action fm-setup-action--move");
                    builder.AddAttribute(142, "title", Shortlist.HasSave
                        ? $"Import \"{list.Name}\" into {Shortlist.SaveName}.fm - its players join the save's list of the same name"
                        : "No save is loaded to import into");
                    builder.AddAttribute(143, "aria-label", "Import \"" + list.Name + "\" into the save");
                    // Import needs a loaded save to merge into, so it is disabled when there is
                    // none, as well as while busy.
                    builder.AddAttribute(144, "disabled", _busy || !Shortlist.HasSave);
                    builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ImportAsync(list.Name)));
                    builder.AddEventStopPropagationAttribute(146, "onclick", true);
                    builder.AddMarkupContent(147, ImportIcon);
                    builder.AddMarkupContent(148, "<span>Import</span>");
                    builder.CloseElement();
                }

                builder.OpenElement(149, "button");
                builder.AddAttribute(150, "type", "button");
                builder.AddAttribute(151, "class", "fm-setup-action");
                builder.AddAttribute(152, "title", "Rename \"" + list.Name + "\"");
                builder.AddAttribute(153, "aria-label", "Rename \"" + list.Name + "\"");
                builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(list.Name)));
                builder.AddEventStopPropagationAttribute(155, "onclick", true);
                builder.AddMarkupContent(156, PencilIcon);
                builder.CloseElement();
                builder.AddMarkupContent(157, "\n");
                builder.OpenElement(158, "button");
                builder.AddAttribute(159, "type", "button");
                builder.AddAttribute(160, "class", "fm-setup-delete");
                builder.AddAttribute(161, "title", "Delete \"" + list.Name + "\"");
                builder.AddAttribute(162, "aria-label", "Delete \"" + list.Name + "\"");
                // Only records the name. The next render shows RenderDeleteConfirm, and nothing is
                // deleted until its Delete button calls ConfirmDeleteAsync.
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pendingDelete = list.Name));
                builder.AddEventStopPropagationAttribute(164, "onclick", true);
                builder.AddContent(165, "×");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A second, smaller modal over the first. Its backdrop and Cancel button only clear
    /// _pendingDelete, so backing out writes nothing.
    /// </summary>
    private void RenderDeleteConfirm(RenderTreeBuilder builder, string name)
    {
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "fm-modal-backdrop fm-modal-backdrop--alert");
        builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pendingDelete = null));
        builder.OpenElement(190, "div");
        builder.AddAttribute(191, "class", "fm-modal fm-modal--alert");
        builder.AddEventStopPropagationAttribute(192, "onclick", true);
        builder.AddMarkupContent(193, "<div class=\"fm-modal-head\"><div><h2 class=\"fm-modal-title\">Delete shortlist</h2></div></div>\n\n");

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "fm-modal-body fm-modal-body--sub");
        builder.OpenElement(196, "p");
        builder.AddAttribute(197, "class", "fm-modal-note");
        builder.AddMarkupContent(198, "Delete &ldquo;");
        builder.AddContent(199, name);
        builder.AddContent(200, "”");
        // The save name is added only on the save tab. For example, "Delete “Targets” from
        // Career.fm?"
        builder.AddContent(201, _tab == ShortlistSource.Save ? " from " + Shortlist.SaveName + ".fm" : "");
        builder.AddMarkupContent(202, "?\n");
        builder.AddContent(203, _tab == ShortlistSource.Save
            ? " The list and the players on it are removed from the save."
            : " The file and the players on it cannot be got back.");
        // Extra warning when the list being deleted is the current one on this tab.
        builder.AddContent(204, Shortlist.IsCurrent(_tab, name)
            ? " It is the current shortlist, so the app keeps pointing at the name - adding a player from a grid starts it again, empty."
            : string.Empty);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(205, "\n\n");

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(208);
        builder.AddComponentParameter(209, "Text", "Cancel");
        builder.AddComponentParameter(210, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pendingDelete = null));
        builder.AddComponentParameter(211, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(212, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(213, "\n");
        builder.OpenComponent<RadzenButton>(214);
        builder.AddComponentParameter(215, "Text", "Delete");
        builder.AddComponentParameter(216, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
        builder.AddComponentParameter(217, "ButtonStyle", ButtonStyle.Danger);
        builder.AddComponentParameter(218, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reset on each opening, whatever made the modal visible.
        if (Visible && !_wasVisible)
        {
            // The result line and any open rename or delete prompt from the previous opening are
            // cleared here, because CloseAsync leaves _error and _notice in place.
            _error = null;
            _notice = null;
            _renaming = null;
            _pendingDelete = null;

            // Opens on the save when one is loaded, otherwise on the folder.
            _tab = Shortlist.HasSave ? ShortlistSource.Save : ShortlistSource.Folder;

            // Blazor renders once while this await is pending, so the "Reading the save..." note
            // set by RefreshAsync shows until the read finishes.
            await RefreshAsync();
        }

        // Updated on every parameter set, including closed ones, so each close followed by a
        // reopen triggers the reset again.
        _wasVisible = Visible;
    }

    /// <summary>The muted line under each row's name - how many people are on the list, and when its
    /// file was last written. A list whose count could not be read says so.</summary>
    private static string Meta(ShortlistInfo list)
    {
        // A null count means the list's file could not be read. For example, null gives
        // "unreadable file", 1 gives "1 player" and 12 gives "12 players".
        var count = list.PlayerCount switch
        {
            null => "unreadable file",
            1 => "1 player",
            var n => $"{n} players",
        };

        // The stored time is UTC and is shown in local time, as day, short month, year and 24-hour
        // time after a middle dot.
        return $"{count} · {list.LastModifiedUtc.ToLocalTime():d MMM yyyy HH:mm}";
    }

    /// <summary>
    /// Switching tabs clears everything that belongs to the old tab's rows, then reads the new
    /// tab's lists. Clicking the active tab does nothing, so it does not trigger a reread.
    /// </summary>
    private async Task SwitchTabAsync(ShortlistSource tab)
    {
        if (tab == _tab)
        {
            return;
        }

        _tab = tab;
        _error = null;
        _notice = null;
        // A rename in progress names a row on the old tab, so it must not carry over.
        CancelRename();
        _pendingDelete = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Each call takes a new version number, and only the call that still holds the newest number
    /// may store its lists or clear _loading. For example, if the user switches to Folder (version
    /// 3) and straight back to Save (version 4), the folder read that finishes later sees 3 ≠ 4 and
    /// is dropped, and the note stays up until read 4 lands.
    /// </summary>
    private async Task RefreshAsync()
    {
        var version = ++_refreshVersion;
        _loading = true;
        try
        {
            // Captured so the read lists the tab that asked for it.
            var tab = _tab;
            // The read runs on the thread pool so a slow file read does not block rendering. If it
            // throws, the exception propagates and _lists keeps its old contents.
            var lists = await Task.Run(() => Shortlist.List(tab));
            if (version == _refreshVersion)
            {
                _lists = lists;
            }
        }
        finally
        {
            if (version == _refreshVersion)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Selecting changes only which list is current, not which lists exist, so no reread is needed.
    /// Each row's current mark comes from IsCurrent on the next render.
    /// </summary>
    private async Task SelectAsync(string name)
    {
        if (Shortlist.IsCurrent(_tab, name))
        {
            return;
        }

        _error = null;
        Shortlist.Select(_tab, name);
        // Raised only when the selection actually changed, since the early return above skips
        // lists that are already current.
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The name is trimmed once, and that same trimmed name is passed to Create and Select. The tab
    /// is captured before the await, so both calls use the tab the list was created on.
    /// </summary>
    private async Task CreateAsync()
    {
        var name = _newName.Trim();
        var tab = _tab;
        await RunAsync(() => Shortlist.Create(tab, name));
        // RunAsync stores the write's error text. When the write fails, the method stops here, the
        // typed name stays in the box for correction, and nothing is selected.
        if (_error is not null)
        {
            return;
        }

        // Cleared only after success, so the next render shows an empty box and a disabled Create
        // button.
        _newName = string.Empty;

        // A freshly made list becomes the current one on its tab.
        Shortlist.Select(tab, name);
        await RefreshAsync();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Enter in the new-name box applies the same blank-name and CanWrite checks as the Create
    /// button before creating.
    /// </summary>
    private async Task OnNewNameKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter" && _newName.Trim().Length > 0 && CanWrite)
        {
            await CreateAsync();
        }
    }

    /// <summary>
    /// The editor opens pre-filled with the current name. Because _renaming holds a single name,
    /// opening it on another row moves the editor there.
    /// </summary>
    private void StartRename(string name)
    {
        _error = null;
        _renaming = name;
        _renameText = name;
    }

    private void CancelRename()
    {
        _renaming = null;
        _renameText = string.Empty;
    }

    /// <summary>
    /// Reads the old name from _renaming, which is null when no editor is open. The new name is
    /// trimmed, so "  Scouts " is renamed to "Scouts".
    /// </summary>
    private async Task ConfirmRenameAsync()
    {
        var oldName = _renaming;
        if (oldName is null)
        {
            return;
        }

        var newName = _renameText.Trim();
        var tab = _tab;
        await RunAsync(() => Shortlist.Rename(tab, oldName, newName));
        // When the rename fails, the editor stays open with the typed text, next to the error
        // line, so the user can try again.
        if (_error is not null)
        {
            return;
        }

        CancelRename();
        await RefreshAsync();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Enter on a blank name is ignored rather than sent to the service. Escape closes the editor
    /// without writing.
    /// </summary>
    private async Task OnRenameKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            if (_renameText.Trim().Length > 0)
            {
                await ConfirmRenameAsync();
            }
        }
        else if (args.Key == "Escape")
        {
            CancelRename();
        }
    }

    private async Task ConfirmDeleteAsync()
    {
        // The name is taken and cleared first, so the confirm dialog closes whether the delete
        // succeeds or fails.
        var name = _pendingDelete;
        _pendingDelete = null;
        if (name is null)
        {
            return;
        }

        var tab = _tab;
        // Any error is left in _error for the result line. The reread and OnChanged below still
        // run, so the rows show what is actually on disk afterwards.
        await RunAsync(() => Shortlist.Delete(tab, name));

        // A list in use is removed the same way as any other one - see the confirm dialog's text, which
        // says plainly that adding from a grid would start it again empty.
        await RefreshAsync();
        await OnChanged.InvokeAsync();
    }

    /// <summary>Export can be slow, so it carries its own busy state and result line rather than the
    /// instant-reply shape the rest use.</summary>
    private async Task ExportAsync(string name)
    {
        _error = null;
        _notice = null;
        _busy = true;
        try
        {
            // Export runs on the thread pool and returns an outcome. Failed shows the service's
            // error text, and Unchanged means the folder file already matched.
            var result = await Task.Run(() => Shortlist.Export(name));
            if (result.Outcome == ShortlistChange.Failed)
            {
                _error = result.Error;
                // Returning inside try still runs the finally block, so _busy is always reset.
                return;
            }

            // For example, writing 5 players over an existing FM file gives "Exported "Targets" -
            // 5 players - to Targets.fmf in the shortlists folder, keeping FM's own version as
            // .fm-backup."
            _notice = result.Outcome == ShortlistChange.Unchanged
                ? $"\"{name}.fmf\" already held exactly these {Players(result.PlayerCount)}."
                : $"Exported \"{name}\" - {Players(result.PlayerCount)} - to {name}.fmf in the "
                  + $"shortlists folder"
                  + (result.ReplacedFmFile ? ", keeping FM's own version as .fm-backup." : ".");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Import merges into the save's list of the same name rather than replacing it, and says
    /// plainly how many people were left out for not being in this save. Anyone already on the list stays
    /// put.</summary>
    private async Task ImportAsync(string name)
    {
        _error = null;
        _notice = null;
        _busy = true;
        try
        {
            // Returns how many players were added, how many were left out because they are not in
            // this save, and the resulting list's total.
            var merged = await Task.Run(() => Shortlist.Import(name));
            if (merged.Result.Outcome == ShortlistChange.Failed)
            {
                _error = merged.Result.Error;
                return;
            }

            // For example, NotInSave 2 adds " 2 not in this save and left out." to the end of the
            // notice. A value of 0 adds nothing.
            var skipped = merged.NotInSave > 0 ? $" {merged.NotInSave} not in this save and left out." : string.Empty;
            // Added 0 means no new players joined. For example, Added 3 with a total of 10 gives
            // "Imported 3 players from "Targets.fmf" into the save's "Targets" list, now 10
            // players."
            _notice = merged.Added == 0
                ? $"Everyone in \"{name}.fmf\" was already on the save's "
                  + $"\"{name}\" list ({Players(merged.Result.PlayerCount)}).{skipped}"
                : $"Imported {Players(merged.Added)} from \"{name}.fmf\" into the save's "
                  + $"\"{name}\" list, now {Players(merged.Result.PlayerCount)}.{skipped}";
        }
        finally
        {
            _busy = false;
        }

        // Sits after the finally block. On a failed import, the return inside try exits the method
        // after resetting _busy, so OnChanged is raised only when the import went through.
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Gives the singular only for exactly 1. For example, 0 gives "0 players".
    /// </summary>
    private static string Players(int count) => count == 1 ? "1 player" : $"{count} players";

    /// <summary>Runs a write off the render thread; what it returns is the error text, or null when it
    /// went through.</summary>
    private async Task RunAsync(Func<string?> write)
    {
        _notice = null;
        _busy = true;
        try
        {
            _error = await Task.Run(write);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Rename-in-progress and a pending delete live on the component, not the service - if the
    /// modal is dismissed nothing has been written yet, so there is nothing to undo.</summary>
    private Task CloseAsync()
    {
        // The result line is left as it is. It is cleared at the next opening by
        // OnParametersSetAsync.
        CancelRename();
        _pendingDelete = null;
        return OnClose.InvokeAsync();
    }
}
