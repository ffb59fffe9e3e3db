/*
 * Keeps one cached AppSettings instance, loaded lazily from the JSON file on first access and
 * written back through a temp-file swap. Every load and save path runs under a single lock, so
 * Update reads, mutates and persists as one step relative to other callers. A missing, null or
 * unparsable file is replaced by defaults and written immediately, so after any load both the
 * cache and the file exist. The cloud environment properties read the cached instance without
 * loading it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace CydaRia.Storage;

/// <summary>
/// Static accessor for <see cref="AppSettings"/> persisted at
/// <see cref="REPaths.AppSettingsFile"/>.
/// </summary>
public static class RESettings
{
    private static readonly object _syncRoot = new();
    private static readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        WriteIndented = true,
    };
    /// <summary>
    /// This is null until the first load; afterwards it is only replaced, never set back to null.
    /// </summary>
    private static AppSettings? _currentAppSettings = null;

    /// <summary>Newest settings instance loaded from disk.</summary>
    public static AppSettings CurrentAppSettings
    {
        // Returns the shared cached instance, so changes made to it are visible to all callers at
        // once but reach disk only through save or Update.
        get
        {
            lock (_syncRoot)
            {
                loadAppSettingsFromFile(false);

                return _currentAppSettings ?? createDefaultSettings();
            }
        }
    }

    public static string CloudEnvironmentName
    {
        get
        {
            string environment = "Unknown";

            // Settings are not loaded here, so this stays "Unknown" until something else has read
            // CurrentAppSettings. With the default ce of "p", ToUpper gives "P" and the result is
            // Production.
            if (null != _currentAppSettings)
            {
                switch (_currentAppSettings.ce.ToUpper())
                {
                    case "S":
                        environment = "Staging";
                        break;
                    case "P":
                        environment = "Production";
                        break;
                    case "D":
                    default:
                        environment = "Development";
                        break;

                }
            }

            return environment;

        }
    }

    public static string CloudRootUrl
    {
        get
        {
            string rootUrl = "https://localhost:7161";
            // As with the environment name, an unloaded cache falls back to the development root.
            if (_currentAppSettings != null)
            {
                switch (_currentAppSettings.ce.ToUpper())
                {
                    case "S":
                        rootUrl = "https://api-staging.cloudservice.example";
                        break;
                    case "P":
                        rootUrl = "https://api.cloudservice.example";
                        break;
                    case "D":
                    default:
                        rootUrl = "https://localhost:7161";
                        break;
                }
            }
            return rootUrl;

        }
    }

    public static bool CompleteAccountLoginInfoExists
    {
        get
        {
            // Both fields must be non-empty. Because Protect yields an empty string when
            // protection throws, a failed password save leaves this false.
            return (!CurrentAppSettings.reAccountEmail.Equals(string.Empty) && !CurrentAppSettings.reAccountPassword.Equals(string.Empty));
        }
    }

    /// <summary>Force reload settings from disk.</summary>
    public static void Reload()
    {
        lock (_syncRoot)
        {
            loadAppSettingsFromFile(force_reload: true);
        }
    }

    /// <summary>Persist <see cref="CurrentAppSettings"/> to disk atomically.</summary>
    public static void save()
    {
        lock (_syncRoot)
        {
            if (_currentAppSettings == null)
            {
                _currentAppSettings = createDefaultSettings();
            }

            saveCurrentSettingsToFile();
        }
    }

    /// <summary>
    /// Loads latest from disk, applies a mutation, then persists.
    /// </summary>
    public static void Update(Action<AppSettings> update_action)
    {
        ArgumentNullException.ThrowIfNull(update_action, nameof(update_action));

        lock (_syncRoot)
        {
            // This reads disk only if nothing is cached yet, so afterwards _currentAppSettings is
            // non-null and the action receives the cached instance.
            loadAppSettingsFromFile(false);
            update_action(_currentAppSettings!);
            saveCurrentSettingsToFile();
        }
    }

    public static void setReAccountLoginInfo(string email_address, string plain_text_password, bool keep_alive = false)
    {
        Update(settings =>
        {
            settings.reAccountEmail = email_address;
            // The password is stored as DPAPI output bound to the current Windows user and Base64
            // encoded, so another user account cannot unprotect it.
            settings.reAccountPassword = Protect(plain_text_password);
            settings.keepLoginAlive = keep_alive;
        });
    }

    public static void setRePassword(string plain_text_password)
    {
        Update(settings =>
        {
            settings.reAccountPassword = Protect(plain_text_password);
        });
    }

    private static void loadAppSettingsFromFile(bool force_reload = false)
    {
        if (_currentAppSettings != null && !force_reload)
        {
            return;
        }

        Directory.CreateDirectory(REPaths.AppDataFolder);

        if (!File.Exists(REPaths.AppSettingsFile))
        {
            _currentAppSettings = createDefaultSettings();
            saveCurrentSettingsToFile();
            return;
        }

        try
        {
            // A file whose content is the JSON literal null deserializes to null and is
            // overwritten with defaults; an empty or malformed file throws JsonException instead.
            AppSettings? fromDisk = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(REPaths.AppSettingsFile));
            _currentAppSettings = fromDisk ?? createDefaultSettings();
            if (fromDisk == null)
            {
                saveCurrentSettingsToFile();
            }
        }
        catch (JsonException)
        {
            // The bad file is copied aside before defaults overwrite it, replacing any earlier
            // .corrupt copy.
            backUpCorruptSettingsFile();
            _currentAppSettings = createDefaultSettings();
            saveCurrentSettingsToFile();
        }
        catch (FileNotFoundException)
        {
            _currentAppSettings = createDefaultSettings();
            saveCurrentSettingsToFile();
        }
        catch (DirectoryNotFoundException)
        {
            _currentAppSettings = createDefaultSettings();
            saveCurrentSettingsToFile();
        }
    }

    private static void saveCurrentSettingsToFile()
    {
        if (_currentAppSettings == null)
        {
            _currentAppSettings = createDefaultSettings();
        }

        Directory.CreateDirectory(REPaths.AppDataFolder);

        string json = JsonSerializer.Serialize(_currentAppSettings, _jsonSerializerOptions);
        string tempPath = REPaths.AppSettingsFile + ".tmp";

        // Writing to a sibling .tmp file first means a failed write leaves the existing settings
        // file untouched instead of truncated.
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, REPaths.AppSettingsFile, overwrite: true);
    }

    private static void backUpCorruptSettingsFile()
    {
        if (!File.Exists(REPaths.AppSettingsFile))
        {
            return;
        }

        string backupPath = REPaths.AppSettingsFile + ".corrupt";
        File.Copy(REPaths.AppSettingsFile, backupPath, overwrite: true);
    }

    private static AppSettings createDefaultSettings()
    {
        return new AppSettings();
    }

    private static string Protect(string plainText)
    {
        string rs = string.Empty;

        try
        {
            // Any exception from encoding or protection is swallowed, and the empty string is
            // returned; that empty string is what gets stored.
            rs = Convert.ToBase64String(
            ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plainText),
                null,
                DataProtectionScope.CurrentUser));
        }
        catch
        {
        }

        return rs;
    }
}
