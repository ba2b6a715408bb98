using System.Text.Json;
using IxreVia.Application.Players;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Holiday;
using IxreVia.Contracts.Pocket;
using IxreVia.Contracts.Shortlists;
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;
using FMDatabase;
using FMDbApp.Services.Pass;
using FMPlayerDb;
using FMPlayerDb.Pages;
using FMPlugin.Contracts;
using FMReader.Models;
using Huddle.Server;
using Huddle.Server.Models;
using Microsoft.Extensions.DependencyInjection;

namespace FMDbApp.Services.Pocket;

/// <summary>
/// The app's door for the phone. Only careers that can be found are served, and every route but
/// pairing checks the phone's token first.
/// </summary>
public static class PocketServer
{
    public static bool Offered { get; } = true;

    /// <summary>
    /// Web defaults use camelCase names and match properties case-insensitively. Bodies are read
    /// and replies written with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static IServiceCollection AddPocketServer(this IServiceCollection services)
    {
        services.AddSingleton<PocketLinks>();
        services.AddSingleton<PocketCareers>();
        services.AddSingleton<PocketNotifier>();
        services.AddSingleton<PocketPlanReloader>();

        services.AddHuddle("ixrevia-pocket")
            .AddMessaging()
            .Server.AddHttpApi()
            // Pairing proves the token, and everything else checks it.
            .MapPost("/pocket/pair", PairAsync)
            .MapGet("/pocket/careers", c => Linked(c, CareersAsync))
            .MapGet("/pocket/careers/copy", c => Linked(c, CopyAsync))
            .MapGet("/pocket/careers/documents", c => Linked(c, DocumentsAsync))
            .MapPost("/pocket/careers/documents/sync", c => Linked(c, DocumentsSyncAsync))
            .MapGet("/pocket/careers/holiday", c => Linked(c, HolidayAsync))
            .MapPost("/pocket/shortlists/sync", c => Linked(c, ShortlistSyncAsync))
            .MapPost("/pocket/faces", c => Linked(c, FacesAsync))
            .Server.Build();

        return services;
    }

    // —— Routes ——

    private static Task<ResponseInformation> PairAsync(RequestContext context)
    {
        // A missing or unreadable body is answered like a refused pairing, with Unauthorized
        // rather than BadRequest.
        var request = Read<PocketPairRequest>(context);
        var links = context.ServiceProvider.GetRequiredService<PocketLinks>();
        var reply = request is null ? null : links.Pair(request);
        return Task.FromResult(reply is null
            ? Status(System.Net.HttpStatusCode.Unauthorized)
            : Results.Ok(reply));
    }

    private static Task<ResponseInformation> CareersAsync(RequestContext context)
    {
        var careers = context.ServiceProvider.GetRequiredService<PocketCareers>();
        var pass = context.ServiceProvider.GetRequiredService<EntitlementService>().PassToken;
        var dto = new PocketCareerListDto(
            PocketLinks.PcName, [.. careers.List().Select(c => c.Info)], pass);
        return Task.FromResult(Results.Ok(dto));
    }

