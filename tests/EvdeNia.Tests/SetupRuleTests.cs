/*
 * Checks setup rules in process, with no child program: options from profile and switches, host
 * state detection, package extraction and choice, masking of one-time links in the log, and
 * console dialogs. Each test works inside its own TempFolder.
 */
using System.IO.Compression;
using EvdeNia.Setup;
using Xunit;

namespace EvdeNia.Tests;

public sealed class SetupRuleTests : TempFolder
{
    [Fact]
    public void OptionsTakeTheProfileUnderTheSwitchesAndPassOnlyOtherPorts()
    {
        // The switch beats the profile for sql while root and guiHost come from the profile; the
        // out-of-range https port 70000 gives way to the default 443. PortArguments passes only
        // ports that differ from the defaults, plus --no-firewall because the profile turns the
        // firewall off.
        var config = Write("profile.json", """{"root":"/srv/evdenia","sql":"profile-sql","guiHost":"gui.example","ports":{"http":8080},"firewall":false}""");
        var options = SetupOptions.Parse(["--config", config, "--sql", "switch-sql", "--https-port", "70000"]);
        Assert.Equal(("/srv/evdenia", "switch-sql", "gui.example"), (options.Root, options.Sql, options.GuiHost));
        Assert.Equal(new SetupPorts(8080, 443, 5180, 5181, 5182), options.Ports);
        Assert.Equal(["--http-port", "8080", "--no-firewall"], options.PortArguments());
    }

    [Fact]
    public void StateReadsHostJsonDatabaseAndServiceKey()
    {
        // State goes from None to Leftover with only the database, to Installed once host.json has
        // a version and the service key exists; an unreadable host.json falls back to Leftover
        // instead of throwing.
        Assert.Equal(HostState.None, Machine.State(Root));
        Write("root/state/evdenia.db", "");
        Assert.Equal(HostState.Leftover, Machine.State(Root));
        Write("root/state/host.json", """{"version":"1.0.0"}""");
        Directory.CreateDirectory(ServiceKey);
        Assert.Equal(HostState.Installed, Machine.State(Root));
        Write("root/state/host.json", """{"version":""");
        Assert.Equal(HostState.Leftover, Machine.State(Root));
    }

    string Zip(string name, params string[] entries)
    {
        var zip = Path.Combine(Temp, name);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Each entry gets the text {} so every archive member has content.
        foreach (var entry in entries) using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("{}");
        return zip;
    }

    [Fact]
    public void ExtractFindsTheReleaseFileAndKeepsEntriesInside()
    {
        var target = Path.Combine(Temp, "out");
        // With a wrapping top folder, Extract returns the folder holding evdenia-release.json; an
        // entry leading out of the target, or a package without that file, raises SetupException.
        Assert.Equal(Path.Combine(target, "EvdeNia-1.0.0"), Packages.Extract(Zip("wrapped.zip", "EvdeNia-1.0.0/evdenia-release.json", "EvdeNia-1.0.0/agent/x"), target));
        Assert.Contains("ra ngoài", Assert.Throws<SetupException>(() => Packages.Extract(Zip("escape.zip", "../evil"), target)).Message);
        Assert.Contains("thiếu evdenia-release.json", Assert.Throws<SetupException>(() => Packages.Extract(Zip("bare.zip", "agent/x"), target)).Message);
    }

    [Fact]
    public void LocalTakesTheHighestVersionAndChecksItsDescriptor()
    {
        // Given no zip, Local picks 1.10.0 over 1.9.0 by numeric version, not text order, and
        // without a descriptor reports it unsigned.
        Zip("EvdeNia-1.9.0.zip", "a");
        var newest = Zip("EvdeNia-1.10.0.zip", "a");
        var local = Packages.Local(null, Temp);
        Assert.Equal((newest, "1.10.0", false), (local.Zip, local.Version, local.Signed));

        // A descriptor beside the zip whose hash and size don't match the file makes Local refuse
        // it.
        Write("EvdeNia-1.10.0.zip.release.json", """{"product":"EvdeNia","version":"1.10.0","sha256":"00","size":1,"signature":""}""");
        Assert.Contains("không khớp", Assert.Throws<SetupException>(() => Packages.Local(newest, Temp)).Message);
    }

    [Fact]
    public void LogKeepsOneTimeLinksOnTheConsoleOnly()
    {
        // Console.Out is swapped to capture what the log shows and restored in finally so later
        // tests get the real console.
        var console = Console.Out;
        var shown = new StringWriter();
        Console.SetOut(shown);
        try
        {
            var log = new SetupLog(Path.Combine(Temp, "setup.log"));
            log.Write("Mở http://127.0.0.1:5180/setup?t=secret");
            log.Write("Cài EvdeNia");
        }
        finally { Console.SetOut(console); }
        // The link keeps its token on screen, while the file holds a placeholder in its place and
        // ordinary lines unchanged.
        Assert.Contains("setup?t=secret", shown.ToString());
        var file = File.ReadAllText(Path.Combine(Temp, "setup.log"));
        Assert.DoesNotContain("secret", file);
        Assert.Contains("(liên kết một lần – chỉ hiện trên màn hình)", file);
        Assert.Contains("Cài EvdeNia", file);
    }

    static T Answer<T>(string input, Func<T> dialog)
    {
        var (reader, writer) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(input));
        Console.SetOut(new StringWriter());
        // Forces console dialogs so prompts read the swapped input; their output is discarded.
        Dialogs.UseConsole = true;
        try { return dialog(); }
        finally { Console.SetIn(reader); Console.SetOut(writer); }
    }

    [Fact]
    public void ConsoleDialogsAskAgainOutOfRangeAndTakeTheDefault()
    {
        Dialogs.Choice[] choices = [new(1, "một"), new(3, "ba"), new(4, "bốn")];
        // Typed numbers are positions in the list: 7 is out of range and x not a number, both
        // asked again, then 3 gives the third choice's value 4; an empty line takes the first
        // choice, and at end of input Pick returns defaults, 3 being the value of choices[1], the
        // defaultRadio index.
        Assert.Equal(4, Answer("7\nx\n3\n", () => Dialogs.Ask("?", null, choices)));
        Assert.Equal(1, Answer("\n", () => Dialogs.Ask("?", null, choices)));
        Assert.Equal(new Dialogs.Answer(1, 3, false), Answer("", () => Dialogs.Pick("?", null, choices, "tick", "OK", defaultRadio: 1)));
    }
}
