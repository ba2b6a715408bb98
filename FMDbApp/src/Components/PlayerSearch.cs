using System;
using System.Linq;
using System.Threading.Tasks;
using Radzen;

namespace FMDbApp.Components;

public partial class PlayerSearch : IDisposable
{
    /// <summary>
    /// The lazy, server-side page: fetches the requested window of rows in the grid's current sort.
    /// </summary>
    private async Task OnLoadDataAsync(LoadDataArgs args)
    {
        var skip = args.Skip ?? 0;
        // A missing page size falls back to 100 rows.
        var take = args.Top ?? 100;
        var sort = args.Sorts?.FirstOrDefault();
        Vm.GridSort = sort?.Property is { Length: > 0 } p && sort.SortOrder is { } o
            ? (p, o == SortOrder.Descending)
            : null;

        // A primed sort order wins exactly once (see `_primedSort`), and only when the rows
        // already held cover the requested first page under the same sort.
        if (_primedSort is { } primed)
        {
            // Cleared before the check, so a primed order that does not match is dropped rather
            // than kept for a later load.
            _primedSort = null;
            if (skip == 0 && take <= _rows.Count
                && primed.Property == (sort?.Property ?? "")
                && primed.Order == sort?.SortOrder)
            {
                _rows = _rows.Take(take).ToList();
                // The count and the portrait prefetch stay as they were, since nothing new was
                // fetched.
                return;
            }
        }

        var (rows, count) = await Vm.LoadPageAsync(skip, take, sort?.Property, sort?.SortOrder == SortOrder.Descending);
        _rows = rows.ToList();
        _count = count;

        // Tell the host the new row count.
        Host?.CountChanged?.Invoke(count);

        // The new rows' portraits.
        FacePrefetch.PageShown(_rows);

        await Task.Yield();
    }
}
