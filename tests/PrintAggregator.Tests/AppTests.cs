/*
 * Drives Program.Main end to end through each command, captures standard output and requires exit
 * code 0 every time. All files land in the temporary local application data folder that TestSetup
 * chooses: history, completed ids, the restart stamp and the startup value. They persist across
 * the tests of one run, so the test that counts history lines deletes the file first. Input JSON
 * is written to system temp files.
 */
using ClosedXML.Excel;
using PrintAggregator.App;
using PrintAggregator.Core;

namespace PrintAggregator.Tests;

public class AppTests
{
    /// <summary>
    /// Swaps Console.Out for a StringWriter so the returned text is what Main printed. The finally
    /// restores the old writer even when Main throws or the exit-code assertion fails, so later
    /// tests still write to the real console.
    /// </summary>
    private static string Run(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(args));
        }
        finally
        {
            Console.SetOut(previous);
        }

        return output.ToString();
    }

    /// <summary>
    /// GetTempFileName creates an empty, uniquely named file; the text overwrites it and the path
    /// is handed to a command.
    /// </summary>
    private static string TempFile(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void PrintRendersAJobOnceAndRecordsItOnce()
    {
        // Other tests also append history, so deleting the file first makes the single-line check
        // count only this test's runs.
        File.Delete(AgentPaths.OrderHistoryFile);
        // Only the {{...}} parts interpolate in this $$ raw string. A fresh Guid keeps the job id
        // out of the shared completed-jobs file.
        var job = TempFile($$"""
{
  "print_job_id": "pj-{{Guid.NewGuid()}}", "order_id": "o-88",
  "printer": { "system_name": "TM_T20", "name": "Bar" }, "route": { "key": "bar", "name": "Bar" },
  "order_summary": { "provider": "doordash", "provider_order_id": "DD-88", "received_at": "2026-12-13T18:30:00Z" },
  "order": { "orderNumber": "88", "items": [{ "name": "Tea", "price": 2 }] }
}
""");

        var first = Run("print", job);
        // The second run must hit Main's completed-id check: it prints the notice, no ticket, and
        // no new history line.
        var second = Run("print", job);

        Assert.Contains("Order #88", first);
        // The order has no currency or quantity, yet the expected line shows 1 x and CAD, and
        // price 2 as 2.00.
        Assert.Contains("1 x Tea  2.00 CAD", first);
        Assert.Contains("already printed", second);
        Assert.DoesNotContain("Tea", second);
        // Single proves the repeat run added no history row; the job's printer display name Bar
        // appears as printer_name.
        Assert.Contains("\"printer_name\":\"Bar\"", Assert.Single(File.ReadAllLines(AgentPaths.OrderHistoryFile)));
    }

    [Fact]
    public void PreviewRendersTheBuiltInSample()
    {
        // With no order file, preview renders the built-in sample, order 1024.
        var ticket = Run("preview");

        Assert.Contains("Order #1024", ticket);
        Assert.Contains("2 x Fries  4.50 CAD", ticket);
    }

    [Fact]
    public void RecentRestartStampStopsANewLaunch()
    {
        var stamp = Path.Combine(AgentPaths.Root, "ui-restart.stamp");
        var text = DateTimeOffset.UtcNow.AddSeconds(-5).ToString("O");
        Directory.CreateDirectory(AgentPaths.Root);
        File.WriteAllText(stamp, text);

        // The stamp was written five seconds ago, and TryRestart must leave its text unchanged.
        CrashRecovery.TryRestart();

        Assert.Equal(text, File.ReadAllText(stamp));
    }

    [Fact]
    public void StartupOnWritesTheRunValueAndOffRemovesIt()
    {
        // Registry keeps each key as a folder and each value as a file, so the Run value named
        // PrintAggregator is this file.
        var value = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "registry", "HKEY_CURRENT_USER", "Software", "Microsoft", "Windows", "CurrentVersion", "Run", "PrintAggregator");

        Run("startup", "on");
        Assert.Equal($"\"{Environment.ProcessPath}\" --background", File.ReadAllText(value));

        Run("startup", "off");
        Assert.False(File.Exists(value));
        // Turning startup off again with the value already gone must still exit 0.
        Run("startup", "off");
    }

    [Fact]
    public void ExportSalesWritesTheSalesAndSummarySheets()
    {
        var report = TempFile("""
{
  "ok": true, "order_count": 5, "total_sales": 99.90, "currency": "CAD",
  "orders": [
    { "provider": "ubereats", "provider_order_id": "UE-77", "order_number": "77", "status": "completed",
      "received_at": "2026-12-12T18:30:00Z", "customer_address": "12 King Street West, Apt 1204",
      "subtotal": 19.00, "tip": null, "total": 21.40, "currency": "USD", "item_count": 3 },
    { "provider": "doordash", "provider_order_id": "DD-9001", "status": "new", "received_at": "yesterday", "total": 30.00 }
  ]
}
""");
        var output = Path.ChangeExtension(Path.GetTempFileName(), ".xlsx");

        Run("export-sales", report, output, "Queen St", "2026-12-06", "2026-12-13");

        using var workbook = new XLWorkbook(output);
        var sales = workbook.Worksheet("Sales");
        Assert.Equal("Provider Order ID", sales.Cell(1, 5).GetString());
        Assert.Equal("77", sales.Cell(2, 4).GetString());
        Assert.Equal(21.40, sales.Cell(2, 22).GetDouble());
        // A null tip leaves column 20 empty rather than writing zero.
        Assert.True(sales.Cell(2, 20).IsEmpty());
        Assert.Equal("USD", sales.Cell(2, 23).GetString());
        // The second order has no order_number, so its provider order id fills column 4. With no
        // currency of its own, it takes the report's CAD.
        Assert.Equal("DD-9001", sales.Cell(3, 4).GetString());
        Assert.Equal("CAD", sales.Cell(3, 23).GetString());
        // A received_at that is not a date is kept as text in both of the first two columns.
        Assert.Equal("yesterday", sales.Cell(3, 1).GetString());
        Assert.Equal("yesterday", sales.Cell(3, 2).GetString());
        Assert.All(Enumerable.Range(1, 13), column => Assert.InRange(sales.Column(column).Width, 9, 30));

        var summary = workbook.Worksheet("Summary");
        // These come from the report's order_count and total_sales, not the listed orders: 5, not
        // 2.
        Assert.Equal(5, summary.Cell("B6").GetDouble());
        Assert.Equal(99.90, summary.Cell("B7").GetDouble());
    }
}
