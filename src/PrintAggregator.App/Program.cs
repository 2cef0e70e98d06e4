/*
 * Runs one command per launch. Main loads the settings and a LocalStore first, then matches the
 * arguments against list patterns and passes the named files to the renderer, the Excel exporter
 * or StartupManager. A print job is checked against the store's completed ids before it is
 * rendered, and after rendering it is added to history and then marked completed, so running the
 * same job again prints only a notice. A bare launch, --background or --restarted prints the usage
 * and exits 0; any other arguments print it to standard error and return 1.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using PrintAggregator.Core;
using PrintAggregator.Storage;

namespace PrintAggregator.App;

/// <summary>
/// Command-line start: runs one job a launch with the real classes.
/// </summary>
public static class Program
{
    private const string Usage = """
Usage: PrintAggregator.App <command>
  print <job.json>
  preview [order.json]
  export-sales <report.json> <out.xlsx> <location> <from yyyy-MM-dd> <to yyyy-MM-dd>
  startup on|off
""";

    // The device API's names without a JsonPropertyName, such as "orders", are read ignoring case.
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static int Main(string[] args)
    {
        // This is registered before anything else runs, so an unhandled exception anywhere below,
        // settings loading included, still reaches CrashRecovery.TryRestart.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => CrashRecovery.TryRestart();
        var settings = AgentSettingsStore.Load();
        var store = new LocalStore();

        switch (args)
        {
            case ["print", var jobFile]:
                var job = JsonSerializer.Deserialize<ClaimedPrintJob>(File.ReadAllText(jobFile), Json)!;
                // A job id the store already lists stops here with exit code 0, so the same job
                // file is not reprinted and adds no second history line.
                if (store.IsCompleted(job.PrintJobId))
                {
                    Console.WriteLine($"Print job {job.PrintJobId} was already printed.");
                    return 0;
                }

                // No printer driver here: the ticket goes to standard output. History comes before
                // the marking, whose failure it must not stop.
                Console.Write(Encoding.UTF8.GetString(PrintTemplateRenderer.Render(job.Order, job.OrderSummary, settings.PrintTemplate)));
                store.AppendOrderHistory(job);
                store.MarkCompleted(job.PrintJobId);
                return 0;
            // The slice takes everything after preview, and the guard allows zero or one file.
            // With none, Preview gets null, which the tests show renders the built-in sample
            // order.
            case ["preview", .. var orderFile] when orderFile.Length <= 1:
                Console.Write(PrintTemplateRenderer.Preview(settings.PrintTemplate, orderFile.Length == 1 ? File.ReadAllText(orderFile[0]) : null));
                return 0;
            // Both dates must match yyyy-MM-dd exactly in the invariant culture. A value such as
            // 12/06/2026 matches no case here and falls to the default, which prints the usage and
            // returns 1.
            case ["export-sales", var reportFile, var outFile, var location, var from, var to]
                when DateTime.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromDate)
                    && DateTime.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var toDate):
                var report = JsonSerializer.Deserialize<DeviceSalesResponse>(File.ReadAllText(reportFile), Json)!;
                SalesExcelExporter.Export(outFile, report, location, fromDate, toDate);
                Console.WriteLine($"Wrote {report.Orders.Count} orders to {outFile}.");
                return 0;
            case ["startup", "on" or "off"]:
                // The pattern has already limited args[1] to on or off, so this maps on to true
                // and off to false.
                StartupManager.Apply(args[1] == "on");
                Console.WriteLine($"Start at sign-in is {args[1]}.");
                return 0;
            // StartupManager's startup entry launches with --background, as the startup test
            // shows. Such launches only show the usage and succeed, unlike unknown arguments.
            case [] or ["--background"] or ["--restarted"]:
                Console.WriteLine(Usage);
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 1;
        }
    }
}
