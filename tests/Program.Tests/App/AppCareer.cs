using FMDbApp.Services;
using FMPlayerDbTests;

namespace Program.Tests.App;

/// <summary>A small career file opened the way the app opens one, under its own career id.</summary>
internal static class AppCareer
{
    public static PlayerDatabaseService Open(uint careerId)
    {
        var path = QueryCareer.Create(connection =>
        {
            QueryCareer.Insert(connection, "meta", ("Key", "SaveCareerId"), ("Value", careerId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            QueryCareer.Insert(connection, "meta", ("Key", "SaveName"), ("Value", "Career " + careerId));
            QueryCareer.Player(connection, 1, "A. Player", 24, 120);
        });
        return Open(path);
    }

    /// <summary>The career file at <paramref name="path"/>, opened in a database service of its own.</summary>
    public static PlayerDatabaseService Open(string path)
    {
        var database = new PlayerDatabaseService();
        Assert.True(database.Open(path), database.StatusLine);
        return database;
    }

    /// <summary>A career id no other test uses, so the shared pending-changes folder keeps them apart.</summary>
    public static uint NewId() => (uint)Random.Shared.Next(1_000, int.MaxValue);
}
