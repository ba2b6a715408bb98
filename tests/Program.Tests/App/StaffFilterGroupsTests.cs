/*
 * Renders the staff filter dialog to static HTML with a staff search view model built on test
 * squad data and the services the app registers. It counts the checkboxes against the fixed filter
 * choices plus the range filter options, and it looks for the heading of each of four column
 * groups.
 */
using FMDbApp.Components;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Program.Tests.ViewModels;
using Radzen;

namespace Program.Tests.App;

public class StaffFilterGroupsTests
{
    [Fact]
    public async Task The_add_filter_dialog_lists_every_staff_group_that_holds_a_filterable_column()
    {
        var vm = new StaffSearchViewModel(SquadData.Gateway(), new OpenCareer(), new StaffColumnLayoutStore(new JsonSettings()));
        // The services the app gives its components, as MauiProgram registers them.
        await using var services = new ServiceCollection().AddMauiBlazorWebView().AddRadzenComponents().BuildServiceProvider();
        // HtmlRenderer produces markup without a running app, and its rendering has to run on its
        // Dispatcher, hence InvokeAsync.
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);

        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<StaffFilterAddDialog>(
            ParameterView.FromDictionary(new Dictionary<string, object?> { ["Vm"] = vm }))).ToHtmlString());

        // Every column a range filter can go on is offered once, beside the fixed filters, under its group's heading.
        Assert.Equal(vm.FilterChoices.Count + vm.RangeFilterOptions.Count(), html.Split("type=\"checkbox\"").Length - 1);
        foreach (var group in new[] { StaffColumnGroup.Coaching, StaffColumnGroup.Knowledge, StaffColumnGroup.Medical, StaffColumnGroup.Board })
            Assert.Contains($">{StaffColumns.GroupLabel(group)}</span>", html);
    }
}
