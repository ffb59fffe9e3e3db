/*
 * Application-wide enums and compile-time constants: feature switches, sentinels for unset
 * numbers, HCP index bounds, timer intervals, green and practice defaults, and relative folders
 * and file names for data, assets and sounds. It also holds a blank last-putt reply and the log
 * categories with their file names. Because these are const, referencing assemblies compile the
 * values in and see a change only after rebuilding.
 */
using CydaRia.Core.Helpers;

namespace CydaRia.Core;

public enum AppStatusColor
{
   GREY,
   GREEN,
   YELLOW,
   RED
}

public enum SwingDirection
{
   RIGHT,
   LEFT
}

public static class REConstants
{
   public const bool PREMIUM_FEATURES_ACTIVE = true;
   public const bool INSTRUCTOR_MODULE_INSTALLED = false;
   public const bool INSTRUCTOR_MODE_ACTIVE_DEFAULT = false;

   /// <summary>
   /// Sentinels meant for equality comparison; HcpDisplayString shows "N/A" for
   /// HCP_INDEX_UNDEFINED.
   /// </summary>
   public const int INT_VALUE_UNDEFINED = -83495483;
   public const double DBL_VALUE_UNDEFINED = -999.99;
   public const double HCP_INDEX_UNDEFINED = 500.0;
   public const double HCP_INDEX_DEFAULT = -10.0;
   /// <summary>
   /// MINVALUE and MAXVALUE bound the signed range -30 to +5, while MIN and MAX hold 5 and 30, the
   /// magnitudes of those bounds in the opposite order.
   /// </summary>
   public const double HCP_INDEX_MIN = 5.0;
   public const double HCP_INDEX_MINVALUE = -30.0;
   public const double HCP_INDEX_MAX = 30.0;
   public const double HCP_INDEX_MAXVALUE = +5.0;

   public const double APP_INTRO_NOTICE_TIMER_INITIAL_VALUE = 4000.0; // 4 seconds
   public const double APP_INTRO_NOTICE_TIMER_RECHECK_VALUE = 2000.0; // 2 seconds

   public const int LEFT_FRAME_DEFAULT_WIDTH = 450;
   public const int DEFAULT_VIEW_CONTENT_BORDER_WIDTH = 7;
   public const double CUP_DIAMETER = 4.25;
   /// <summary>
   /// Distances run from 24 to 300 in steps of 6, which gives 47 settings; the practice default of
   /// 120 lies on that grid, 16 steps above the minimum.
   /// </summary>
   public const double MIN_DISTANCE_TO_HOLE = 24.0;
   public const double MAX_DISTANCE_TO_HOLE = 300.0;
   public const double DISTANCE_TO_HOLE_INCREMENT = 6.0;
   /// <summary>
   /// Slopes run from -8 to 8 in steps of 0.5, giving 33 settings, with the practice default of 0
   /// in the middle.
   /// </summary>
   public const double MIN_SLOPE_TO_HOLE = -8.0;
   public const double MAX_SLOPE_TO_HOLE = 8.0;
   public const double SLOPE_TO_HOLE_INCREMENT = 0.5;
   public const double DEFAULT_PRACTICE_DIST_TO_HOLE = 120.0;
   public const double DEFAULT_PRACTICE_SLOPE_TO_HOLE = 0.0;
   public const double MIN_STIMPMETER_VALUE = 6.0;
   public const double MAX_STIMPMETER_VALUE = 14.5;
   public const double DEFAULT_GREEN_EDGE_DISTANCE = 780.0;
   public const double DEFAULT_PRACTICE_STIMPMETER_VALUE = 9.0;
   public const FlagStickState DEFAULT_FLAGSTICK_PREF = FlagStickState.IN;
   public const int DEFAULT_PRACTICE_TARGET_DISTANCE_BEYOND_CUP = 16;
   public const double DEFAULT_GIMME_DISTANCE = 18.0;
   public const double DEVICE_SANITYCHECK_MIN_VELOCITY = 15;
   public const double DEVICE_SANITYCHECK_MAX_VELOCITY = 220;
   public const int DEFAULT_METRONOME_BPM = 76;
   public const int MULTIPLAYER_MAX_PLAYERS = 10;

   public const double DEFAULT_PUTT_CHECK_TIMER_VALUE = 3000.0;
   public const double DEFAULT_MODEL_UPDATE_TIMER_VALUE = 20.0;
   public const double DEFAULT_NEXT_PUTT_TIMER_VALUE = 5000.0;
   public const double SETTINGS_DEVICE_REFRESH_TIMER_VALUE = 10000.0;

