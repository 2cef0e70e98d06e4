/*
 * Relaunches the running executable with "--restarted" after a crash. A timestamp file under
 * AgentPaths.Root suppresses any relaunch within 15 seconds of the last one, so a crash loop
 * stops.
 */
using System.Diagnostics;
using System.IO;
using PrintAggregator.Core;

namespace PrintAggregator.App;

/// <summary>
/// Relaunches the UI after an unhandled exception (with loop guard).
/// </summary>
public static class CrashRecovery
{
    private static readonly string StampFile = Path.Combine(AgentPaths.Root, "ui-restart.stamp");

    public static void TryRestart()
    {
        try
        {
            Directory.CreateDirectory(AgentPaths.Root);
            var now = DateTimeOffset.UtcNow;
            // Example: stamp 10:00:00Z, crash at 10:00:10Z gives 10 seconds, so no relaunch; an
            // unparsable stamp relaunches.
            if (File.Exists(StampFile)
                && DateTimeOffset.TryParse(File.ReadAllText(StampFile), out var last)
                && now - last < TimeSpan.FromSeconds(15))
                return;

            // Written before launching, so the new process sees it if it crashes quickly.
            File.WriteAllText(StampFile, now.ToString("O"));

            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--restarted",
                UseShellExecute = true,
            });
        }
        catch
        {
            // Never block shutdown.
        }
    }
}
