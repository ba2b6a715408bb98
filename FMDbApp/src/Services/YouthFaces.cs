using System.Globalization;
using IxreVia.Application.Players;
using IxreVia.ViewModels.Squad;
using FMDbApp.Services.Pass;
using FMReader.Models;
using FMTools.Graphics;

namespace FMDbApp.Services;

/// <summary>
/// Supplies the "Face" column with a head and shoulders per player. A player whose
/// face already exists locally reuses it; the rest are drawn together in one call,
/// so the drawing considers the whole group instead of one player at a time.
/// </summary>
public sealed class YouthFaces
{
    private readonly PlayerPortraitResolver _portraits;
    private readonly RemoteFacePortraits _faces;

    public YouthFaces(PlayerPortraitResolver portraits, RemoteFacePortraits faces)
    {
        _portraits = portraits;
        _faces = faces;
    }

    public bool CanDrawAny => _faces.CanDrawAny;

    /// <summary>Portraits keyed by player unique id.</summary>
    public Task<IReadOnlyDictionary<long, byte[]>> LoadAsync(IReadOnlyList<SquadPlannerPlayer> players)
    {
        // When nothing can be drawn, or nobody is asked for, an empty map comes back without
        // starting a background task.
        if (!_faces.CanDrawAny || players.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<long, byte[]>>(new Dictionary<long, byte[]>());
        }
        return Task.Run<IReadOnlyDictionary<long, byte[]>>(async () =>
        {
            Dictionary<long, byte[]> found = new();
            List<FoundPlayer> toDraw = new();
            foreach (SquadPlannerPlayer candidate in players)
            {
                // Saved portraits are looked up by the unique id written with the invariant
                // culture, so the key does not depend on the machine's culture settings.
                PlayerPortrait? local = _portraits.Resolve(candidate.UniqueId.ToString(CultureInfo.InvariantCulture));
                if (local is not null && local.Png is { Length: > 0 })
                {
                    found[candidate.UniqueId] = local.Png;
                    continue;
                }
                toDraw.Add(PlayerRowMapper.ToFoundPlayer(candidate.Row));
            }
            if (toDraw.Count > 0)
            {
                // The result is read by position, with one entry per player in toDraw in the same
                // order. A null or empty entry leaves that player without a face.
                IReadOnlyList<byte[]?> drawn = await _faces.PortraitsAsync(toDraw, "any");
                for (int i = 0; i < toDraw.Count; i++)
                {
                    // The map key is parsed back from the found player's text id. A player whose
                    // id does not parse is left out rather than stored under a wrong key.
                    if (drawn[i] is { Length: > 0 } png && long.TryParse(toDraw[i].UniqueId, out long id))
                    {
                        found[id] = png;
                    }
                }
            }
            return found;
        });
    }
}
