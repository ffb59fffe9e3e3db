/*
 * Checks core pieces one by one: KnownDevices storage in REPaths.KnownDevicesFile, serial and
 * model numbers derived from a device name, RELogger's static per-category logs and its instance
 * logs, RETimer's master stop and ticking mode, and BasicHelpers' formatting, maths, email and
 * date functions. The storage and log tests check results by reading the files on disk under
 * REPaths.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using CydaRia.Core;
using CydaRia.Core.Helpers;
using CydaRia.Storage;
using Xunit;

namespace CydaRia.Tests;

public class CoreTests
{
    /// <summary>
    /// GetEnumDisplayName gives the Display attribute's Name for FAST and falls back to the member
    /// name for SLOW, which has none.
    /// </summary>
    private enum Surface
    {
        [Display(Name = "Fast green")]
        FAST,
        SLOW
    }

    [Fact]
    public void KnownDevicesAreAddedUpdatedAndRemovedInTheFile()
    {
        REPaths.EnsureCreated();
        // AddKnownDevice returns true when it stores a new device; a KnownDevice made from a name
        // alone gets its serial and model from that name.
        Assert.True(KnownDevices.AddKnownDevice(new KnownDevice("Tracker-0102999999")));
        Assert.True(KnownDevices.AddKnownDevice("Tracker-0101999999", "RE0101999999", "REPT2401"));
        Assert.Contains("Tracker-0102999999", File.ReadAllText(REPaths.KnownDevicesFile));

        // A name already known only updates the address and nickname.
        Assert.False(KnownDevices.AddKnownDevice("TRACKER-0102999999", "RE0102999999", "REPT2501", "127.0.0.1:8080", "Garage"));
        // Names match without regard to case, so TRACKER-, tracker- and Tracker- all find the one
        // entry, and the new address also reached the file.
        KnownDevice found = new KnownDevice();
        Assert.True(KnownDevices.GetKnownDevice("tracker-0102999999", ref found));
        Assert.Equal("127.0.0.1:8080", found.ipAddress);
        Assert.Equal("Garage", found.DisplayName);
        Assert.Contains("127.0.0.1:8080", File.ReadAllText(REPaths.KnownDevicesFile));

        KnownDevices.RemoveKnownDevice("Tracker-0102999999");
        Assert.False(KnownDevices.GetKnownDevice("Tracker-0102999999", ref found));
        Assert.DoesNotContain("Tracker-0102999999", File.ReadAllText(REPaths.KnownDevicesFile));

        // Without a serial and model nothing is stored.
        Assert.False(KnownDevices.AddKnownDevice("Tracker", "", ""));

        // Removing the last device empties the file too, so it does not come back on the next read.
        foreach (KnownDevice device in KnownDevices.Get().ToArray())
            KnownDevices.RemoveKnownDevice(device.name);
        // With every device removed, Get is empty and the file holds an empty JSON array.
        Assert.Empty(KnownDevices.Get());
        Assert.Equal("[]", File.ReadAllText(REPaths.KnownDevicesFile));

        // A removal that comes first reads the file before it looks for the device.
        File.WriteAllText(REPaths.KnownDevicesFile, """[{ "name": "Tracker-0103999999", "serialNum": "RE0103999999", "modelNum": "REPT2401" }]""");
        KnownDevices.RemoveKnownDevice("Tracker-0103999999");
        Assert.Empty(KnownDevices.Get());
    }

    [Fact]
    public void KnownDeviceGuessesSerialAndModelFromTheName()
    {
        // The serial is RE followed by the digits after the dash: Tracker-0102345678 gives
        // RE0102345678.
        KnownDevice device = new KnownDevice("Tracker-0102345678");
        Assert.Equal("RE0102345678", device.serialNum);
        Assert.Equal("REPT2501", device.modelNum);
        Assert.Equal("Tracker-0102345678", device.DisplayName);

        // The 0102 name gives REPT2501, while the 0101 name and a name without digits give
        // REPT2401; the short name gets an empty serial.
        Assert.Equal("REPT2401", new KnownDevice("Tracker-0101234567").modelNum);
        KnownDevice short_name = new KnownDevice("Tracker");
        Assert.Equal("", short_name.serialNum);
        Assert.Equal("REPT2401", short_name.modelNum);
    }

    [Fact]
    public void StaticLogsStartAFileAndAppendPerCategory()
    {
        string cloud_log = Path.Combine(REPaths.LogsFolder, RELogFilenames.CLOUD);
        RELogger.addEntry(RELogs.CLOUD, "first entry");
        RELogger.addEntry(RELogs.CLOUD, new InvalidOperationException("cloud failed"), "while syncing");

        string[] lines = File.ReadAllLines(cloud_log);
        // A new category file opens with a Logging Started line, and each entry follows on its own
        // line.
        Assert.EndsWith("Logging Started", lines[0]);
        Assert.EndsWith("first entry", lines[1]);
        string text = File.ReadAllText(cloud_log);
        // An exception entry writes its message and the extra context as separate labelled parts.
        Assert.Contains("Experienced exception: cloud failed", text);
        Assert.Contains("Additional Context: while syncing", text);

        // USB is the device search log under a second name.
        RELogger.addEntry(RELogs.USB, "searching");
        Assert.Contains("searching", File.ReadAllText(Path.Combine(REPaths.LogsFolder, RELogFilenames.DEVICE_SEARCH)));
    }

    [Fact]
    public void DisabledStaticLogWritesNothing()
    {
        string database_log = Path.Combine(REPaths.LogsFolder, RELogFilenames.DATABASE);
        RELogger.disableStatic(RELogs.DATABASE);
        RELogger.addEntry(RELogs.DATABASE, "hidden");
        // With the category disabled, addEntry does not even create the file; the check holds only
        // if nothing wrote the database log earlier in the run.
        Assert.False(File.Exists(database_log));

        RELogger.enableStatic(RELogs.DATABASE);
        RELogger.addEntry(RELogs.DATABASE, "shown");
        Assert.Contains("shown", File.ReadAllText(database_log));
    }

    [Fact]
    public void InstanceLogWritesExceptionsUntilDisabled()
    {
        RELogger logger = new RELogger("instance-test.log");
        string path = Path.Combine(REPaths.LogsFolder, "instance-test.log");

        // addExceptionLogMessage returns true both while enabled and after disable, so only the
        // file shows whether anything was written.
        Assert.True(logger.addExceptionLogMessage(new InvalidOperationException("boom"), "while testing"));
        string text = File.ReadAllText(path);
        Assert.Contains("Experienced exception: boom", text);
        Assert.Contains("Additional Context: while testing", text);

        logger.disable();
        Assert.True(logger.addExceptionLogMessage(new InvalidOperationException("silent")));
        Assert.DoesNotContain("silent", File.ReadAllText(path));
    }

    [Fact]
    public void TimerStartIsIgnoredAfterMasterStop()
    {
        using RETimer timer = new RETimer { Interval = 1000 };
        // After MasterStop, a plain Start leaves the timer off; only MasterStart turns it on
        // again.
        timer.MasterStop();
        timer.Start();
        Assert.False(timer.Enabled);

        timer.MasterStart();
        Assert.True(timer.Enabled);
        timer.MasterStop();
    }

    [Fact]
    public void TickingTimerFiresItsFinalHandlerOnce()
    {
        int ticks = 0;
        int finals = 0;
        using RETimer timer = new RETimer();
        // The final handler is the first delegate and the tick handler the second; with 300 and
        // 50, one final call and at least three ticks are expected within a second.
        timer.AsTickingTimer(300, 50, (s, e) => Interlocked.Increment(ref finals), (s, e) => Interlocked.Increment(ref ticks));

        Assert.True(timer.StartTickingTimer());
        Thread.Sleep(1000);

        Assert.Equal(1, finals);
        Assert.True(ticks >= 3);
        // A timer never set up with AsTickingTimer does not start and returns false.
        Assert.False(new RETimer().StartTickingTimer());
    }

    [Fact]
    public void HelpersFormatHandicapsAndLengths()
    {
        // Both the undefined index and 0 show as N/A.
        Assert.Equal("N/A", BasicHelpers.HcpDisplayString(REConstants.HCP_INDEX_UNDEFINED));
        Assert.Equal("N/A", BasicHelpers.HcpDisplayString(0));
        // Expected text is built with double.ToString so it matches the current culture's decimal
        // separator; -5.26 showing 5.3 means it rounds to one decimal rather than truncating.
        Assert.Equal("+" + 2.3.ToString(), BasicHelpers.HcpDisplayString(2.34));
        Assert.Equal("-" + 5.3.ToString(), BasicHelpers.HcpDisplayString(-5.26, true));

        // 3.4 ft is 40.8 in, which rounds to 41.
        Assert.Equal(41, BasicHelpers.feetToInches(3.4));
        // Whole numbers are read as inches: 50 is 4 ft 2 in, an exact 48 drops the inches and
        // anything under a foot drops the feet, while 3.5 comes out as 3'-6", that is 42 inches.
        Assert.Equal("4'-2\"", BasicHelpers.toFeetInchesString(50));
        Assert.Equal("4'", BasicHelpers.toFeetInchesString(48));
        Assert.Equal("5\"", BasicHelpers.toFeetInchesString(5));
        Assert.Equal("0\"", BasicHelpers.toFeetInchesString(0));
        Assert.Equal("3'-6\"", BasicHelpers.toFeetInchesString(3.5));

        // A longer string is trimmed, cut to 5 characters and given an ellipsis; " hi " fits
        // within 5 and comes back untrimmed.
        Assert.Equal("hello\u2026", BasicHelpers.TrimStringLength("  hello world ", 5));
        Assert.Equal(" hi ", BasicHelpers.TrimStringLength(" hi ", 5));
        Assert.Equal("Fast green", BasicHelpers.GetEnumDisplayName(Surface.FAST));
        Assert.Equal("SLOW", BasicHelpers.GetEnumDisplayName(Surface.SLOW));
    }

    [Fact]
    public void HelpersCheckEmailAddresses()
    {
        // "ab@cd" fails because its domain has no dot, the rule the localhost case below names.
        Assert.True(BasicHelpers.ValidateEmailAddress("a@b.co"));
        Assert.False(BasicHelpers.ValidateEmailAddress("ab@cd"));

        string reason = string.Empty;
        Assert.True(BasicHelpers.ValidateEmailAddress(" golfer.one@mail.example.com ", ref reason));
        Assert.False(BasicHelpers.ValidateEmailAddress("golfer@localhost", ref reason));
        Assert.Equal("Domain must contain at least one dot.", reason);
        Assert.False(BasicHelpers.ValidateEmailAddress("a..b@example.com", ref reason));
        Assert.Equal("Local part cannot contain consecutive dots.", reason);
        Assert.False(BasicHelpers.ValidateEmailAddress("a@b@example.com", ref reason));
        Assert.Equal("Email address must contain exactly one '@' symbol.", reason);
    }

    [Fact]
    public void HelpersTruncateAndConvert()
    {
        // Truncate cuts toward zero, so -2.37 gives -2.3, not -2.4; TruncateToHalfDecimal drops
        // 3.7 to the multiple of 0.5 below it.
        Assert.Equal(2.3m, BasicHelpers.Truncate(2.37m, 1));
        Assert.Equal(-2.3m, BasicHelpers.Truncate(-2.37m, 1));
        Assert.Equal(3.0, BasicHelpers.TruncateToHalfDecimal(3.7));
        Assert.Equal(3.5, BasicHelpers.TruncateToHalfDecimal(3.5));

        Assert.Equal(5.0, BasicHelpers.toMilesPerHour(88), 3);
        Assert.Equal(0.5, BasicHelpers.SinFromDegrees(30), 6);
        Assert.Equal(45.0, BasicHelpers.ArcTanToDegrees(1), 6);
        Assert.Equal(5.0, BasicHelpers.HypotenuseFrom(3, 4), 6);
        // With step 0.5 the possible results run from 1.0 to 2.5; the upper end, 3.0, is not among
        // them.
        double random_value = BasicHelpers.randomBetween(1.0, 3.0, 0.5);
        Assert.Contains(random_value, new[] { 1.0, 1.5, 2.0, 2.5 });
    }

    [Fact]
    public void HelpersFormatDatesAndSpans()
    {
        // One day and five minutes shows only days and minutes, leaving out the zero hours; a span
        // under a minute gives an empty string.
        Assert.Equal("1d : 5m", BasicHelpers.FormatTimeSpan(new TimeSpan(1, 0, 5, 0)));
        Assert.Equal("2h : 30m", BasicHelpers.FormatTimeSpan(new TimeSpan(2, 30, 0)));
        Assert.Equal("", BasicHelpers.FormatTimeSpan(TimeSpan.FromSeconds(30)));
        Assert.Equal("Unknown", BasicHelpers.TimeSpan_ddhhmm(DateTime.Now, null));
        // Only the dates are compared, so 08:00 and 23:00 on the same day match.
        Assert.True(BasicHelpers.AreSameDay(new DateTime(2026, 3, 1, 8, 0, 0), new DateTime(2026, 3, 1, 23, 0, 0)));
        Assert.True(BasicHelpers.IsToday(DateTime.Now));
    }
}
