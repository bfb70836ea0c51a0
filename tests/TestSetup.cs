/*
 * Points the program's app data folder at a fresh temporary folder before any test runs, so the
 * config, logs, session file and local databases never touch the user's own folder. Tests share
 * the config cache and the app data folder, so they run one at a time.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MitaRix.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void PointAppDataAtTempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mitarix-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MITARIX_APPDATA", folder);
    }
}
