/*
 * Runs a separate helper executable and talks to it over redirected stdin and stdout, one JSON
 * object per line. Find picks the executable from an environment variable or from an application
 * bundle path. RunAsync sends one job message, then reads replies until stdout closes, routing
 * each by its type to progress, derived-model and projection callbacks. Projection answers and the
 * core-done step run on background tasks that share one stdin write gate. ReadHolidayAsync is a
 * simpler single-request exchange that closes stdin after the job. Both methods keep about 16,000
 * characters of stderr and turn a missing result into an exception carrying the helper's error
 * text or that stderr.
 */
namespace FMPlayerDb.Ingest;

using IxreVia.Contracts.Import;
using FMPlayerDb.Decode;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

// A client for the out-of-process build helper (IxreViaBuildHelper.app).
// The parent runs the helper with a private stdio protocol of JSON lines: a start
// message goes in; progress, derived-model and projection messages come out, with
// projection replies and a continue message after the core stage sent back; the
// finished core result (and the page rows) come out last.

/// <summary>A client for the build helper. Holds only the helper's path and is
/// stateless otherwise, so one instance serves every build.</summary>
public sealed class BuildHelperClient
{
    private readonly string _helperPath;

    /// <summary>The variable that overrides discovery, for development and testing:
    /// a path runs that helper executable, and "off" disables the helper.</summary>
    public const string SwitchVariable = "FM26TOOLS_BUILD_HELPER";

    /// <summary>Creates a client that runs the helper at the given path.</summary>
    public BuildHelperClient(string helperPath) => _helperPath = helperPath;

    /// Finds the helper for the build: the switch variable, then the helper
    /// bundled inside the running application, then none. "off" disables it.
    public static BuildHelperClient? Find(string? bundlePath)
    {
        // Read once; an unset variable gives null, which fails both switch checks and falls
        // through to the bundle lookup.
        var switchValue = Environment.GetEnvironmentVariable(SwitchVariable);
        // The off check comes first, so off wins even when the bundle contains a helper; case is
        // ignored, so OFF also disables it.
        if (string.Equals(switchValue, "off", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A value that is neither off nor an existing file, such as a mistyped path, is ignored
        // rather than reported, and discovery goes on to the bundle.
        if (!string.IsNullOrWhiteSpace(switchValue) && File.Exists(switchValue))
        {
            return new BuildHelperClient(switchValue);
        }

        if (bundlePath is null)
        {
            return null;
        }

        // Builds the fixed location of the helper binary under the bundle's Contents/Helpers
        // folder; a missing file gives null, the same as having no bundle.
        var helper = Path.Combine(bundlePath, "Contents", "Helpers",
            "IxreViaBuildHelper.app", "Contents", "MacOS", "IxreVia.BuildHelper");
        return File.Exists(helper) ? new BuildHelperClient(helper) : null;
    }

    /// <summary>The helper's path, for diagnostics.</summary>
    public string HelperPath => _helperPath;

    /// <summary>
    /// Runs the core analysis out of process. Progress reports are passed to
    /// <paramref name="progress"/>; cancelling the token asks the helper to stop
    /// and throws <see cref="OperationCanceledException"/>. Throws when the helper
    /// produces no result.
    /// </summary>
    public async Task<(DecodedCoreResult Core, string Summary, string? Pages)> RunAsync(
        DecodedCoreJob job,
        bool derive,
        bool pages,
        IProgress<BuildProgress>? progress,
        Action<string, string, double, bool, bool>? derived,
        Func<JsonElement, CancellationToken, Task<JsonElement>>? project,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task>? afterCore = null)
    {
        // Redirection requires the shell to be off; stdin omits the byte-order mark so the first
        // JSON line the helper reads starts with its opening brace.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(_helperPath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                // UTF-8 without a byte-order mark.
                StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                StandardOutputEncoding = Encoding.UTF8,
            },
        };
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            // The handler runs on another thread while this method reads stdout, so the builder is
            // locked here and again when it is read after exit.
            lock (errors)
            {
                // Appending stops once the text reaches 16,000 characters, which bounds memory for
                // a chatty helper; the line that crosses the limit is still kept whole.
                if (errors.Length < 16_000)
                {
                    errors.AppendLine(e.Data);
                }
            }
        };

        if (!process.Start())
        {
            throw new InvalidOperationException($"The build helper did not start ({_helperPath}).");
        }

        // Stderr is drained asynchronously right after start, so the helper cannot stall on a full
        // stderr pipe while this method waits on stdout.
        process.BeginErrorReadLine();

        var input = process.StandardInput;

