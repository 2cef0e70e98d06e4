using System.Text.Json;

namespace PrintAggregator.Core;

/// <summary>
/// Local settings, read from AgentPaths.SettingsFile. The defaults are those of a fresh install.
/// </summary>
public sealed class AgentSettings
{
    public bool AutoCleanupLocalFiles { get; set; } = true;
    public int LocalHistoryDays { get; set; } = 30;
    public int MaxHistoryEntries { get; set; } = 1000;
    public PrintTemplateOptions PrintTemplate { get; set; } = new();
}

public static class AgentSettingsStore
{
    /// <summary>
    /// Reads the settings file as JSON, names ignoring case. A missing or unreadable file gives
    /// the defaults.
    /// </summary>
    public static AgentSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AgentSettings>(
                File.ReadAllText(AgentPaths.SettingsFile),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AgentSettings();
        }
        catch
        {
            return new AgentSettings();
        }
    }
}
