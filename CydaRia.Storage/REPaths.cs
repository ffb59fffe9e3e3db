using System;
using System.IO;

namespace CydaRia.Storage;

/// <summary>
/// Central path/folder resolver for the tracker.
/// </summary>
public static class REPaths
{
    /// <summary>
    /// Every user data path below is built from this folder name under roaming AppData. Renaming it
    /// would leave existing settings, the database and golfer files behind in the old folder.
    /// </summary>
    public const string LegacyAppFolderName = "CydaRiaPuttTracker";

    /// <summary>
    /// The app's base directory, so asset and challenge paths follow the install location rather
    /// than the working directory.
    /// </summary>
    public static string ApplicationRoot => AppDomain.CurrentDomain.BaseDirectory;

    public static string AssetsFolder => Path.Combine(ApplicationRoot, "Assets");
    /// <summary>
    /// These relative paths are repeated as literals in StorageConstants and don't reference those
    /// constants, so both must be changed together.
    /// </summary>
    public static string AvatarsFolder => Path.Combine(ApplicationRoot, "Assets\\avatars");
    public static string BackgroundsFolder => Path.Combine(ApplicationRoot, "Assets\\backgrounds");
    public static string ChallengesFolder => Path.Combine(ApplicationRoot, "challenges");

    public static string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string AppDataFolder => Path.Combine(RoamingAppData, LegacyAppFolderName);

    public static string DatabaseFolder => Path.Combine(AppDataFolder, "data");
    public static string DatabaseFile => Path.Combine(DatabaseFolder, "cydariadata.db");

    public static string LogsFolder => Path.Combine(AppDataFolder, "logs");
    public static string GolfersFolder => Path.Combine(AppDataFolder, "golfers");
    public static string GolfersFile => Path.Combine(GolfersFolder, "golfers.json");
    public static string AppSettingsFile => Path.Combine(AppDataFolder, "appsettings.json");
    public static string KnownDevicesFile => Path.Combine(AppDataFolder, "knowndevices.json");
    public static string UpdatesFolder => Path.Combine(AppDataFolder, "updates");

    public static string CloudFolder => Path.Combine(AppDataFolder, "cloud");
    public static string LastTokenFile => Path.Combine(CloudFolder, "lasttoken.txt");
    public static string LastAuthedUserFile => Path.Combine(CloudFolder, "lastuser.json");

    public static string GSProConnectorsFolder => Path.Combine(AppDataFolder, "GSProConnector");
    public static string GSProConnectorSettingsFile => Path.Combine(GSProConnectorsFolder, "GSProConnectorSettings.json");
    public static string GSProConnectorKnownRelayConnectorsFile => Path.Combine(GSProConnectorsFolder, "KnownRelayConnectors.json");

    /// <summary>Ensures user folders exist. Safe to call repeatedly.</summary>
    public static void EnsureCreated()
    {
        // CreateDirectory does nothing when the folder already exists and also creates missing
        // parents. Only these five folders are created here; UpdatesFolder and
        // GSProConnectorsFolder are not.
        Directory.CreateDirectory(AppDataFolder);
        Directory.CreateDirectory(DatabaseFolder);
        Directory.CreateDirectory(LogsFolder);
        Directory.CreateDirectory(GolfersFolder);
        Directory.CreateDirectory(CloudFolder);
    }

    /// <summary>
    /// Path.Combine skips empty segments, so calling this with no arguments returns the base
    /// directory itself. A rooted filename makes Path.Combine discard the earlier segments.
    /// </summary>
    public static string AppRootPathAndFile(string subfolder = "", string filename = "")
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder, filename);

    public static string AssetPathAndFile(string filename) => Path.Combine(AssetsFolder, filename);

    public static string AppWindowIconPath => Path.Combine(AssetsFolder, "mainappwindow.ico");

    public static string BackgroundsPath => Path.Combine(BackgroundsFolder, "backgrounds.json");
    public static string AvatarsFilePath => Path.Combine(AvatarsFolder, "avatars.json");
    public static string ChallengeSummariesPath => Path.Combine(ChallengesFolder, "challenges.json");
    public static string MPChallengeSummariesPath => Path.Combine(ChallengesFolder, "challenges-xp.json");
}
