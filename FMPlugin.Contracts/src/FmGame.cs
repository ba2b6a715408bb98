using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// One Football Manager title and everything that differs between titles.
    /// </summary>
    public sealed class FmGame
    {
        /// <summary>
        /// Only membership matters here, not order. Fm26, Fm27 and All below are initialised in
        /// textual order, so All must stay after the two titles or it would hold nulls.
        /// </summary>
        private readonly SaveWrite[] _verifiedSaveWrites;

        private FmGame(int edition, params SaveWrite[] verifiedSaveWrites)
        {
            Edition = edition;
            _verifiedSaveWrites = verifiedSaveWrites;
        }

        /// <summary>
        /// Used where a game is required and none has been worked out.
        /// </summary>
        public static FmGame Default => Fm26;

        /// <summary>The edition number, such as 26 or 27.</summary>
        public int Edition { get; }

        /// <summary>The title as it is advertised, such as "Football Manager 27".</summary>
        public string Name => "Football Manager " + Edition;

        /// <summary>The short form used in folder names and configuration keys, such as "FM27".</summary>
        public string ShortName => "FM" + Edition;

        /// <summary>
        /// Whether a save write has been verified against this title.
        /// </summary>
        public bool IsSaveWriteVerified(SaveWrite write)
            => Array.IndexOf(_verifiedSaveWrites, write) >= 0;

        /// <summary>
        /// Whether every save write has been verified against this title.
        /// </summary>
        public bool SaveWritesVerified => Enum.GetValues(typeof(SaveWrite)).Cast<SaveWrite>()
            .All(IsSaveWriteVerified);

        /// <summary>
        /// Folder names a title's installation is normally found under, newest form first.
        /// </summary>
        public IReadOnlyList<string> InstallFolderNames =>
            new[] { Name, "Football Manager 20" + Edition };

        /// <summary>
        /// The folder a title keeps its settings and saves under, inside Documents.
        /// </summary>
        public string UserDataFolderName => Name;

        /// <summary>
        /// Suffixed onto a shared configuration key so titles do not share a setting; empty
        /// for FM26.
        /// </summary>
        public string ConfigKeySuffix => Edition == Fm26.Edition ? "" : "-" + Edition;

        /// <summary>
        /// Whether a FM file's version string belongs to this title.
        /// </summary>
        /// <remarks>
        /// The first four characters of the version must read as a number whose hundreds
        /// are the edition.
        /// </remarks>
        public bool ShipsDatabaseVersion(string version)
            => version?.Length >= 4 && int.TryParse(version.Substring(0, 4), out int year)
               && year / 100 == Edition;

        /// <summary>The title with this edition number, or null if it is not one FM Tools knows.</summary>
        public static FmGame FromEdition(int edition) =>
            All.FirstOrDefault(game => game.Edition == edition);

        /// <summary>
        /// The title named by a selector such as "fm27", "FM27", or the bare number. Returns
        /// null rather than guessing when nothing in it names an edition FM Tools knows.
        /// </summary>
        public static FmGame Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Every digit in the text is joined, e.g. "fm27" gives 27 but "FM 26 beta 2" gives
            // 262, which matches nothing. No digits, or too many for an int, gives -1 and so null.
            int number = int.TryParse(new string(text.Where(char.IsDigit).ToArray()), out int digits)
                ? digits
                : -1;
            // "fm2027" becomes 2027 and then 27.
            if (number >= 2000)
            {
                // "fm2027" and "27" should name the same save.
                number -= 2000;
            }

            // An edition outside All, such as 28, gives null.
            return FromEdition(number);
        }

        /// <summary>
        /// The title an install folder belongs to, matched on its name rather than on the
        /// path, so a drive or a casing difference does not change the answer.
        /// </summary>
        public static FmGame FromInstallFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            // The trailing separator is stripped first, otherwise GetFileName would return an
            // empty name. Example: "C:\Games\Football Manager 2026\" matches Fm26.
            string name = Path.GetFileName(folder.TrimEnd('\\', '/'));
            // Compared ignoring case against both the short and the four-digit folder name.
            return All.FirstOrDefault(game => game.InstallFolderNames
                .Any(installName => string.Equals(
                    installName, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The title a game's build number belongs to, judged from its first number, which
        /// is the edition.
        /// </summary>
        public static FmGame FromBuild(string build)
        {
            if (string.IsNullOrWhiteSpace(build))
            {
                return null;
            }

            int dot = build.IndexOf('.');
            // "27.0.3" gives 27. No dot, or a leading dot, gives null. Unlike Parse, "2027.1" is
            // not shifted down and so matches nothing.
            if (dot <= 0 || !int.TryParse(build.Substring(0, dot), out int year))
            {
                return null;
            }

            return FromEdition(year);
        }

        public override string ToString() => ShortName;

        /// <summary>Football Manager 26.</summary>
        public static FmGame Fm26 { get; } = new FmGame(
            26, SaveWrite.YouthIntake, SaveWrite.Takeover, SaveWrite.Shortlists,
            SaveWrite.StaffShortlist, SaveWrite.SetUnsackable);

        /// <summary>Football Manager 27.</summary>
        public static FmGame Fm27 { get; } = new FmGame(
            27, SaveWrite.Shortlists, SaveWrite.YouthIntake, SaveWrite.Takeover,
            SaveWrite.ManagerProfile, SaveWrite.StaffShortlist, SaveWrite.SetUnsackable,
            SaveWrite.PlayerSwap);

        /// <summary>Every title FM Tools knows how to run against.</summary>
        public static IReadOnlyList<FmGame> All { get; } = new[] { Fm26, Fm27 };
    }
}