    /// <summary>
    /// The career's file itself. Honours the resume offset, so a dropped connection continues rather
    /// than restarting.
    /// </summary>
    private static async Task<ResponseInformation> CopyAsync(RequestContext context)
    {
        var careers = context.ServiceProvider.GetRequiredService<PocketCareers>();
        if (careers.Find(context.Request.QueryString.GetValueOrDefault("key")) is not { } found)
            return Status(System.Net.HttpStatusCode.NotFound);

        // The file streamed is the one CopyAsync returns, not found.Path itself.
        var file = await careers.CopyAsync(found.Path, context.Aborted);
        // A missing or unparsable offset means 0. The invariant culture keeps the phone's locale
        // out of the parse.
        var offset = long.TryParse(context.Request.QueryString.GetValueOrDefault("offset"),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var o) ? o : 0;
        var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 81920, useAsync: true);
        // Out-of-range offsets are clamped. On a 1,500-byte file, -5 becomes 0, and 2,000 becomes
        // 1,500, which sends nothing.
        stream.Position = Math.Clamp(offset, 0, stream.Length);
        // Only the bytes left are sent. On a 1,500-byte file with offset 400, that is 1,100.
        return Results.Stream(stream, "application/octet-stream", stream.Length - stream.Position);
    }

    /// <summary>
    /// The pages' own filed plans for one career, so a reinstall on the phone does not start with
    /// nothing held.
    /// </summary>
    private static async Task<ResponseInformation> DocumentsAsync(RequestContext context)
    {
        var key = context.Request.QueryString.GetValueOrDefault("key");
        return string.IsNullOrEmpty(key)
            || context.ServiceProvider.GetRequiredService<PocketCareers>().Find(key) is not { } found
            ? Status(System.Net.HttpStatusCode.NotFound)
            : Results.Ok(await DocumentsOfAsync(
                context.ServiceProvider.GetRequiredService<IPageStateStore>(),
                key, found.Path, context.Aborted));
    }

    /// <summary>
    /// Files back what the phone has changed, and answers with the career's documents as they now
    /// stand. What it sent is taken only where the document still holds what the phone was given;
    /// otherwise it comes back as a conflict, so a change that cannot be taken is answered rather
    /// than dropped.
    /// </summary>
    private static async Task<ResponseInformation> DocumentsSyncAsync(RequestContext context)
    {
        var request = Read<PocketDocumentsSyncRequest>(context);
        // A missing body, an empty key or an unknown career all answer NotFound.
        if (request is not { Key.Length: > 0 }
            || context.ServiceProvider.GetRequiredService<PocketCareers>().Find(request.Key) is not { } found)
            return Status(System.Net.HttpStatusCode.NotFound);

        var store = context.ServiceProvider.GetRequiredService<IPageStateStore>();
        var key = request.Key;
        var ct = context.Aborted;
        var taken = new List<string>();
        var conflicts = new List<string>();
        // Taken adds a name before its save runs, so if a save throws, the last taken name is
        // always the document that failed. Documents after it in this request are not tried and
        // land in neither list.
        try
        {
            if (request.SquadPlanner is { } squadEdit)
            {
                var current = await store.SquadPlannerAsync(key, ct);
                // The version read just now goes with the save, so the store can refuse it if the
                // desktop filed in between.
                if (Taken(squadEdit, current.Json, "Squad Planner", taken, conflicts))
                    await store.SaveSquadPlannerAsync(key,
                        new SaveSquadPlannerStateRequest(squadEdit.Json, current.Version), ct);
            }
            if (request.StaffPlanner is { } staffEdit)
            {
                var current = await store.StaffPlannerAsync(key, ct);
                if (Taken(staffEdit, current.Json, "Staff Planner", taken, conflicts))
                    await store.SaveStaffPlannerAsync(key,
                        new SaveStaffPlannerStateRequest(staffEdit.Json, current.Version), ct);
            }
            if (request.Ambitions is { } ambitionsEdit)
            {
                var current = await store.AmbitionsAsync(key, ct);
                // Ambitions carry no version, so only the hash check in Taken guards against a
                // lost update here.
                if (Taken(ambitionsEdit, current, "Ambitions", taken, conflicts))
                    await store.SaveAmbitionsAsync(key, ambitionsEdit.Json, ct);
            }
        }
        catch (GatewayException ex) when (ex.IsConflict && taken.Count > 0)
        {
            // Each page files with the version it just read, so only the desktop writing at the same
            // moment can be ahead of it — and that ends the attempt rather than the phone's answer.
            // What was already taken stays taken.
            conflicts.Add(taken[^1]);
            taken.RemoveAt(taken.Count - 1);
        }
        // Only documents actually filed make the pages read again.
        if (taken.Count > 0)
            context.ServiceProvider.GetRequiredService<PocketPlanReloader>().Reload(key, taken);
        // The documents are read again after the writes, so the phone gets what is stored now,
        // including anything the desktop filed meanwhile.
        return Results.Ok(new PocketDocumentsSyncReply(
            await DocumentsOfAsync(store, key, found.Path, ct), taken, conflicts));
    }

    private static async Task<PocketCareerDocumentsDto> DocumentsOfAsync(
        IPageStateStore store, string key, string careerPath, CancellationToken ct)
    {
        var squad = await store.SquadPlannerAsync(key, ct);
        var staff = await store.StaffPlannerAsync(key, ct);
        var ambitions = await store.AmbitionsAsync(key, ct);
        // The filed holiday as data, or nothing when none was filed (SavePageDocumentsService.FiledHoliday).
        var holidayJson = SavePageDocumentsService.FiledHoliday(careerPath) is { } holiday
            ? JsonSerializer.Serialize(HolidayWorldDtoMapper.ToDto(holiday.Document), Web)
            : null;
        return new PocketCareerDocumentsDto(
            JsonSerializer.Serialize(squad, Web),
            JsonSerializer.Serialize(staff, Web),
            ambitions, holidayJson,
            // The identified traits, carried along so the phone can name them.
            [.. TraitNames.Identified.Select(t => new TraitOptionDto(t.Bit, t.Name))]);
    }

    /// <summary>
    /// The filed holiday alone, for one career.
    /// </summary>
    private static Task<ResponseInformation> HolidayAsync(RequestContext context)
    {
        var key = context.Request.QueryString.GetValueOrDefault("key");
        if (string.IsNullOrEmpty(key) || context.ServiceProvider.GetRequiredService<PocketCareers>().Find(key) is not { } found)
            return Task.FromResult(Status(System.Net.HttpStatusCode.NotFound));

        // A career with nothing filed for Holiday answers NotFound.
        var holiday = SavePageDocumentsService.FiledHoliday(found.Path);
        return Task.FromResult(holiday is null
            ? Status(System.Net.HttpStatusCode.NotFound)
            : Results.Ok(JsonSerializer.Serialize(HolidayWorldDtoMapper.ToDto(holiday.Document), Web)));
    }

    /// <summary>
    /// The phone's shortlist changes. Per install rather than per career.
    /// </summary>
    private static Task<ResponseInformation> ShortlistSyncAsync(RequestContext context)
    {
        var request = Read<PocketShortlistSyncRequest>(context);
        // Unlike the other routes, a bad body here answers BadRequest.
        if (request is null)
            return Task.FromResult(Results.BadRequest());

        var shortlists = context.ServiceProvider.GetRequiredService<ShortlistService>();
        // The file sits under the tools root rather than in a career, so it is shared by every
        // career.
        var locations = Path.Combine(FmToolsFolders.RootFolder, "pocket", "shortlist-links.json");
        return Task.FromResult(Results.Ok(new PocketShortlistInbox(shortlists.Catalog, locations).Apply(request)));
    }

    /// <summary>
    /// Faces for the players the phone asks about, at most thirty a request; with nothing to draw
    /// them with, the answer says so — see FMDbApp.Services.Pass.RemoteFacePortraits.
    /// </summary>
    private static async Task<ResponseInformation> FacesAsync(RequestContext context)
    {
        // A missing or unreadable body, or a null player list, gives BadRequest.
        if (Read<PocketFacesRequest>(context)?.Players is not { } subjects)
            return Results.BadRequest();

        var faces = context.ServiceProvider.GetRequiredService<RemoteFacePortraits>();
        // The answer is still Ok, with the flag false, so the phone can tell "cannot draw" from
        // "no faces found".
        if (!faces.CanDrawAny)
            return Results.Ok(new PocketFacesDto(false, []));

        // Players past the thirtieth are dropped without notice, and the order of the rest is
        // kept.
        var players = subjects.Take(30).Select(s => PlayerRowMapper.ToFoundPlayer(s.ToRow())).ToList();
        var portraits = await faces.PortraitsAsync(players, "any", context.Aborted);
        var drawn = new List<PocketFaceDto>();
        // The index pairs each portrait with its player. subjects[i] matches players[i] because
        // Take and Select keep order. The bound on both counts guards against fewer portraits than
        // players.
        for (var i = 0; i < players.Count && i < portraits.Count; i++)
            if (portraits[i] is { } png)
                drawn.Add(new PocketFaceDto(subjects[i].UniqueId, png));
        return Results.Ok(new PocketFacesDto(true, drawn));
    }

    /// <summary>
    /// Confirms the token before any data route runs — so the link exactly as pairing recorded it is
    /// what guards everything else, with no second list of linked phones to keep straight.
    /// </summary>
    private static Task<ResponseInformation> Linked(
        RequestContext context, Func<RequestContext, Task<ResponseInformation>> handler)
    {
        // The header name is matched ignoring case. A missing header yields the default value,
        // which IsLinked then judges.
        var token = context.Request.Headers.FirstOrDefault(h =>
            string.Equals(h.Key, "X-Pocket-Token", StringComparison.OrdinalIgnoreCase)).Value;
        if (!context.ServiceProvider.GetRequiredService<PocketLinks>().IsLinked(token))
            return Task.FromResult(Status(System.Net.HttpStatusCode.Unauthorized));

        return handler(context);
    }

    /// <summary>
    /// A bad body is the caller's and not ours, so it reads as nothing rather than failing the request.
    /// </summary>
    private static T? Read<T>(RequestContext context) where T : class
    {
        try
        {
            // A blank body reads as nothing without being parsed.
            return string.IsNullOrWhiteSpace(context.Request.Body)
                ? null
                : JsonSerializer.Deserialize<T>(context.Request.Body, Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static ResponseInformation Status(System.Net.HttpStatusCode code) =>
        new(code, string.Empty, string.Empty);

    /// <summary>
    /// Accepts the phone's edit only when the document is still what it was edited from; otherwise the
    /// name is kept as a conflict rather than reaching the store as a lost update. An edit that changes
    /// nothing is neither.
    /// </summary>
    private static bool Taken(
        PocketDocumentEdit edit, string current, string name,
        List<string> taken, List<string> conflicts)
    {
        // The hash is checked before equality, so an edit from an older base is a conflict even
        // when its JSON matches what is stored now.
        if (edit.BaseHash != PocketDocuments.Hash(current))
        {
            conflicts.Add(name);
            return false;
        }
        // An unchanged document is not saved and lands in neither list, so the pages are not asked
        // to read it again.
        if (edit.Json == current) return false;
        taken.Add(name);
        return true;
    }
}
