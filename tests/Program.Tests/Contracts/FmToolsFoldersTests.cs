/*
 * Checks the order in which FmToolsFolders resolves the captured-portraits folder: an environment
 * variable first, then a captured-portraits line in the shared config file, then a folder under
 * RootFolder.
 */
using FMPlugin.Contracts;

namespace Program.Tests.Contracts;

public class FmToolsFoldersTests
{
    [Fact]
    public void A_folder_comes_from_the_environment_then_the_config_then_the_default()
    {
        const string variable = "FM26TOOLS_CAPTURED_PORTRAITS_FOLDER";
        var fromConfig = Path.Combine(TestFolders.Scratch(), "from-config");
        var fromEnvironment = Path.Combine(TestFolders.Scratch(), "from-environment");
        Directory.CreateDirectory(FmToolsFolders.RootFolder);
        try
        {
            File.WriteAllText(FmToolsFolders.ConfigPath, $"# shared folders\ncaptured-portraits={fromConfig}\n");
            Environment.SetEnvironmentVariable(variable, fromEnvironment);
            // UseGameForThisProcess is called after each change so the folder is resolved again
            // from the new environment and config.
            FmToolsFolders.UseGameForThisProcess(FmGame.Default);
            Assert.Equal(fromEnvironment, FmToolsFolders.CapturedPortraitsFolder);

            Environment.SetEnvironmentVariable(variable, null);
            FmToolsFolders.UseGameForThisProcess(FmGame.Default);
            Assert.Equal(fromConfig, FmToolsFolders.CapturedPortraitsFolder);

            File.Delete(FmToolsFolders.ConfigPath);
            FmToolsFolders.UseGameForThisProcess(FmGame.Default);
            Assert.Equal(Path.Combine(FmToolsFolders.RootFolder, "CapturedPortraits"), FmToolsFolders.CapturedPortraitsFolder);
        }
        finally
        {
            // The variable and the config file are process-wide, so clearing them here keeps this
            // test from changing the folders other tests see.
            Environment.SetEnvironmentVariable(variable, null);
            File.Delete(FmToolsFolders.ConfigPath);
        }
    }
}
