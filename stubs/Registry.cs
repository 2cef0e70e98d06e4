// Stand-in for the Windows registry (Microsoft.Win32), which these machines do not have. It is
// compiled into PrintAggregator.App only when the build does not run on Windows. Each key is a
// folder and each value a file holding its data, below "registry/HKEY_CURRENT_USER" in the user's
// local application data, so that values last from one run to the next. Only the members that
// StartupManager calls are here.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry", "HKEY_CURRENT_USER"));
}

internal enum RegistryValueKind
{
    String,
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _folder;

    public RegistryKey(string folder)
    {
        _folder = folder;
    }

    public RegistryKey? OpenSubKey(string name, bool writable) =>
        Directory.Exists(SubKeyFolder(name)) ? new RegistryKey(SubKeyFolder(name)) : null;

    public RegistryKey CreateSubKey(string name, bool writable) =>
        new(Directory.CreateDirectory(SubKeyFolder(name)).FullName);

    public void SetValue(string name, object value, RegistryValueKind valueKind) =>
        File.WriteAllText(Path.Combine(_folder, name), value.ToString());

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var file = Path.Combine(_folder, name);
        if (throwOnMissingValue && !File.Exists(file))
            throw new ArgumentException($"No value named {name}.", nameof(name));
        File.Delete(file);
    }

    public void Dispose()
    {
    }

    private string SubKeyFolder(string name) => Path.Combine([_folder, .. name.Split('\\')]);
}
