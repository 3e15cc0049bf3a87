/*
 * Builds the setup settings from command-line switches layered over a JSON install profile, then
 * turns the port settings back into switches for a child process. Parse reads --config and loads
 * that profile if the file exists, otherwise it starts from an empty one. For each setting, a
 * switch beats the profile value, which beats a built-in default. PortArguments emits only the
 * ports that differ from those defaults.
 */
using System.Text.Json;
using EvdeNia.Contracts;

namespace EvdeNia.Setup;

/// <summary>
/// Options seeded by the install profile named with <c>--config</c>, optionally
/// overridden by command-line switches.
/// </summary>
internal sealed record SetupOptions(
    string Root, string? Feed, string? Package, string? Sql, string? GuiHost,
    bool Uninstall, bool Console, bool Yes, SetupPorts Ports, bool NoFirewall,
    string? HostFeed = null, string? Config = null)
{
    public static SetupOptions Parse(string[] args)
    {
        string? cfg = Value("--config");
        string? config = string.IsNullOrEmpty(cfg) ? null : Path.GetFullPath(cfg);
        // A missing file and a JSON body of null both give an empty profile, so every default
        // applies.
        InstallProfile profile = config is not null && File.Exists(config)
            ? JsonSerializer.Deserialize(File.ReadAllText(config), SetupJson.Default.InstallProfile) ?? new InstallProfile()
            : new InstallProfile();

        InstallPorts ip = profile.Ports ?? new InstallPorts();
        // Each port takes the switch, else the profile value, else a fixed default; with no
        // --agent-port and a null profile Agent, the result is 5180.
        SetupPorts ports = new(
            Int("--http-port", ip.Http ?? 80), Int("--https-port", ip.Https ?? 443),
            Int("--agent-port", ip.Agent ?? 5180), Int("--proxy-admin-port", ip.ProxyAdmin ?? 5181),
            Int("--site-api-port", ip.SiteApi ?? 5182));

        // --yes also turns on Console, while Feed and Package come only from switches.
        return new SetupOptions(
            Root: Value("--root") ?? profile.Root!,
            Feed: Value("--feed"),
            Package: Value("--package"),
            Sql: Value("--sql") ?? profile.Sql,
            GuiHost: Value("--gui-host") ?? profile.GuiHost,
            Uninstall: Flag("--uninstall"),
            Console: Flag("--console") || Flag("--yes"),
            Yes: Flag("--yes"),
            Ports: ports,
            NoFirewall: Flag("--no-firewall") || profile.Firewall == false,
            HostFeed: Value("--host-feed") ?? profile.Updates?.Url,
            Config: config);

        string? Value(string name)
        {
            var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Only the first match counts, and a name given as the last argument has no value, so
            // it is treated as absent.
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        bool Flag(string name) => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

        // Text that is not a number, or out-of-range text such as "70000", quietly falls back to
        // the default instead of failing.
        int Int(string name, int fallback)
            => Value(name) is { } text && int.TryParse(text, out int v) && v is >= 0 and <= 65535 ? v : fallback;
    }

    /// <summary>Re-encode the effective ports into the child-process argument list.</summary>
    public List<string> PortArguments()
    {
        List<string> list = [];
        (string flag, int value, int fallback)[] pairs =
        [
            ("--http-port", Ports.Http, 80), ("--https-port", Ports.Https, 443),
            ("--agent-port", Ports.Agent, 5180), ("--proxy-admin-port", Ports.ProxyAdmin, 5181),
            ("--site-api-port", Ports.SiteApi, 5182),
        ];
        foreach ((string flag, int value, int fallback) in pairs)
        {
            // These defaults match the ones in Parse, so leaving them out still reproduces the
            // same ports.
            if (value != fallback)
            {
                list.AddRange([flag, value.ToString()]);
            }
        }

        // NoFirewall may come from the profile alone, so it is passed on as an explicit switch.
        if (NoFirewall)
        {
            list.Add("--no-firewall");
        }

        return list;
    }
}

internal sealed record SetupPorts(int Http, int Https, int Agent, int ProxyAdmin, int SiteApi);
