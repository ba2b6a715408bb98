/*
 * Round-trips a nested key-values config through KeyValues.Parse, Set and Write.
 */
using FMMiniLoader.Installer;

namespace Program.Tests.Contracts;

public class KeyValuesTests
{
    [Fact]
    public void A_steam_config_reads_changes_and_reads_back()
    {
        const string text = """
            "UserLocalConfigStore"
            {
                // a comment the writer drops
                "Software"
                {
                    "Valve" { "Steam" { "apps" { "3551340" { "LaunchOptions"  "-windowed" "LastPlayed" "1700000000" } } } }
                }
                bare  value
            }
            """;
        var root = KeyValues.Parse(text);
        // Child lookup ignores case, so the lowercase root name finds UserLocalConfigStore; nested
        // braces on one line and an unquoted key-value pair parse as well.
        var app = root.Child("userlocalconfigstore").Child("Software").Child("Valve").Child("Steam").Child("apps").Child("3551340");
        Assert.Equal("-windowed", app.Value("LaunchOptions"));
        Assert.Equal("value", root.Child("UserLocalConfigStore").Value("bare"));

        app.Set("LaunchOptions", "\"C:\\Games\\FM\\launch.sh\" %command%");
        app.Set("Added", "tab\there");

        // Values containing quotes, backslashes and a tab survive Write then Parse, and the
        // untouched LastPlayed keeps its value.
        var again = KeyValues.Parse(root.Write()).Child("UserLocalConfigStore").Child("Software").Child("Valve").Child("Steam").Child("apps").Child("3551340");
        Assert.Equal("\"C:\\Games\\FM\\launch.sh\" %command%", again.Value("LaunchOptions"));
        Assert.Equal("tab\there", again.Value("Added"));
        Assert.Equal("1700000000", again.Value("LastPlayed"));
    }
}
