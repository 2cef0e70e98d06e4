using System.Runtime.CompilerServices;

// The tests share the app's data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintAggregator.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the local application data at a fresh temporary folder before AgentPaths is first
    /// used, so no test reads or changes the user's real data.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Directory.CreateTempSubdirectory("PrintAggregator.Tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
