namespace CydaRia.Storage;

/// <summary>
/// Shared storage constants (asset, sound and data file names).
/// </summary>
public static class StorageConstants
{
    //Avatars and Background Assets Paths
    public const string AVATARS_ASSETS_PATH = "Assets\\avatars";
    /// <summary>
    /// These are relative to the app base directory; REPaths.AvatarsFolder and AvatarsFilePath
    /// are built from them.
    /// </summary>
    public const string AVATARS_ASSETS_FILENAME = "avatars.json";
    public const string BACKGROUNDS_ASSETS_PATH = "Assets\\backgrounds";
    public const string BACKGROUNDS_ASSETS_FILENAME = "backgrounds.json";

    //Circuit Challenge Paths
    public const string CHALLENGES_ASSETS_PATH = "challenges";
    /// <summary>
    /// Both summary files live in CHALLENGES_ASSETS_PATH, matching REPaths.ChallengeSummariesPath
    /// and MPChallengeSummariesPath.
    /// </summary>
    public const string CHALLENGES_ASSETS_FILENAME = "challenges.json";
    public const string MP_CHALLENGES_SUMMARIES_FILENAME = "challenges-xp.json";

    // Dynamic resource files inside the main Assets folder
    public const string ASSETFILE_GRID_ON_BUTTON = "Button-Grid-On.png";
    public const string ASSETFILE_GRID_OFF_BUTTON = "Button-Grid-Off.png";
    public const string ASSETFILE_SLOPEARROWS_ON_BUTTON = "Button-SlopeArrows-On.png";
    public const string ASSETFILE_SLOPEARROWS_OFF_BUTTON = "Button-SlopeArrows-Off.png";

    public const string ASSET_NOIMAGE_150 = "noImage150.png";
    /// <summary>
    /// This is an alias. To change the default placeholder, point it at a different constant rather
    /// than editing ASSET_NOIMAGE_150.
    /// </summary>
    public const string ASSET_NOIMAGE_DEFAULT = ASSET_NOIMAGE_150;

    // Sound files
    public const string TOCK_WAVE_FILENAME = "tock01.wav";
    public const string BALL_IN_CUP_1_WAVE_FILENAME = "ballInCup1.wav";
    public const string BALL_IN_CUP_2_WAVE_FILENAME = "ballInCup2.wav";
    public const string BALL_IN_CUP_3_WAVE_FILENAME = "ballInCup3.wav";

    // User data paths
    public const string GOLFERS_PATH = "golfers";
    /// <summary>
    /// These names are relative to REPaths.AppDataFolder, whose user data paths are built from
    /// them.
    /// </summary>
    public const string GOLFERS_FILENAME = "golfers.json";
    public const string KNOWNDEVICES_FILENAME = "knowndevices.json";
    public const string DATABASE_PATH = "data";
    public const string DATABASE_DEFAULT_FILENAME = "cydariadata.db";
    public const string LOGS_PATH = "logs";
    public const string CLOUD_PATH = "cloud";
    public const string UPDATES_PATH = "updates";
    /// <summary>
    /// Both files sit inside CLOUD_PATH.
    /// </summary>
    public const string LAST_TOKEN_FILENAME = "lasttoken.txt";
    public const string LAST_AUTHED_USER_FILENAME = "lastuser.json";

    // GSPro connector paths
    public const string GSPRO_CONNECTOR_PATH = "GSProConnector";
    /// <summary>
    /// These files sit inside GSPRO_CONNECTOR_PATH, a folder that REPaths.EnsureCreated does not
    /// create.
    /// </summary>
    public const string GSPRO_CONNECTOR_SETTINGS_FILENAME = "GSProConnectorSettings.json";
    public const string GSPRO_CONNECTOR_KNOWNRELAYS_FILENAME = "KnownRelayConnectors.json";
}
