/*
 * Adds or removes a per-user Run registry value, creating the key if needed, so Windows starts
 * this executable with "--background" at logon.
 */
using Microsoft.Win32;

namespace PrintAggregator.App;

public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PrintAggregator";

    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKey, writable: true);

        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
            return;

        // Quoting keeps a path containing spaces intact.
        key.SetValue(ValueName, $"\"{exe}\" --background", RegistryValueKind.String);
    }
}
