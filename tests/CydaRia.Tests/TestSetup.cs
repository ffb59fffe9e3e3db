using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The code keeps its state in statics and its files under ApplicationData, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaRia.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points ApplicationData ($XDG_CONFIG_HOME on Linux) at a fresh folder before any test touches
    /// RESettings, KnownDevices or RELogger.
    /// </summary>
    [ModuleInitializer]
    internal static void pointAppDataAtTempFolder()
    {
        string config_home = Path.Combine(Path.GetTempPath(), "cydaria-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(config_home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config_home);
    }
}
