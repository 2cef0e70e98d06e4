namespace PrintAggregator.Core;

/// <summary>
/// The app's local files, all below its own folder in the user's local application data.
/// </summary>
public static class AgentPaths
{
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrintAggregator");

    public static readonly string CacheRoot = Path.Combine(Root, "cache");
    public static readonly string TempRoot = Path.Combine(Root, "temp");

    /// <summary>
    /// One completed print job id a line.
    /// </summary>
    public static readonly string CompletedJobsFile = Path.Combine(Root, "completed-jobs.txt");

    /// <summary>
    /// One JSON object a line.
    /// </summary>
    public static readonly string OrderHistoryFile = Path.Combine(Root, "order-history.jsonl");

    public static readonly string SettingsFile = Path.Combine(Root, "settings.json");
}
