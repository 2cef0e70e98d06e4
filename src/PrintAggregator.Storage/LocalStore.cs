/*
 * Keeps the agent's local state on disk: completed print job ids, held in a set and mirrored to a
 * text file, and a JSON-lines order history. The constructor creates the directories, loads the
 * ids and runs one maintenance pass. Each successful history append counts toward another pass,
 * which deletes stale cache and temp files and trims the history. One lock guards the id set, the
 * history file and the counter, so appends and trims do not interleave.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PrintAggregator.Core;

namespace PrintAggregator.Storage
{
    public sealed class LocalStore
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Ordinal comparison means ids match exactly and case-sensitively.
        /// </summary>
        private readonly HashSet<string> _completedJobs;
        private int _historyWritesSinceMaintenance;

        public LocalStore()
        {
            Directory.CreateDirectory(AgentPaths.Root);
            Directory.CreateDirectory(AgentPaths.CacheRoot);
            Directory.CreateDirectory(AgentPaths.TempRoot);

            // Surrounding whitespace and blank lines are dropped on load, and repeated ids in the
            // file collapse into one entry.
            _completedJobs = File.Exists(AgentPaths.CompletedJobsFile)
                ? File.ReadLines(AgentPaths.CompletedJobsFile)
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0)
                    .ToHashSet(System.StringComparer.Ordinal)
                : new HashSet<string>(System.StringComparer.Ordinal);

            PerformMaintenance(AgentSettingsStore.Load());
        }

        public bool IsCompleted(string printJobId)
        {
            lock (_gate)
            {
                // The lock is needed because HashSet is not safe to read while another thread adds
                // to it.
                return _completedJobs.Contains(printJobId);
            }
        }

        public void MarkCompleted(string printJobId)
        {
            // Null, empty or whitespace ids are ignored and never written.
            if (string.IsNullOrWhiteSpace(printJobId))
            {
                return;
            }

            lock (_gate)
            {
                // Add returns false for an id already loaded or marked, so the file gains each id
                // only once.
                if (!_completedJobs.Add(printJobId))
                {
                    return;
                }

                File.AppendAllText(AgentPaths.CompletedJobsFile, printJobId + System.Environment.NewLine);
            }
        }

        public void AppendOrderHistory(ClaimedPrintJob job)
        {
            try
            {
                var row = new
                {
                    saved_at = System.DateTimeOffset.UtcNow,
                    print_job_id = job.PrintJobId,
                    order_id = job.OrderId,
                    printer_system_name = job.Printer.SystemName,
                    printer_name = job.Printer.Name,
                    route_key = job.Route.Key,
                    route_name = job.Route.Name,
                    order_summary = job.OrderSummary,
                    order = job.Order
                };

                // Serialization happens outside the lock; the saved_at name written here is the
                // property IsRecentHistoryLine reads back when trimming.
                var json = JsonSerializer.Serialize(row);
                lock (_gate)
                {
                    File.AppendAllText(AgentPaths.OrderHistoryFile, json + System.Environment.NewLine);
                    _historyWritesSinceMaintenance++;

                    // Every 50th history write triggers a cleanup, which also re-reads settings so
                    // changes take effect without a restart. The count is checked and reset under
                    // the same lock as the write.
                    if (_historyWritesSinceMaintenance >= 50)
                    {
                        _historyWritesSinceMaintenance = 0;
                        PerformMaintenance(AgentSettingsStore.Load());
                    }
                }
            }
            catch
            {
                // A failed history write must not prevent print marking.
            }
        }

        /// <summary>
        /// Called from AppendOrderHistory while _gate is held; TrimHistory takes the same lock
        /// again, which C# locks allow on the same thread. An exception stops the remaining steps
        /// silently.
        /// </summary>
        public void PerformMaintenance(AgentSettings settings)
        {
            if (!settings.AutoCleanupLocalFiles)
            {
                return;
            }

            try
            {
                DeleteOldFiles(AgentPaths.CacheRoot, System.TimeSpan.FromDays(1));
                DeleteOldFiles(AgentPaths.TempRoot, System.TimeSpan.FromHours(6));
                TrimHistory(settings);
            }
            catch
            {
                // Local maintenance is best-effort.
            }
        }

        private static void DeleteOldFiles(string directory, System.TimeSpan maxAge)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            // Age is judged by last write time: with the 6-hour temp limit, a file written 7 hours
            // ago is deleted.
            var cutoff = System.DateTime.UtcNow - maxAge;
            foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                    // Skip files that are still in use.
                }
            }
        }

        private void TrimHistory(AgentSettings settings)
        {
            if (!File.Exists(AgentPaths.OrderHistoryFile))
            {
                return;
            }

            // Settings are clamped: LocalHistoryDays of 0 becomes 1 day, 400 becomes 365;
            // MaxHistoryEntries of 50 still keeps 100 lines.
            var cutoff = System.DateTimeOffset.UtcNow.AddDays(-System.Math.Clamp(settings.LocalHistoryDays, 1, 365));
            var maxEntries = System.Math.Clamp(settings.MaxHistoryEntries, 100, 10000);
            lock (_gate)
            {
                // Lines keep file order, so TakeLast keeps the last-appended entries; ToList reads
                // the whole file before it is overwritten.
                var lines = File.ReadLines(AgentPaths.OrderHistoryFile)
                    .Where(line => IsRecentHistoryLine(line, cutoff))
                    .TakeLast(maxEntries)
                    .ToList();

                // Writing a temp file and moving it over the original replaces the history in one
                // step instead of truncating it first.
                var temp = AgentPaths.OrderHistoryFile + ".tmp";
                File.WriteAllLines(temp, lines);
                File.Move(temp, AgentPaths.OrderHistoryFile, true);
            }
        }

        /// <summary>
        /// Lines without saved_at, or with a value that does not parse as a date, are kept; invalid
        /// JSON, including blank lines, makes the line count as old and be dropped.
        /// </summary>
        private static bool IsRecentHistoryLine(string line, System.DateTimeOffset cutoff)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                if (!document.RootElement.TryGetProperty("saved_at", out var savedAt))
                {
                    return true;
                }

                return !System.DateTimeOffset.TryParse(savedAt.GetString(), out var value) || value >= cutoff;
            }
            catch
            {
                return false;
            }
        }
    }
}