   public const int ZOOM_WALK_MIN_CUP_DISTANCE = 240;
   public const int ZOOM_WALK_START_AT_DISTANCE = 120;
   public const int ZOOM_WALK_END_DISTANCE_RELATIVE_TO_CUP = 60;
   /// <summary>
   /// Together these cap surface grid updates at 20 × 20 = 400.
   /// </summary>
   public const int SURFACE_GRID_UPDATES_PER_SECOND = 20;
   public const int SURFACE_GRID_UPDATES_MAX_TOTAL_SECONDS = 20;

   /// <summary>
   /// Folder constants use Windows backslashes and end with one, so folder and file name
   /// concatenate directly, as in golfers\golfers.json.
   /// </summary>
   public const string APPGOLFERS_RELATIVEPATH = "golfers\\";
   public const string APPGOLFERS_FILENAME = "golfers.json";
   public const string AVATARS_RELATIVEPATH = "Assets\\avatars\\";
   public const string AVATARS_FILENAME = "avatars.json";
   public const string BACKGROUNDS_RELATIVEPATH = "Assets\\backgrounds\\";
   public const string BACKGROUNDS_FILENAME = "backgrounds.json";
   public const string CHALLENGES_RELATIVEPATH = "challenges\\";
   public const string CHALLENGES_SUMMARIES_FILENAME = "challenges.json";
   public const string MP_CHALLENGES_SUMMARIES_FILENAME = "challenges-xp.json";
   public const string KNOWNDEVICES_FILENAME = "knowndevices.json";
   public const string DATABASE_RELATIVEPATH = "data\\";
   public const string DATABASE_DEFAULT_FILENAME = "cydariadata.db";

   public const string ASSETFILE_GRID_ON_BUTTON = "Button-Grid-On.png";
   public const string ASSETFILE_GRID_OFF_BUTTON = "Button-Grid-Off.png";
   public const string ASSETFILE_SLOPEARROWS_ON_BUTTON = "Button-SlopeArrows-On.png";
   public const string ASSETFILE_SLOPEARROWS_OFF_BUTTON = "Button-SlopeArrows-Off.png";

   public const string ASSET_NOIMAGE_150 = "noImage150.png";
   /// <summary>
   /// Alias of the 150 image, so switching the default image touches only this line.
   /// </summary>
   public const string ASSET_NOIMAGE_DEFAULT = ASSET_NOIMAGE_150;

   public const string TOCK_WAVE_FILENAME = "tock01.wav";

   public const string BALL_IN_CUP_1_WAVE_FILENAME = "ballInCup1.wav";
   public const string BALL_IN_CUP_2_WAVE_FILENAME = "ballInCup2.wav";
   public const string BALL_IN_CUP_3_WAVE_FILENAME = "ballInCup3.wav";

   /// <summary>
   /// Blank reading with zero speed, distances and counts, Wi-Fi disconnected and signal strength
   /// -90.
   /// </summary>
   public const string BLANK_LASTPUTT_RESPONSE_JSON = "{\"id\":0,\"speed_ips\":0,\"dist1_mm\":0,\"dist2_mm\":0,\"degOffCenter\":0,\"sensor1_reads\":0,\"sensor2_reads\":0,\"wifi_conn_status\":false,\"wifi_signal_strength\":-90,\"battery_charge_pct\":0}";

   /// <summary>
   /// Matches TimeSpan.TicksPerMillisecond, since a tick is 100 nanoseconds.
   /// </summary>
   public const int TICKS_PER_MILLISECOND = 10000;

   public const string WEBSITE_URL_CYDARIAPUTTING_SUPPORT = "https://putting-vendor.example/pages/support/home";
   public const string WEBSITE_URL_CYDARIAPUTTING_IMPROVEMENT = "https://putting-vendor.example/pages/improvement/becoming-a-better-putter-with-your-putt-tracker";
}

public enum RELogs
{
   GENERIC,
   DEVICE_SEARCH,
   /// <summary>
   /// USB shares DEVICE_SEARCH's value of 1, so DATABASE continues at 2; Enum.ToString of 1 may
   /// return either name.
   /// </summary>
   USB = DEVICE_SEARCH,
   DATABASE,
   CLOUD,
   GSPRO_CONNECTOR
}

/// <summary>
/// One file name per RELogs member name, with none for the USB alias, plus UNKNOWN, which has no
/// enum member.
/// </summary>
public static class RELogFilenames
{
   public const string GENERIC = "putttracker.log";
   public const string DEVICE_SEARCH = "lastdevicesearch.log";
   public const string DATABASE = "lastrundatabase.log";
   public const string CLOUD = "lastruncloud.log";
   public const string UNKNOWN = "uncategorized.log";
   public const string GSPRO_CONNECTOR = "gsproconnector.log";
}
