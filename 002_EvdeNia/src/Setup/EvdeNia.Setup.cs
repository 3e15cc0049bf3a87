/*
 * Probes the local machine for an EvdeNia setup: it reads the install root from the 64-bit
 * registry, decides from host.json, the database file and the agent service whether a prior
 * install exists, and lists blocking problems and warnings before installing. Check relies on
 * SqlInstances and the live TCP listener table, while State relies on Host and ServiceExists. Open
 * shows a URL to the user and falls back to printing it.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using EvdeNia.Contracts;

namespace EvdeNia.Setup;
static class Machine
{
    public static string ProgramData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvdeNia");
    public static string InstalledSetupExe => Path.Combine(ProgramData, "LanreVel.exe");
    public static string Root()
    {
        // Registry64 reads the 64-bit hive even from a 32-bit process, so the redirected
        // WOW6432Node copy is not consulted.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\EvdeNia");
        var v = key?.GetValue("Root") as string;
        // A missing or empty Root value falls back to C:\EvdeNia.
        return string.IsNullOrEmpty(v) ? @"C:\EvdeNia" : v;
    }
    public static bool ServiceExists(string name)
    {
        // Only the existence of the service's key is tested; its values are not read.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        return key is not null;
    }
    public static HostJson? Host(string root)
    {
        var file = Path.Combine(root, "state", "host.json");
        if (!File.Exists(file))
        {
            return null;
        }

        try
        {
            // A file holding the JSON literal null also yields null, while IO errors are not
            // caught here and propagate.
            return JsonSerializer.Deserialize(File.ReadAllText(file), SetupJson.Default.HostJson);
        }
        catch (JsonException)
        {
            return null; // a half-written/corrupt host.json must not crash install probes
        }
    }
    public static HostState State(string root)
    {
        // Installed needs both a parsed host.json and the agent service; a host.json without the
        // service falls through to Leftover.
        var host = Host(root);
        if (host is not null && ServiceExists("EvdeNia.Agent"))
        {
            return HostState.Installed;
        }

        // No host.json and no database file means nothing was installed; either file present
        // without a registered EvdeNia.Agent service counts as a leftover install.
        return host is null && !File.Exists(Path.Combine(root, "state", "evdenia.db"))
            ? HostState.None
            : HostState.Leftover;
    }
    /// <summary>
    /// Both lists start empty and only grow, so two empty lists mean no check found a problem.
    /// </summary>
    public static (List<string> blocking, List<string> warn) Check(string root, SetupPorts ports)
    {
        var blocking = new List<string>();
        var warn = new List<string>();
        var osv = Environment.OSVersion.Version;
        if (osv.Build < 17763)
        {
            blocking.Add($"Cần Windows Server 2019 / Windows 10 1809 trở lên (máy đang chạy bản {osv}).");
        }

        try
        {
            // GetFullPath turns a relative root into an absolute path so that GetPathRoot yields a
            // drive; malformed paths land in the catch below.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
            if (!drive.IsReady)
            {
                blocking.Add($"Ổ {drive.Name} không sẵn sàng.");
            }
            else if (drive.AvailableFreeSpace < 2147483648)
            {
                blocking.Add($"Ổ {drive.Name} còn {drive.AvailableFreeSpace / 1024 / 1024} MB – cần ít nhất 2 GB.");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            blocking.Add("Thư mục cài không hợp lệ: " + root + ".");
        }

        // The listener ports are read once into a set, and the Where filters skip ports that are
        // zero or negative.
        var listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).ToHashSet();
        foreach (var p in new[] { ports.Http, ports.Https }.Where(p => p > 0))
        {
            if (listening.Contains(p))
            {
                blocking.Add($"Cổng {p} đang có chương trình khác nghe (IIS, nginx…) – EvdeNia cần cổng {p} cho các website. Tắt chương trình đó rồi chạy lại.");
            }
        }

        // Busy internal ports only warn, unlike HTTP and HTTPS, whose conflicts are blocking.
        foreach (var p in new[] { ports.Agent, ports.ProxyAdmin, ports.SiteApi }.Where(p => p > 0))
        {
            if (listening.Contains(p))
            {
                warn.Add($"Cổng {p} (nội bộ của EvdeNia) đang bận.");
            }
        }

        // Detection reads only the local registry, so a remote SQL Server still produces this
        // warning.
        if (SqlInstances().Count == 0)
        {
            warn.Add("Chưa thấy SQL Server trên máy này. EvdeNia vẫn cài được – nhập máy chủ SQL ở GUI sau, hoặc cài SQL Server Express trước.");
        }

        return (blocking, warn);
    }
    public static IReadOnlyList<string> SqlInstances()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        // The default instance MSSQLSERVER maps to "." and a named instance such as SQLEXPRESS
        // maps to ".\SQLEXPRESS". A missing key gives an empty list.
        return key?.GetValueNames().Select(n => n.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : ".\\" + n).ToList() ?? new List<string>();
    }
    public static void Open(string url)
    {
        try
        {
            var psi = new ProcessStartInfo("explorer.exe");
            psi.ArgumentList.Add(url); // ArgumentList quotes each element — safe for any URL, unlike string-concatenated Arguments
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // If explorer.exe cannot be started, the URL is printed so the user can open it by
            // hand.
            Console.WriteLine("Mở trình duyệt tới: " + url);
        }
    }
}
record PackageDescriptor(string Product, string Version, string Sha256, long Size, string Signature, IReadOnlyList<string>? Signatures = null);
