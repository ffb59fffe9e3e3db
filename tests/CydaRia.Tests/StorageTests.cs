/*
 * Tests RESettings and REPaths against the real settings file under the test app-data folder. No
 * test here resets the settings afterwards, so each test asserts only on values it wrote itself
 * first. The first test starts from a deleted file for exactly that reason.
 */
using System.IO;
using CydaRia.Storage;
using Xunit;

namespace CydaRia.Tests;

public class StorageTests
{
    [Fact]
    public void SettingsAreCreatedWithDefaultsAndUpdatePersists()
    {
        // Deleting the file and then reloading is expected to recreate it with defaults, where
        // newInstall is TRUE and the green speed is 9.5.
        File.Delete(REPaths.AppSettingsFile);
        RESettings.Reload();

        Assert.True(File.Exists(REPaths.AppSettingsFile));
        Assert.Equal("TRUE", RESettings.CurrentAppSettings.newInstall);
        Assert.Equal(9.5f, RESettings.CurrentAppSettings.defaultGreenSpeed);

        // Update is expected to write the change straight to disk, since the file shows 11.5
        // before any Reload.
        RESettings.Update(settings => settings.defaultGreenSpeed = 11.5f);
        Assert.Contains("11.5", File.ReadAllText(REPaths.AppSettingsFile));

        RESettings.Reload();
        Assert.Equal(11.5f, RESettings.CurrentAppSettings.defaultGreenSpeed);
    }

    [Fact]
    public void CorruptSettingsAreBackedUpAndReplacedByDefaults()
    {
        // Saving a non-default speed of 12 first shows that the 9.5 seen afterwards comes from
        // replacing the corrupt file, not from what was saved earlier.
        RESettings.Update(settings => settings.defaultGreenSpeed = 12f);
        File.WriteAllText(REPaths.AppSettingsFile, "{ not json");

        RESettings.Reload();

        // Reload is expected to keep the unreadable text in a .corrupt file beside the settings
        // and to rewrite the settings file with defaults.
        Assert.Equal("{ not json", File.ReadAllText(REPaths.AppSettingsFile + ".corrupt"));
        Assert.Equal(9.5f, RESettings.CurrentAppSettings.defaultGreenSpeed);
        Assert.Contains("\"defaultGreenSpeed\": 9.5", File.ReadAllText(REPaths.AppSettingsFile));
    }

    [Fact]
    public void CloudEnvironmentFollowsTheCeSetting()
    {
        // Each Update is expected to change CloudEnvironmentName and CloudRootUrl at once, with no
        // Reload, and ce is expected to be read without regard to case, since P selects
        // Production.
        RESettings.Update(settings => settings.ce = "s");
        Assert.Equal("Staging", RESettings.CloudEnvironmentName);
        Assert.Equal("https://api-staging.cloudservice.example", RESettings.CloudRootUrl);

        RESettings.Update(settings => settings.ce = "x");
        Assert.Equal("Development", RESettings.CloudEnvironmentName);
        Assert.Equal("https://localhost:7161", RESettings.CloudRootUrl);

        RESettings.Update(settings => settings.ce = "P");
        Assert.Equal("Production", RESettings.CloudEnvironmentName);
        Assert.Equal("https://api.cloudservice.example", RESettings.CloudRootUrl);
    }

    [Fact]
    public void AccountLoginStoresAProtectedPassword()
    {
        // The password is expected to be stored in a protected form: not empty, not the plain
        // text, and with the plain text absent from the file as well.
        RESettings.setReAccountLoginInfo("golfer@example.com", "s3cret-putts", true);

        AppSettings settings = RESettings.CurrentAppSettings;
        Assert.Equal("golfer@example.com", settings.reAccountEmail);
        Assert.NotEqual("", settings.reAccountPassword);
        Assert.NotEqual("s3cret-putts", settings.reAccountPassword);
        Assert.DoesNotContain("s3cret-putts", File.ReadAllText(REPaths.AppSettingsFile));
        Assert.True(RESettings.CompleteAccountLoginInfoExists);
    }

    [Fact]
    public void EnsureCreatedMakesTheUserFolders()
    {
        REPaths.EnsureCreated();

        Assert.True(Directory.Exists(REPaths.DatabaseFolder));
        Assert.True(Directory.Exists(REPaths.LogsFolder));
        Assert.True(Directory.Exists(REPaths.GolfersFolder));
        Assert.True(Directory.Exists(REPaths.CloudFolder));
        // REPaths is expected to build AppDataFolder from XDG_CONFIG_HOME, which TestSetup points
        // at a fresh temporary folder.
        Assert.StartsWith(System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, REPaths.AppDataFolder);
    }
}
