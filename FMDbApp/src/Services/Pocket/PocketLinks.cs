using System.Globalization;
using System.Text.Json;
using IxreVia.Contracts.Pocket;
using FMPlugin.Contracts;

namespace FMDbApp.Services.Pocket;

/// <summary>A phone linked to this PC, as the list shows it.</summary>
public sealed record LinkedPhone(string Id, string DeviceName, DateTimeOffset LinkedUtc, DateTimeOffset? LastSeenUtc);

/// <summary>
/// Phones allowed to talk to this PC, and the one-time code a phone trades for one.
/// A link is a per-device secret, not a login, so revoking one is just forgetting its
/// hash here; the phone finds out the next time it calls in.
/// </summary>
public sealed class PocketLinks
{
    /// <summary>How long a code on screen stays valid before the user has to ask for a new one.</summary>
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);

    private readonly string _path = Path.Combine(FmToolsFolders.RootFolder, "pocket", "links.json");
    /// <summary>
    /// This guards _links, _code and _codeExpires, and links.json is only ever written while it is
    /// held.
    /// </summary>
    private readonly Lock _gate = new();
    private List<StoredLink> _links;
    private string? _code;
    private DateTimeOffset _codeExpires;

    public PocketLinks()
    {
        _links = Load();
    }

    /// <summary>Raised when the set changes, so whatever is showing the list can rebuild it.</summary>
    public event EventHandler? Changed;

    /// <summary>What a phone would see labelled as this machine.</summary>
    public static string PcName => DeviceInfo.Current.Name is { Length: > 0 } name ? name : Environment.MachineName;

    public IReadOnlyList<LinkedPhone> Phones
    {
        // A copy is returned, so the caller can enumerate it while links are being added or
        // removed.
        get { lock (_gate) { return _links.Select(l => new LinkedPhone(l.Id, l.DeviceName, l.LinkedUtc, l.LastSeenUtc)).ToList(); } }
    }

    /// <summary>
    /// A six-digit code for another phone to be matched with. Six digits is small enough
    /// to type and large enough that a code left for ten minutes cannot be guessed.
    /// </summary>
    public string NewCode()
    {
        lock (_gate)
        {
            // The upper bound is exclusive, so the value lies in 0 to 999999. "D6" pads it, for
            // example 4071 becomes "004071".
            _code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            _codeExpires = DateTimeOffset.UtcNow + CodeLife;
            return _code;
        }
    }

    public void CloseCode()
    {
        lock (_gate)
        {
            // Once closed, the code fails Pair immediately, whatever its expiry time.
            _code = null;
        }
    }

    /// <summary>Trades a code for a token, or nothing when the code is wrong or out of date.</summary>
    public PocketPairReply? Pair(PocketPairRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string token;
        lock (_gate)
        {
            // A missing code from the phone is compared as an empty string and fails the check.
            // The comparison takes the same time wherever the first differing digit is.
            if (_code is null || DateTimeOffset.UtcNow > _codeExpires || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(_code), System.Text.Encoding.UTF8.GetBytes(request.Code ?? "")))
            {
                return null;
            }
            // The code is cleared before anything else happens, so one code pairs exactly one
            // phone. A repeat request with the same code gets null.
            _code = null;
            // This is 32 random bytes in URL-safe base64 with the padding dropped, which gives 43
            // characters.
            token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string name = string.IsNullOrWhiteSpace(request.DeviceName) ? "Phone" : request.DeviceName.Trim();
            // The device name is cut to 60 characters. The id is 32 hex digits.
            _links.Add(new StoredLink(Guid.NewGuid().ToString("N"), Hash(token), name[..Math.Min(name.Length, 60)], DateTimeOffset.UtcNow, null));
            Save();
        }
        // A pairing is a change to the list the owner is looking at, the same as an
        // unlink, and waiting for the list to be reopened is how it used to go unseen
        Changed?.Invoke(this, EventArgs.Empty);
        return new PocketPairReply(token, PcName);
    }

    /// <summary>True when the token is one that was handed out and has not been taken back.</summary>
    public bool IsLinked(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        string hash = Hash(token);
        lock (_gate)
        {
            int i = _links.FindIndex(l => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(l.TokenHash), System.Text.Encoding.ASCII.GetBytes(hash)));
            if (i < 0)
            {
                return false;
            }
            // Every successful check rewrites links.json to record when the phone was last seen.
            _links[i] = _links[i] with { LastSeenUtc = DateTimeOffset.UtcNow };
            Save();
            return true;
        }
    }

    public void Unlink(string id)
    {
        lock (_gate)
        {
            // An unknown id removes nothing, but the file is still saved and Changed is still
            // raised.
            _links.RemoveAll(l => l.Id == id);
            Save();
        }
        // The event is raised after the gate is released, so handlers never run while holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string Hash(string token) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    private List<StoredLink> Load()
    {
        try
        {
            // A missing file, or one that holds JSON null, starts with no links.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<StoredLink>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (JsonException)
        {
            // A corrupt list loses the pairings rather than refusing to start
            return [];
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string tmp = _path + ".tmp";
        // The list is written to a side file and then moved over the real one, so an interrupted
        // write leaves the previous list readable.
        File.WriteAllText(tmp, JsonSerializer.Serialize(_links, s_json));
        File.Move(tmp, _path, overwrite: true);
    }

    // The token itself is never written down, only the hash of it: this file is enough
    // to tell two links apart and show the list, and not enough to act as either of them.
    private sealed record StoredLink(string Id, string TokenHash, string DeviceName, DateTimeOffset LinkedUtc, DateTimeOffset? LastSeenUtc);

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
}
