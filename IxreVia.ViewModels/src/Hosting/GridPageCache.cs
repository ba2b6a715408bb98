/*
 * Caches result pages by career and request, evicting the least recently used. TryGet hits and Add
 * both move an entry to the front of one linked list. Add replaces any entry with the same key and
 * trims from the back past capacity.
 */
using System.Text.Json;
using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Hosting;

public sealed record CareerHandle(string Key, int Generation, string SaveLabel, bool IsReady, string? Unavailable, DateOnly? SaveGameDate = null)
{
    /// <summary>
    /// Compares only Key and Generation, so SaveLabel, readiness and dates are ignored.
    /// </summary>
    public bool IsSameData(CareerHandle other) => other is not null && other.Key == Key && other.Generation == Generation;
}

public sealed class GridPageCache<TPage>(int capacity = 16)
{
    private readonly LinkedList<(string Key, TPage Page)> _pages = new();

    /// <summary>
    /// Serialises by the runtime type, so fields of a derived request count too. For example, Key
    /// "k", Generation 3 and label "s" give "k#3#s|{...}".
    /// </summary>
    public static string KeyFor(CareerHandle career, object request) =>
        $"{career.Key}#{career.Generation}#{career.SaveLabel}|{JsonSerializer.Serialize(request, request.GetType())}";

    public bool TryGet(string key, out TPage page)
    {
        for (var node = _pages.First; node is not null; node = node.Next)
        {
            if (node.Value.Key != key) continue;
            _pages.Remove(node);
            _pages.AddFirst(node);
            page = node.Value.Page;
            return true;
        }
        page = default!;
        return false;
    }

    public void Add(string key, TPage page)
    {
        for (var node = _pages.First; node is not null; node = node.Next)
        {
            if (node.Value.Key != key) continue;
            _pages.Remove(node);
            break;
        }
        _pages.AddFirst((key, page));
        while (_pages.Count > capacity) _pages.RemoveLast();
    }

    public void Clear() => _pages.Clear();
}
