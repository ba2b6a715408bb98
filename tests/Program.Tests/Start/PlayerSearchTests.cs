/*
 * Opens the Blazor player search page in the started app and checks it two ways: as rendered HTML
 * in the first test, and through the renderer's live components in the second. The second test
 * reads the BlazorWebView handler's private renderer and its component table by reflection, finds
 * the PlayerSearch component and its view model, and drives them on the renderer's dispatcher. Its
 * finally block clears the role and closes the filters, returning the shared app to its starting
 * state for later tests.
 */
using System.Collections;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using FMDbApp;
using FMDbApp.Components;
using IxreVia.ViewModels.Players;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Radzen.Blazor;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class PlayerSearchTests(StartedApp app)
{
    [Fact]
    public async Task Player_search_opened_from_home_lists_the_imported_careers_players_with_no_filter_set()
    {
        // The grid's rows, each a name cell, come in a render after the match count's.
        var html = await BlazorPagesTests.OpenAsync(app, AppShell.PlayerSearchRoute, "PlayerSearchPage", html => html.Contains("fm-name-text"));

        // Each name cell's text is pulled out by the regex and HTML-decoded; the career's single
        // player must be the only name.
        Assert.Equal(["Ann Striker"], Regex.Matches(html, "class=\"fm-name-text\">([^<]*)<").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
        Assert.Contains("1 players match at Striker", html);
        // Expects no "Filters (" text on the page.
        Assert.DoesNotContain("Filters (", html);
    }

    [Fact]
    public async Task Picking_another_role_in_the_role_fit_card_gives_the_search_that_role()
    {
        // Waiting for the first name cell ensures the components looked up below have been
        // rendered.
        await BlazorPagesTests.OpenAsync(app, AppShell.PlayerSearchRoute, "PlayerSearchPage", html => html.Contains("fm-name-text"));

        string? picked = null, searched = null;
        await app.OnMain(async () =>
        {
            var view = ((Shell)app.Window.Page!).CurrentPage.GetVisualTreeDescendants().OfType<BlazorWebView>().Single();
            // Both the renderer and its component table are private fields, so they are read by
            // reflection.
            var renderer = (Renderer)view.Handler!.GetType().GetField("renderer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view.Handler)!;
            var components = (IDictionary)typeof(Renderer).GetField("_componentStateById", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(renderer)!;
            // Reads the component table anew on each call, so components rendered after a dispatch
            // are included.
            IEnumerable<object> Shown() => components.Values.Cast<ComponentState>().Select(c => c.Component);
            var search = Shown().OfType<PlayerSearch>().Single();
            // Vm is non-public on the component, so it too is read by reflection.
            var vm = (PlayerSearchViewModel)typeof(PlayerSearch).GetProperty("Vm", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(search)!;
            var scope = vm.Scopes[0];
            try
            {
                // The search has a role and its minimum role fit card is shown in the open filters.
                await renderer.Dispatcher.InvokeAsync(() =>
                {
                    // The first role choice gives the role fit card a starting role to differ
                    // from.
                    vm.SetScopeRoleId(scope, scope.RoleChoices[0].Id);
                    vm.ToggleDedicatedFilter(scope.RoleFitFilterKey);
                    search.OpenFilters();
                });
                // The role fit card is the one string dropdown whose ValueProperty is Key; Single
                // throws unless exactly one is shown.
                var card = Shown().OfType<RadzenDropDown<string>>().Single(d => d.ValueProperty == "Key");
                picked = scope.RoleChoices[1].Id;
                await renderer.Dispatcher.InvokeAsync(() => card.SelectItem(scope.RoleChoices[1]));
                // The scope's role after the pick, which must equal the picked id.
                searched = scope.RoleId;
            }
            finally
            {
                // Runs even when a lookup or the pick throws.
                await renderer.Dispatcher.InvokeAsync(() =>
                {
                    vm.SetScopeRole(scope, null);
                    typeof(PlayerSearch).GetMethod("CloseFilters", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(search, null);
                });
            }
        });

        // A non-null value proves the try block got as far as the pick.
        Assert.NotNull(picked);
        Assert.Equal(picked, searched);
    }
}
