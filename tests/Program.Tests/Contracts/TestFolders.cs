using System.Runtime.CompilerServices;

namespace Program.Tests.Contracts;

/// <summary>
/// Points the user's local application data at a scratch folder before any test runs, so code that
/// keeps its files there (the shared folder config, save backups) never touches the real one.
/// </summary>
internal static class TestFolders
{
    public static string LocalData { get; } = Path.Combine(Path.GetTempPath(), "program-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void RedirectLocalData()
    {
        Directory.CreateDirectory(LocalData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalData);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(LocalData, recursive: true); } catch (IOException) { }
        };
    }

    /// <summary>A fresh empty folder for one test.</summary>
    public static string Scratch()
    {
        var folder = Path.Combine(LocalData, "scratch", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