        // Projection replies, the continue message and cancellation can overlap.
        // Serialise the shared stdin writes without blocking stdout processing.
        var inputGate = new SemaphoreSlim(1, 1);
        // Every write goes through here: the gate is awaited with no token so a cancel message can
        // still be sent after cancellation, and an IOException from a closed pipe is swallowed.
        async Task SendAsync(BuildHelperMessage message)
        {
            var line = JsonSerializer.Serialize(message, BuildHelperJson.Default.BuildHelperMessage);
            await inputGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                await input.WriteLineAsync(line).ConfigureAwait(false);
                await input.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The helper has already exited; process.WaitForExit reports why.
            }
            finally
            {
                inputGate.Release();
            }
        }

        // The job message is sent once, before anything else; it tells the helper whether to
        // derive, whether projections can be answered (true only when a projector was passed),
        // whether to return pages, and the current culture name.
        await SendAsync(new BuildHelperMessage(
            Type: "job", Id: 0, Stage: null, Detail: null, Fraction: 0, Finished: false,
            Waiting: false, Payload: null, Job: new(job, derive, project is not null, pages, CultureInfo.CurrentCulture.Name), Core: null,
            Text: null, Pages: null)).ConfigureAwait(false);

        // Projections run as background tasks, their replies sent as each
        // finishes, and one that fails is answered as unavailable rather than
        // left pending.
        var projectionTasks = new ConcurrentBag<Task>();
        // On cancellation a cancel message is sent without awaiting, then the helper gets five
        // seconds to stop before its whole process tree is killed; either way stdout closes and
        // the read loop below ends.
        using var cancelRegistration = cancellationToken.Register(() =>
        {
            _ = SendAsync(new BuildHelperMessage(
                Type: "cancel", Id: 0, Stage: null, Detail: null, Fraction: 0, Finished: false,
                Waiting: false, Payload: null, Job: null, Core: null, Text: null, Pages: null));
            _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
            {
                try
                {
                    // An InvalidOperationException here, as when the process has already gone, is
                    // ignored.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }, TaskScheduler.Default);
        });

        // Filled from done and error messages; a later message of the same type overwrites an
        // earlier one.
        DecodedCoreResult? result = null;
        string? summary = null;
        string? pageRows = null;
        string? fatal = null;
        // Answers one projection request by its id; any failure, including a missing projector or
        // a cancelled projection, becomes an unavailable reply carrying the exception message, so
        // a reply is sent for each request id.
        async Task AnswerProjectionAsync(JsonElement request, int id)
        {
            try
            {
                if (project is null)
                {
                    throw new InvalidOperationException("no projector");
                }

                var projected = await project(request, cancellationToken).ConfigureAwait(false);
                await SendAsync(new BuildHelperMessage(
                    Type: "projected", Id: id, Stage: null, Detail: null, Fraction: 0, Finished: false,
                    Waiting: false, Payload: projected, Job: null, Core: null, Text: null, Pages: null))
                    .ConfigureAwait(false);
            }
            catch (Exception error)
            {
                await SendAsync(new BuildHelperMessage(
                    Type: "unavailable", Id: id, Stage: null, Detail: null, Fraction: 0, Finished: false,
                    Waiting: false, Payload: null, Job: null, Core: null, Text: error.Message, Pages: null))
                    .ConfigureAwait(false);
            }
        }

        string? line;
        // Reading ends when the helper closes stdout; projections and the core-done step go to the
        // thread pool so this loop keeps reading while they run.
        while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            // Lines not starting with a brace, such as stray log output, and lines that fail to
            // parse are skipped rather than treated as errors.
            if (line.Length == 0 || line[0] != '{')
            {
                continue;
            }

            BuildHelperMessage? message;
            try
            {
                message = JsonSerializer.Deserialize(line, BuildHelperJson.Default.BuildHelperMessage);
            }
            catch (JsonException)
            {
                continue;
            }

            // A null message or an unknown type does nothing; progress and derived messages are
            // dropped when no callback was supplied, and a project message without a payload is
            // ignored.
            switch (message?.Type)
            {
                case "progress" when progress is not null:
                    progress.Report(new BuildProgress(message.Stage ?? "", message.Detail ?? "", message.Fraction));
                    break;
                case "derived" when derived is not null:
                    // Passes stage, detail, fraction, finished and waiting in that order, with
                    // missing strings replaced by empty ones.
                    derived(message.Stage ?? "", message.Detail ?? "", message.Fraction,
                        message.Finished, message.Waiting);
                    break;
                case "project" when message.Payload is { } request:
                    // The id ties the reply to this request, since replies go back in whatever
                    // order the projections finish.
                    var messageId = message.Id;
                    projectionTasks.Add(Task.Run(() => AnswerProjectionAsync(request, messageId), CancellationToken.None));
                    break;
                case "core-done":
                    // Without an afterCore callback the continue message is sent at once; with
                    // one, it is sent after the callback ends, even if it throws, so the helper is
                    // released either way while the callback's exception surfaces from the WhenAll
                    // below.
                    var afterCoreSender = afterCore ?? (_ => Task.CompletedTask);
                    var coreTask = Task.Run(async () =>
                    {
                        try
                        {
                            await afterCoreSender(cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            await SendAsync(new BuildHelperMessage(
                                Type: "continue", Id: 0, Stage: null, Detail: null, Fraction: 0, Finished: false,
                                Waiting: false, Payload: null, Job: null, Core: null, Text: null, Pages: null)).ConfigureAwait(false);
                        }
                    }, CancellationToken.None);
                    projectionTasks.Add(coreTask);
                    break;
                case "done":
                    // Pages stays null when the helper sends none, matching the nullable third
                    // item of the result.
                    result = message.Core;
                    summary = message.Text;
                    pageRows = message.Pages;
                    break;
                case "error":
                    fatal = message.Text;
                    break;
            }
        }

        // Background tasks are awaited only after the process exits, so an exception from
        // afterCore propagates from WhenAll before the cancellation check, and a cancelled build
        // otherwise throws OperationCanceledException rather than the failure message.
        await process.WaitForExitAsync().ConfigureAwait(false);
        await Task.WhenAll(projectionTasks).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // No result means no done message arrived; the helper's error text is preferred over
        // stderr, and TrimEnd drops the trailing colon and space when both are empty, so exit code
        // 1 with no output reads "The build helper failed (exit 1)".
        if (result is null)
        {
            string diagnostics;
            lock (errors)
            {
                diagnostics = errors.ToString().Trim();
            }

            throw new InvalidOperationException(
                $"The build helper failed (exit {process.ExitCode}): {fatal ?? diagnostics}".TrimEnd(':', ' '));
        }

        return (result, summary!, pageRows);
    }

    /// <summary>
    /// Reads the Holiday View outcome of one save through the helper and returns
    /// the text of its result.
    /// </summary>
    public async Task<string> ReadHolidayAsync(HolidayHelperJob job, CancellationToken cancellationToken)
    {
        // Same process setup as RunAsync, but only a single job message carrying the Holiday
        // payload goes in, and stdin is closed right after it, so the helper sees end of input
        // after the request.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(_helperPath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                StandardOutputEncoding = Encoding.UTF8,
            },
        };
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            lock (errors)
            {
                if (errors.Length < 16_000)
                {
                    errors.AppendLine(e.Data);
                }
            }
        };
        if (!process.Start())
        {
            throw new InvalidOperationException($"The build helper did not start ({_helperPath}).");
        }

        process.BeginErrorReadLine();

        // Stdin is closed after the job, so cancellation kills the process tree directly instead
        // of sending a cancel message and waiting.
        using var cancelRegistration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }
        });

        // An IOException while writing, as from a helper that exited early, is ignored; the exit
        // code and stderr then explain the failure below.
        try
        {
            var start = JsonSerializer.Serialize(new BuildHelperMessage(
                Type: "job", Id: 0, Stage: null, Detail: null, Fraction: 0, Finished: false,
                Waiting: false, Payload: null, Job: null, Core: null, Text: null, Pages: null, Holiday: job),
                BuildHelperJson.Default.BuildHelperMessage);
            await process.StandardInput.WriteLineAsync(start).ConfigureAwait(false);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
        }

        string? value = null;
        string? fatal = null;
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            if (line.Length == 0 || line[0] != '{')
            {
                continue;
            }

            BuildHelperMessage? message;
            try
            {
                message = JsonSerializer.Deserialize(line, BuildHelperJson.Default.BuildHelperMessage);
            }
            catch (JsonException)
            {
                continue;
            }

            // Only done and error are used here; any other type, such as progress, is skipped.
            switch (message?.Type)
            {
                case "done":
                    value = message.Text;
                    break;
                case "error":
                    fatal = message.Text;
                    break;
            }
        }

        await process.WaitForExitAsync().ConfigureAwait(false);
        // Cancellation is checked after the killed process exits, so a cancelled read throws
        // OperationCanceledException rather than the failure below.
        cancellationToken.ThrowIfCancellationRequested();
        if (value is null)
        {
            string diagnostics;
            lock (errors)
            {
                diagnostics = errors.ToString().Trim();
            }

            // The message prefers the helper's error text over stderr; with neither, exit code 2
            // gives "The build helper's Holiday View read failed (exit 2)" after the trailing
            // colon and space are trimmed.
            throw new InvalidOperationException(
                $"The build helper's Holiday View read failed (exit {process.ExitCode}): {fatal ?? diagnostics}".TrimEnd(':', ' '));
        }

        return value;
    }
}
