/*
 * Builds every file and folder location the storage layer uses by combining fixed names from
 * StorageConstants with two roots. The application's base directory holds bundled assets, and the
 * user's roaming application-data folder holds writable data. Each property recomputes its path on
 * every read, so nothing is cached. Only EnsureCreated touches the disk, and callers run it before
 * writing into the user folders.
 */
using System;
using System.IO;

namespace CydaRia.Storage;

/// <summary>
/// Central path/folder resolver for the tracker.
/// </summary>
public static class REPaths
{
    public const string LegacyAppFolderName = "CydaRiaPuttTracker";

    /// <summary>
    /// This is the read-only install location, and the Assets, avatars, backgrounds and challenges
    /// paths all hang off it.
    /// </summary>
    public static string ApplicationRoot => AppDomain.CurrentDomain.BaseDirectory;

    public static string AssetsFolder => Path.Combine(ApplicationRoot, "Assets");
    public static string AvatarsFolder => Path.Combine(ApplicationRoot, StorageConstants.AVATARS_ASSETS_PATH);
    public static string BackgroundsFolder => Path.Combine(ApplicationRoot, StorageConstants.BACKGROUNDS_ASSETS_PATH);
    /// <summary>
    /// Unlike avatars and backgrounds, challenges sit directly under the application root rather
    /// than inside Assets.
    /// </summary>
    public static string ChallengesFolder => Path.Combine(ApplicationRoot, StorageConstants.CHALLENGES_ASSETS_PATH);

    public static string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// All writable user data lives under this folder; for example, DatabaseFile resolves to
    /// roaming AppData\CydaRiaPuttTracker\data\cydariadata.db.
    /// </summary>
    public static string AppDataFolder => Path.Combine(RoamingAppData, LegacyAppFolderName);

    public static string DatabaseFolder => Path.Combine(AppDataFolder, StorageConstants.DATABASE_PATH);
    public static string DatabaseFile => Path.Combine(DatabaseFolder, StorageConstants.DATABASE_DEFAULT_FILENAME);

    public static string LogsFolder => Path.Combine(AppDataFolder, StorageConstants.LOGS_PATH);
    public static string GolfersFolder => Path.Combine(AppDataFolder, StorageConstants.GOLFERS_PATH);
    public static string GolfersFile => Path.Combine(GolfersFolder, StorageConstants.GOLFERS_FILENAME);
    public static string AppSettingsFile => Path.Combine(AppDataFolder, "appsettings.json");
    public static string KnownDevicesFile => Path.Combine(AppDataFolder, StorageConstants.KNOWNDEVICES_FILENAME);
    public static string UpdatesFolder => Path.Combine(AppDataFolder, StorageConstants.UPDATES_PATH);

    public static string CloudFolder => Path.Combine(AppDataFolder, StorageConstants.CLOUD_PATH);
    public static string LastTokenFile => Path.Combine(CloudFolder, StorageConstants.LAST_TOKEN_FILENAME);
    public static string LastAuthedUserFile => Path.Combine(CloudFolder, StorageConstants.LAST_AUTHED_USER_FILENAME);

    public static string GSProConnectorsFolder => Path.Combine(AppDataFolder, StorageConstants.GSPRO_CONNECTOR_PATH);
    public static string GSProConnectorSettingsFile => Path.Combine(GSProConnectorsFolder, StorageConstants.GSPRO_CONNECTOR_SETTINGS_FILENAME);
    public static string GSProConnectorKnownRelayConnectorsFile => Path.Combine(GSProConnectorsFolder, StorageConstants.GSPRO_CONNECTOR_KNOWNRELAYS_FILENAME);

    /// <summary>Ensures user folders exist. Safe to call repeatedly.</summary>
    public static void EnsureCreated()
    {
        // Directory.CreateDirectory creates missing parents and does nothing for folders that
        // already exist; the updates and GSPro connector folders are not created here.
        Directory.CreateDirectory(AppDataFolder);
        Directory.CreateDirectory(DatabaseFolder);
        Directory.CreateDirectory(LogsFolder);
        Directory.CreateDirectory(GolfersFolder);
        Directory.CreateDirectory(CloudFolder);
    }

    /// <summary>
    /// Path.Combine skips empty segments, so the default arguments return the base directory
    /// itself, and ("Assets", "x.png") gives base\Assets\x.png. A rooted filename replaces the
    /// earlier parts.
    /// </summary>
    public static string AppRootPathAndFile(string subfolder = "", string filename = "")
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder, filename);

    public static string AssetPathAndFile(string filename) => Path.Combine(AssetsFolder, filename);

    public static string AppWindowIconPath => Path.Combine(AssetsFolder, "mainappwindow.ico");

    public static string BackgroundsPath => Path.Combine(BackgroundsFolder, StorageConstants.BACKGROUNDS_ASSETS_FILENAME);
    public static string AvatarsFilePath => Path.Combine(AvatarsFolder, StorageConstants.AVATARS_ASSETS_FILENAME);
    public static string ChallengeSummariesPath => Path.Combine(ChallengesFolder, StorageConstants.CHALLENGES_ASSETS_FILENAME);
    public static string MPChallengeSummariesPath => Path.Combine(ChallengesFolder, StorageConstants.MP_CHALLENGES_SUMMARIES_FILENAME);
}
