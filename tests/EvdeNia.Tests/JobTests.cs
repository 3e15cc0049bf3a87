/*
 * Drives the built LanreVel as a child process in console mode, typing answers on standard input
 * and checking its exit code, its combined output, the newest log file and what it leaves under
 * Root and in the registry folder. Tests that need an installed host first call Install, which
 * goes through the leftover-data path. Exit code 0 marks success and 1 a failure; in these cases 2
 * marks a job stopped by a typed answer, with nothing installed or removed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using EvdeNia.Setup;
using Xunit;

namespace EvdeNia.Tests;

/// <summary>Each job as its user runs it: the built LanreVel, its switches, the answers typed on standard input.</summary>
public sealed class JobTests : TempFolder
{
    /// <summary>
    /// Built once for the whole run: walks up from the test output folder to the one holding
    /// stubs/package and zips it into its own temp folder, outside every test's Temp, so no test's
    /// Dispose deletes it; the EvdeNia-&lt;version&gt;.zip name is the form Packages.Local reads a
    /// version from.
    /// </summary>
    static readonly Lazy<string> PackageZip = new(() =>
    {
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "package"))) repo = Path.GetDirectoryName(repo)!;
        var zip = Path.Combine(Directory.CreateTempSubdirectory("evdenia-package-").FullName, "EvdeNia-1.0.0.zip");
        ZipFile.CreateFromDirectory(Path.Combine(repo, "stubs", "package"), zip);
        return zip;
    });

    static string Package => PackageZip.Value;

    /// <summary>Runs LanreVel on the console; the feed is always an empty folder unless the test names one.</summary>
    (int Code, string Output) Run(string input, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LanreVel"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The test's switches come first; --console makes the dialogs read standard input, and
        // CreateDirectory simply returns the feed folder when an earlier run in the same test
        // already made it.
        foreach (var a in args.Concat(["--console", "--host-feed", Directory.CreateDirectory(Path.Combine(Temp, "feed")).FullName]))
            psi.ArgumentList.Add(a);
        using var setup = Process.Start(psi)!;
        // Closing input after all answers means a prompt past them meets end of input instead of
        // waiting forever.
        setup.StandardInput.Write(input);
        setup.StandardInput.Close();
        // Both streams are drained asynchronously before WaitForExit so a full pipe can't stall
        // the child; they are then joined, so assertions don't depend on which stream a message
        // used.
        var output = setup.StandardOutput.ReadToEndAsync();
        var error = setup.StandardError.ReadToEndAsync();
        setup.WaitForExit();
        return (setup.ExitCode, output.Result + error.Result);
    }

    static string Log()
        => File.ReadAllText(new DirectoryInfo(Path.Combine(Machine.ProgramData, "logs")).GetFiles().MaxBy(f => f.LastWriteTimeUtc)!.FullName);

    /// <summary>
    /// An empty database file alone makes Machine.State report Leftover, so the job takes the
    /// reinstall-over-data path.
    /// </summary>
    void Leftover() => Write("root/state/evdenia.db", "");

    void Install()
    {
        Leftover();
        // Agent port 5191, not a default, lets InstalledOpensTheGuiAtTheAgentPort show that the
        // GUI link uses the recorded port.
        Assert.Equal(0, Run("1\n1\n", "--root", Root, "--package", Package, "--agent-port", "5191").Code);
    }

    [Fact]
    public void FreshInstallIsStoppedByTheMachineCheck()
    {
        // Port 0 lets the system pick a free port; the listener stays open through the run, so
        // that port is busy when passed as --http-port. The output must report both the unmet
        // system requirement and the busy port, the agent executable must not appear, and Root
        // must not exist, so the check runs before anything is written.
        using var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        var port = ((IPEndPoint)held.LocalEndpoint).Port;
        var (code, output) = Run("", "--root", Root, "--package", Package, "--http-port", port.ToString());
        Assert.Equal(1, code);
        Assert.Contains("Cần Windows Server 2019 / Windows 10 1809", output);
        Assert.Contains($"Cổng {port} đang có chương trình khác nghe", output);
        Assert.DoesNotContain("EvdeNia.Agent.exe", output);
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void ReinstallOverLeftoverDataTakesTheProfileAndItsOverride()
    {
        // host.json without the service key still counts as Leftover. The --sql switch overrides
        // the profile's sql while its ports and GUI host pass through, as the logged agent command
        // line shows; host.json ends with the new version and the profile's agent port.
        Write("root/state/host.json", """{"version":"0.9.0"}""");
        var config = Write("profile.json", """{"sql":"profile-sql","guiHost":"gui.example","ports":{"agent":5190,"https":8443}}""");
        var (code, output) = Run("1\n1\n", "--root", Root, "--package", Package, "--config", config, "--sql", "switch-sql");
        Assert.Equal(0, code);
        Assert.Contains("XONG – EvdeNia 1.0.0.", output);
        Assert.Contains("""{"version":"1.0.0","agentPort":5190}""", File.ReadAllText(Path.Combine(Root, "state", "host.json")));
        var log = Log();
        Assert.Contains($"first-run --root {Root} --setup-exe ", log);
        Assert.Contains($"--sql switch-sql --https-port 8443 --agent-port 5190 --gui-host gui.example --config {config}", log);
        // The one-time setup link with its ?t= token appears on the console but never in the log.
        Assert.Contains("http://127.0.0.1:5190/setup?t=", output);
        Assert.DoesNotContain("?t=", log);
    }

    [Fact]
    public void AgentFailureEndsTheInstallWithItsExitCode()
    {
        Leftover();
        Write("root/bin", "");                                  // the agent can't make bin/1.0.0
        var (code, output) = Run("1\n1\n", "--root", Root, "--package", Package);
        // The agent's failure ends the job with exit code 1 and no completion message.
        Assert.Equal(1, code);
        Assert.Contains("Cài EvdeNia lỗi", output);
        Assert.DoesNotContain("XONG", output);
    }

    [Fact]
    public void LeftoverDataInstallIntoAnotherFolderNeedsARootedPath()
    {
        Leftover();
        // Answer 2 picks another folder and not/rooted is the typed path; a relative path ends the
        // job with code 2 and nothing installed.
        Assert.Equal(2, Run("2\nnot/rooted\n", "--root", Root, "--package", Package).Code);
        Assert.False(File.Exists(Path.Combine(Root, "state", "host.json")));
    }

    [Fact]
    public void InstalledOpensTheGuiAtTheAgentPort()
    {
        Install();
        // Answer 1 without a package opens the GUI at the recorded agent port; the empty feed
        // folder makes the update check fail with a message, yet the job still exits 0.
        var (code, output) = Run("1\n", "--root", Root);
        Assert.Equal(0, code);
        Assert.Contains("http://127.0.0.1:5191/", output);
        Assert.Contains("Không kiểm được bản mới: Kho không có feed.json.", output);
    }

    [Fact]
    public void InstalledRepairsThroughTheInstalledAgent()
    {
        Install();
        // Answer 2 repairs through the agent under bin/1.0.0/agent; once that folder is gone,
        // repair fails with code 1.
        var (code, output) = Run("2\n", "--root", Root);
        Assert.Equal(0, code);
        Assert.Contains("Đã sửa chữa EvdeNia", output);

        Directory.Delete(Path.Combine(Root, "bin", "1.0.0", "agent"), recursive: true);
        (code, output) = Run("2\n", "--root", Root);
        Assert.Equal(1, code);
        Assert.Contains("bản cài hỏng", output);
    }

    [Fact]
    public void UninstallKeepingDataLeavesALeftover()
    {
        Install();
        // The two runs differ only in the second answer: the first stops with code 2 and the
        // service key intact, the second removes the service but keeps host.json, leaving a
        // Leftover state.
        Assert.Equal(2, Run("1\n2\n1\n", "--uninstall", "--root", Root).Code);
        Assert.True(Directory.Exists(ServiceKey));

        Assert.Equal(0, Run("1\n1\n1\n", "--uninstall", "--root", Root).Code);
        Assert.False(Directory.Exists(ServiceKey));
        Assert.True(File.Exists(Path.Combine(Root, "state", "host.json")));
        Assert.Equal(HostState.Leftover, Machine.State(Root));
    }

    [Fact]
    public void UninstallWithYesKeepsDataWithoutAQuestion()
    {
        Install();
        // --yes with no input takes the keep-data uninstall without showing the question.
        var (code, output) = Run("", "--uninstall", "--yes", "--root", Root);
        Assert.Equal(0, code);
        Assert.Contains("--keep-data", output);
        Assert.DoesNotContain("Gỡ EvdeNia", output);
        Assert.Equal(HostState.Leftover, Machine.State(Root));
    }

    [Fact]
    public void UninstallPurgeNeedsTheMachineName()
    {
        Install();
        // Purging asks for the machine name last: a wrong name stops with code 2 and Root kept,
        // the right one deletes Root and logs the agent's purge command.
        Assert.Equal(2, Run("2\n1\n1\nnot-this-machine\n", "--uninstall", "--root", Root).Code);
        Assert.True(Directory.Exists(Root));

        Assert.Equal(0, Run($"2\n1\n1\n{Environment.MachineName}\n", "--uninstall", "--root", Root).Code);
        Assert.False(Directory.Exists(Root));
        Assert.Contains($"uninstall --root {Root} --yes --purge --final-backup ", Log());
    }

    [Fact]
    public void UnsignedPackageIsRefusedWithoutConsent()
    {
        Leftover();
        // The test package has no .release.json beside it, so it counts as unsigned; refusing at
        // the second prompt and running with --yes both stop with code 1 before the agent runs, so
        // --yes doesn't stand for consent.
        var asked = Run("1\n0\n", "--root", Root, "--package", Package);
        var unattended = Run("", "--yes", "--root", Root, "--package", Package);
        foreach (var (code, output) in new[] { asked, unattended })
        {
            Assert.Equal(1, code);
            Assert.Contains("Đã dừng – gói không có chữ ký.", output);
            Assert.DoesNotContain("EvdeNia.Agent.exe", output);
        }
    }

    [Fact]
    public void FeedWhoseSignatureDoesNotVerifyIsRefused()
    {
        Leftover();
        // The feed is valid JSON with no products plus a .sig that doesn't verify; the job must
        // stop with code 1 before writing host.json or a service key.
        var feed = Path.GetDirectoryName(Write("signed-feed/feed.json", """{"format":1,"minSetupProtocol":1,"products":[]}"""))!;
        Write("signed-feed/feed.json.sig", Convert.ToBase64String(new byte[64]));
        var (code, output) = Run("1\n", "--root", Root, "--host-feed", feed);
        Assert.Equal(1, code);
        Assert.Contains("Chữ ký danh mục của kho phát hành không hợp lệ", output);
        Assert.False(File.Exists(Path.Combine(Root, "state", "host.json")));
        Assert.False(Directory.Exists(ServiceKey));
    }
}
