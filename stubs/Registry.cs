// Stand-in for the Windows registry, compiled into LanreVel only off Windows (see EvdeNia.csproj):
// a key is a folder under $REGISTRY_ROOT (unset: the temp folder's "registry"), the hive a folder
// in it, subkeys subfolders; a value is a file named after it, holding its text. Only what Machine
// calls is here.
namespace Microsoft.Win32;

internal enum RegistryHive
{
    LocalMachine,
}

internal enum RegistryView
{
    Registry64,
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string folder;

    private RegistryKey(string folder) => this.folder = folder;

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var root = Environment.GetEnvironmentVariable("REGISTRY_ROOT");
        return new(Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "registry") : root, hive.ToString()));
    }

    /// <summary>A missing key gives null, as on Windows.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        var sub = Path.Combine([folder, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
        return Directory.Exists(sub) ? new RegistryKey(sub) : null;
    }

    public object? GetValue(string name)
    {
        var file = Path.Combine(folder, name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public string[] GetValueNames() => Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>().ToArray();

    public void Dispose()
    {
    }
}
