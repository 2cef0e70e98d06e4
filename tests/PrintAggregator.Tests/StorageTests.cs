/*
 * Checks LocalStore and AgentSettingsStore against the files under AgentPaths. New instances are
 * used so that what is checked is what reached disk.
 */
using System.Text.Json;
using PrintAggregator.Core;
using PrintAggregator.Storage;

namespace PrintAggregator.Tests;

public class StorageTests
{
    [Fact]
    public void CompletedJobIsKnownToANewStoreOnceAndBlankIdIsNotRecorded()
    {
        // A fresh Guid keeps the id unique in the completed-jobs file, which the tests share.
        var id = "pj-" + Guid.NewGuid();
        var store = new LocalStore();
        // Marking the same id twice must write it once, and a whitespace id must write nothing.
        store.MarkCompleted(id);
        store.MarkCompleted(id);
        store.MarkCompleted("  ");

        // A second store must know the id from the file alone.
        Assert.True(new LocalStore().IsCompleted(id));
        var lines = File.ReadAllLines(AgentPaths.CompletedJobsFile);
        Assert.Single(lines, id);
        Assert.DoesNotContain(lines, line => line.Trim().Length == 0);
    }

    [Fact]
    public void EachAppendedJobAddsOneHistoryLine()
    {
        // Starting with no history makes the two appends the only lines.
        File.Delete(AgentPaths.OrderHistoryFile);
        var store = new LocalStore();
        using var order = JsonDocument.Parse("""{ "orderNumber": "7" }""");
        var job = new ClaimedPrintJob { PrintJobId = "pj-7", OrderId = "o-7", Order = order.RootElement };

        store.AppendOrderHistory(job);
        store.AppendOrderHistory(job);

        var lines = File.ReadAllLines(AgentPaths.OrderHistoryFile);
        Assert.Equal(2, lines.Length);
        // Each line is a whole JSON object, with the order embedded as an object rather than a
        // string.
        var row = JsonDocument.Parse(lines[1]).RootElement;
        Assert.Equal("pj-7", row.GetProperty("print_job_id").GetString());
        Assert.Equal("7", row.GetProperty("order").GetProperty("orderNumber").GetString());
    }

    [Fact]
    public void MaintenanceTrimsHistoryByAgeAndCountUnlessCleanupIsOff()
    {
        var store = new LocalStore();
        // Builds 105 lines saved now, with n from 0 to 104, then one line saved three days ago,
        // placed last.
        var recent = Enumerable.Range(0, 105).Select(n => $$"""{"saved_at":"{{DateTimeOffset.UtcNow:O}}","n":{{n}}}""");
        var old = $$"""{"saved_at":"{{DateTimeOffset.UtcNow.AddDays(-3):O}}","n":-1}""";
        File.WriteAllLines(AgentPaths.OrderHistoryFile, recent.Append(old));

        // With cleanup off, nothing is trimmed, even with a one-day age limit and zero entries
        // allowed.
        store.PerformMaintenance(new AgentSettings { AutoCleanupLocalFiles = false, LocalHistoryDays = 1, MaxHistoryEntries = 0 });
        Assert.Equal(106, File.ReadLines(AgentPaths.OrderHistoryFile).Count());

        // Entries below the floor of 100 are clamped up to it; the old line goes by age.
        store.PerformMaintenance(new AgentSettings { LocalHistoryDays = 1, MaxHistoryEntries = 0 });
        var kept = File.ReadAllLines(AgentPaths.OrderHistoryFile);
        // The old line goes by age, leaving 105. The cap of 100 then drops the first five lines (n
        // 0 to 4), so n 5 is first and n 104 last.
        Assert.Equal(100, kept.Length);
        Assert.EndsWith("\"n\":5}", kept[0]);
        Assert.EndsWith("\"n\":104}", kept[^1]);
    }

    [Fact]
    public void SettingsComeFromTheFileAndDefaultWithoutAReadableOne()
    {
        Directory.CreateDirectory(AgentPaths.Root);
        try
        {
            // The mixed-case names both bind because Load ignores case. The nested PrintTemplate
            // binds too, and unset fields keep their defaults.
            File.WriteAllText(AgentPaths.SettingsFile, """{ "autoCleanupLocalFiles": false, "LocalHistoryDays": 3, "PrintTemplate": { "ItemSpacing": 2 } }""");
            var settings = AgentSettingsStore.Load();
            Assert.False(settings.AutoCleanupLocalFiles);
            Assert.Equal(3, settings.LocalHistoryDays);
            Assert.Equal(2, settings.PrintTemplate.ItemSpacing);

            // Invalid JSON makes Load return the defaults, where AutoCleanupLocalFiles is true.
            File.WriteAllText(AgentPaths.SettingsFile, "not json");
            Assert.True(AgentSettingsStore.Load().AutoCleanupLocalFiles);
        }
        finally
        {
            // Deleting in finally keeps this settings file from reaching the other tests, which
            // run Main with whatever settings it loads.
            File.Delete(AgentPaths.SettingsFile);
        }

        // With no file at all, Load also gives the defaults.
        Assert.True(AgentSettingsStore.Load().AutoCleanupLocalFiles);
    }
}
