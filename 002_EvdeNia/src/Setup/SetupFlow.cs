/*
 * Drives the installer's paths: a fresh install, a menu for an existing install, and a menu for
 * data left by an earlier install. Each path that changes the machine hands the work to an agent
 * executable run as a child process with a verb such as first-run, repair, upgrade or uninstall.
 * AcquireAsync supplies the package, preferring one beside the installer and otherwise downloading
 * from the release feed. The package is extracted under the ProgramData setup folder, and that
 * extract is deleted after the agent exits. Run captures the agent's output so callers can show
 * its last non-empty line as the result. Return codes are process-style: 0 for success, 1 when
 * machine checks block, 2 for cancel or bad input, and otherwise the agent's exit code.
 */
using System.Diagnostics;
using EvdeNia.Contracts;

namespace EvdeNia.Setup;

/// <summary>
/// Bộ cài EvdeNia: kiểm máy, lấy gói đã ký rồi để agent cài các dịch vụ Windows.
/// Cấu hình SQL và tên miền GUI làm trên GUI sau khi cài.
///
/// Các tình huống: mới vào, đã cài (sửa chữa/nâng cấp/gỡ), còn dữ liệu của lần trước
/// (cài lại nối dữ liệu cũ hoặc cài mới vào thư mục khác).
/// </summary>
sealed class SetupFlow
{
    private readonly SetupOptions options;
    private readonly SetupLog log;
    /// <summary>
    /// Root of the existing EvdeNia install or leftover data, used by the menu, repair, upgrade and
    /// uninstall paths; InstallAsync takes its target folder as a separate argument.
    /// </summary>
    private readonly string root;

    public SetupFlow(SetupOptions options, SetupLog log, string root)
    {
        this.options = options;
        this.log = log;
        this.root = root;
    }

    /// <summary>
    /// The HostFeed option overrides the built-in release feed, which serves both the update check
    /// and downloads.
    /// </summary>
    private string FeedUrl => options.HostFeed ?? "https://updates.example/releases";
    /// <summary>
    /// Scratch folder for downloaded and extracted packages; each per-version extract folder is
    /// removed after its agent has run.
    /// </summary>
    private string Downloads => Path.Combine(Machine.ProgramData, "setup");

    /// <summary>
    /// With reuse true (reinstalling over leftover data), the machine checks and the confirmation
    /// dialog are skipped entirely. Otherwise blockers abort with code 1, and notes are logged and
    /// added to the confirmation text but do not stop the install.
    /// </summary>
    public async Task<int> InstallAsync(string target, bool reuse)
    {
        if (!reuse)
        {
            var (blockers, notes) = Machine.Check(target, options.Ports);
            foreach (var n in notes) log.Write($"LƯU Ý: {n}", ConsoleColor.Yellow);
            if (blockers.Count > 0)
            {
                foreach (var w in blockers) log.Write($"LỖI: {w}", ConsoleColor.Red);
                Dialogs.Info("Máy chưa cài được EvdeNia",
                    string.Join("\n", blockers.Select(e => "• " + e)), Dialogs.Icon.Error);
                return 1;
            }
            if (!options.Yes)
            {
                var c = Dialogs.Ask("Cài EvdeNia",
                    $"Thư mục cài: {target}\nBộ cài tải bản EvdeNia mới nhất, kiểm chữ ký rồi cài các dịch vụ Windows. " +
                    "Cấu hình SQL Server và tên miền làm trên trình duyệt sau khi cài." +
                    (notes.Count == 0 ? "" : "\n\n" + string.Join("\n", notes.Select(w => "• " + w))),
                    [new Dialogs.Choice(1, "Cài đặt", "Khuyên dùng"), new Dialogs.Choice(2, "Cài vào thư mục khác…", null)],
                    Dialogs.Icon.Shield);
                // A result of 0, which matches neither choice, is treated as a cancel and returns
                // 2.
                if (c == 0) return 2;
                if (c == 2)
                {
                    Console.Write("Thư mục cài (vd. D:\\EvdeNia): ");
                    var path = Console.ReadLine()?.Trim().Trim('"');
                    // A blank or relative path cancels with 2. A rooted path restarts the whole
                    // flow with reuse false, so the machine checks run again against the new
                    // folder.
                    return string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) ? 2 : await InstallAsync(path, false);
                }
            }
        }
        // Passing null accepts any version, unlike UpgradeAsync, which requires a version newer
        // than the installed one.
        var host = await AcquireAsync(null);
        var content = Packages.Extract(host.Zip, Path.Combine(Downloads, "EvdeNia-" + host.Version));
        // When the installer copy exists at its install location, the agent is told its path
        // through --setup-exe; otherwise that argument is left out.
        var self = CopySelf();
        var args = new List<string> { "first-run", "--root", target };
        if (self != null) args.AddRange(["--setup-exe", self]);
        if (options.Sql != null) args.AddRange(["--sql", options.Sql]);
        // Optional settings are forwarded only when given. Port arguments are added
        // unconditionally through PortArguments.
        args.AddRange(options.PortArguments());
        if (options.Feed != null) args.AddRange(["--feed", options.Feed]);
        if (options.GuiHost != null) args.AddRange(["--gui-host", options.GuiHost]);
        if (options.Config != null) args.AddRange(["--config", options.Config]);

        log.Write(reuse ? "Cài lại EvdeNia " + host.Version + " trên dữ liệu cũ ở " + target : "Cài EvdeNia " + host.Version + " vào " + target, ConsoleColor.Cyan);
        var (code, lines) = Run(Path.Combine(content, "agent", "EvdeNia.Agent.exe"), args);
        // The extracted package is removed whatever the exit code, before any error is reported.
        TryDelete(Path.Combine(Downloads, "EvdeNia-" + host.Version));
        if (code != 0)
        {
            // The last non-empty line the agent printed serves as the error message.
            Dialogs.Info("Cài EvdeNia lỗi", (lines.LastOrDefault(l => l.Length > 0) ?? "Lỗi không rõ") + "\n\nNhật ký: " + log.File,
                Dialogs.Icon.Error);
            return code;
        }
        // The agent reports the URL to open on a line prefixed "EVDENIA-OPEN "; only the last such
        // line counts, and Run keeps these lines out of the log so the one-time "?t=" link is
        // never written there.
        var open = lines.LastOrDefault(l => l.StartsWith("EVDENIA-OPEN ", StringComparison.Ordinal))?["EVDENIA-OPEN ".Length..].Trim();
        log.Write("XONG – EvdeNia " + host.Version + ".", ConsoleColor.Green);
        // Under --yes nothing is shown or opened. The GUI address in the dialog comes from the
        // agent port option, not from the URL the agent reported.
        if (!options.Yes)
        {
            Dialogs.Info("Đã cài EvdeNia " + host.Version,
                (open?.Contains("?t=", StringComparison.Ordinal) == true
                    ? "Trình duyệt sẽ mở trang tạo quản trị viên đầu tiên (liên kết dùng một lần, hạn 24 giờ). Sau đó: SQL Server, tên miền GUI, rồi Thêm ứng dụng."
                    : "Trình duyệt sẽ mở GUI EvdeNia.") +
                $"\n\nGUI trên máy này: http://127.0.0.1:{options.Ports.Agent}",
                Dialogs.Icon.Information);
        }
        if (open != null && !options.Yes)
            Machine.Open(open);
        return 0;
    }

    /// <summary>Máy đã có EvdeNia: mở GUI, cập nhật, sửa chữa hoặc gỡ.</summary>
    public async Task<int> InstalledMenuAsync()
    {
        // The installed version and agent port are read from the install under root.
        var host = Machine.Host(root);
        var gui = $"http://127.0.0.1:{host.AgentPort}/";
        string? newer = null; string? feedError = null;
        // Only SetupException is caught here. A failed feed read merely removes the update choice,
        // and its message replaces the "latest version" text.
        try
        {
            // Only the "stable" channel of the "evdenia" entry is compared with the installed
            // version.
            var release = (await Packages.ReadFeedAsync(FeedUrl)).Find("evdenia")?.LatestFor("stable");
            if (release != null && ReleaseFeeds.IsNewer(release.Version, host.Version)) newer = release.Version;
        }
        catch (SetupException ex) { feedError = ex.Message; }
        // With --yes there is no menu: it upgrades when a newer stable version exists, and
        // otherwise returns 0 without changes.
        if (options.Yes) return newer == null ? 0 : await UpgradeAsync(host);

        var choices = new List<Dialogs.Choice> { new Dialogs.Choice(1, "Mở GUI EvdeNia", gui) };
        if (newer != null) choices.Add(new Dialogs.Choice(2, "Cập nhật lên " + newer, "Đang chạy " + host.Version));
        choices.Add(new Dialogs.Choice(3, "Sửa chữa", "Dựng lại dịch vụ, quyền thư mục, tường lửa, site từ trạng thái đã lưu"));
        choices.Add(new Dialogs.Choice(4, "Gỡ cài đặt…", "Chọn giữ hoặc xóa dữ liệu"));
        // When an update is offered, the description is null because the update choice itself
        // names both versions.
        switch (Dialogs.Ask("EvdeNia " + host.Version + " đã cài ở " + root, 
            newer == null ? (feedError == null ? "Đang chạy bản mới nhất." : "Không kiểm được bản mới: " + feedError) : null, choices, Dialogs.Icon.Information))
        {
            case 1: Machine.Open(gui); return 0;
            case 2: return await UpgradeAsync(host);
            case 3:
            {
                // Repair runs the agent from the installed version's bin folder, not from a
                // downloaded package.
                var (code, lines) = Run(InstalledAgent(host), ["repair", "--root", root]);
                Dialogs.Info(code == 0 ? "Đã sửa chữa EvdeNia" : "Sửa chữa lỗi", lines.LastOrDefault(l => l.Length > 0), code == 0 ? Dialogs.Icon.Information : Dialogs.Icon.Error);
                return code;
            }
            case 4: return await UninstallAsync(HostState.Installed);
            // Anything else, including a dismissed dialog, leaves the machine untouched and
            // returns 0.
            default: return 0;
        }
    }

    /// <summary>Thư mục có dữ liệu sót của lần cài trước (gỡ giữ lại): cài lại nối dữ liệu cũ hoặc cài mới vào thư mục khác.</summary>
    public async Task<int> LeftoverMenuAsync()
    {
        // With --yes, reinstalling over the old data is chosen without asking.
        if (options.Yes) return await InstallAsync(root, reuse: true);
        switch (Dialogs.Ask("Máy còn dữ liệu EvdeNia cũ",
            $"Thư mục {root} còn site, sao lưu và trạng thái của lần cài trước (đã gỡ, giữ dữ liệu).",
            [new Dialogs.Choice(1, "Cài lại, nối dữ liệu cũ", "Khuyên dùng – các site chạy lại với database cũ"),
             new Dialogs.Choice(2, "Cài mới vào thư mục khác…", null)],
            Dialogs.Icon.Information))
        {
            case 1: return await InstallAsync(root, reuse: true);
            case 2:
                Console.Write("Thư mục cài mới (vd. D:\\EvdeNia): ");
                var path = Console.ReadLine()?.Trim().Trim('"');
                return string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) ? 2 : await InstallAsync(path, reuse: false);
            // Any other result, including a dismissed dialog, returns 2.
            default: return 2;
        }
    }

    /// <summary>
    /// Uninstall proceeds only in the Installed state; any other state just shows an information
    /// dialog and returns 0. Interactively, a purge must pass three gates: the radio choice, the
    /// confirmation checkbox and typing the machine name. Under --yes a preset answer replaces the
    /// dialog, and the checkbox and name checks are skipped.
    /// </summary>
    public async Task<int> UninstallAsync(HostState state)
    {
        if (state != HostState.Installed)
        {
            Dialogs.Info("EvdeNia chưa cài trên máy này",
                state == HostState.Leftover ? $"Thư mục {root} còn dữ liệu của lần cài trước." : null, Dialogs.Icon.Information);
            return 0;
        }
        var host = Machine.Host(root);
        var finalBackup = FinalBackupDirectory;
        var answer = options.Yes
            ? new Dialogs.Answer(1, 1, false)
            : Dialogs.Pick("Gỡ EvdeNia",
                $"EvdeNia {host.Version} ở {root}. Gỡ dừng mọi website trên máy này.",
                [new Dialogs.Choice(1, "Giữ toàn bộ dữ liệu", "gỡ dịch vụ; site, database, sao lưu giữ nguyên – cài lại là chạy tiếp"),
                 new Dialogs.Choice(2, "Xóa sạch", "xóa mọi site, database của site, sao lưu, chứng chỉ; sao lưu lần cuối database ra " + finalBackup)],
                "Tôi hiểu các website trên máy này sẽ ngừng chạy",
                "Gỡ cài đặt", Dialogs.Icon.Warning,
                "Tùy chọn từng nhóm dữ liệu: GUI EvdeNia → Máy chủ → Gỡ EvdeNia, hoặc dòng lệnh uninstall.");
        if (answer.Cancelled) return 2;
        if (!options.Yes && !answer.Verified)
        {
            Dialogs.Info("Chưa gỡ", "Đánh dấu ô xác nhận để gỡ.", Dialogs.Icon.Warning);
            return 2;
        }
        // Only radio choice 2 purges; every other value keeps data.
        var purge = answer.Radio == 2;
        if (purge && !options.Yes)
        {
            Console.Write($"Gõ tên máy ({Environment.MachineName}) để xác nhận xóa sạch: ");
            // The comparison ignores case and surrounding whitespace. A null read, as happens when
            // input is closed, never matches, so the purge stops.
            if (!string.Equals(Console.ReadLine()?.Trim(), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                Dialogs.Info("Chưa gỡ", "Tên máy không khớp.", Dialogs.Icon.Warning);
                return 2;
            }
        }
        // Chạy bản sao của agent đang cài từ thư mục tạm để lệnh gỡ không khóa tệp của chính nó.
        var agent = InstalledAgent(host);
        var stage = Path.Combine(Machine.ProgramData, "uninstall", "agent");
        // The stage is cleared first because CopyDirectory only adds and overwrites files, so
        // files from an earlier stage would otherwise remain beside the new copy.
        TryDelete(stage);
        CopyDirectory(Path.GetDirectoryName(agent)!, stage);
        // --yes is always passed because all confirmation has already happened here. Exactly one
        // of --purge or --keep-data follows it.
        var args = new List<string> { "uninstall", "--root", root, "--yes" }; args.Add(purge ? "--purge" : "--keep-data");
        // The final backup folder name is made from the current minute, e.g.
        // C:\EvdeNia-saoluu-20250101-0930 on the system drive.
        if (purge) args.AddRange(["--final-backup", finalBackup]);
        var (code, lines) = Run(Path.Combine(stage, "EvdeNia.Agent.exe"), args);
        if (!options.Yes)
            Dialogs.Info(code == 0 ? "Đã gỡ EvdeNia" : "Gỡ chưa xong",
                lines.LastOrDefault(l => l.Length > 0) + "\n\nNhật ký: " + log.File,
                code == 0 ? Dialogs.Icon.Information : Dialogs.Icon.Error);
        return code;
    }

    /// <summary>
    /// Each read makes a fresh name, so UninstallAsync reads it once and shows the agent the same
    /// folder the dialog named.
    /// </summary>
    private static string FinalBackupDirectory => Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", $"EvdeNia-saoluu-{DateTime.Now:yyyyMMdd-HHmm}");

    /// <summary>
    /// The agent is expected under root\bin\&lt;version&gt;\agent. A missing file raises
    /// SetupException, which happens before any process is started or any stage folder is written.
    /// </summary>
    private string InstalledAgent(HostJson host)
    {
        var path = Path.Combine(root, "bin", host.Version, "agent", "EvdeNia.Agent.exe");
        if (!File.Exists(path))
            throw new SetupException($"Không thấy {path} – bản cài hỏng; chạy lại bộ cài để cài lại.");
        return path;
    }

    /// <summary>
    /// When requireNewerThan is set, a local package that is not newer is ignored and the feed is
    /// used instead, and a feed package that is not newer throws. Example: installed 1.4.0, local
    /// package 1.4.0 is skipped; if the feed offers 1.5.0 it is used, and if it offers 1.4.0 the
    /// call throws.
    /// </summary>
    private async Task<HostZip> AcquireAsync(string? requireNewerThan)
    {
        var local = Packages.Local(options.Package, AppContext.BaseDirectory);
        if (local != null && (requireNewerThan == null || ReleaseFeeds.IsNewer(local.Version, requireNewerThan)))
        {
            log.Write($"Dùng gói cạnh bộ cài: {Path.GetFileName(local.Zip)}" + (local.Signed ? " (chữ ký hợp lệ)" : " – KHÔNG CÓ CHỮ KÝ"));
            // An unsigned local package needs explicit consent in interactive mode; with --yes no
            // one is there to give it, so it is refused.
            if (!local.Signed && (options.Yes || !Dialogs.Confirm("Gói EvdeNia không có chữ ký",
                    $"{Path.GetFileName(local.Zip)} không kèm tệp .release.json – không kiểm được nguồn gốc. Chỉ dùng gói tự đóng trên máy của mình.",
                    "Vẫn cài", Dialogs.Icon.Warning)))
                throw new SetupException("Đã dừng – gói không có chữ ký.");
            return local;
        }
        log.Write("Đọc kho phát hành " + FeedUrl);
        var feed = await Packages.ReadFeedAsync(FeedUrl);
        var host = await Packages.DownloadHostAsync(FeedUrl, feed, Downloads, line => log.Write(line));
        if (requireNewerThan != null && !ReleaseFeeds.IsNewer(host.Version, requireNewerThan))
            throw new SetupException($"Kho không có bản mới hơn {requireNewerThan}.");
        log.Write("Đã tải + kiểm chữ ký EvdeNia " + host.Version);
        return host;
    }

    /// <summary>
    /// Runs the new package's agent with upgrade against root. The installed setup copy is
    /// refreshed before the agent runs, and the extract is deleted afterwards whatever the exit
    /// code.
    /// </summary>
    private async Task<int> UpgradeAsync(HostJson host)
    {
        var newer = await AcquireAsync(host.Version);
        var content = Packages.Extract(newer.Zip, Path.Combine(Downloads, "EvdeNia-" + newer.Version));
        CopySelf();
        log.Write($"Nâng cấp {host.Version} → {newer.Version}", ConsoleColor.Cyan);
        var (code, lines) = Run(Path.Combine(content, "agent", "EvdeNia.Agent.exe"), ["upgrade", "--root", root, "--proxy"]);
        TryDelete(Path.Combine(Downloads, "EvdeNia-" + newer.Version));
        if (!options.Yes)
            Dialogs.Info(code == 0 ? "Đã nâng EvdeNia lên " + newer.Version : "Nâng cấp lỗi",
                lines.LastOrDefault(l => l.Length > 0), code == 0 ? Dialogs.Icon.Information : Dialogs.Icon.Error);
        return code;
    }

    /// <summary>
    /// Copies the running executable to Machine.InstalledSetupExe unless it already runs from
    /// there, and returns that path. If the copy fails with an IO or access error, an older copy
    /// still counts when present. Null is returned only when the process path is unknown, or when
    /// the copy failed and no copy exists.
    /// </summary>
    private string? CopySelf()
    {
        var self = Environment.ProcessPath;                 // đường dẫn EXE thật
        if (self == null) return null;
        var target = Machine.InstalledSetupExe;
        try
        {
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(self, target, true);
            }
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Write($"Không chép được bộ cài vào {target}: {ex.Message}", ConsoleColor.Yellow);
            return File.Exists(target) ? target : null;
        }
    }

    /// <summary>
    /// Runs the executable with its own folder as the working directory and waits for it to exit.
    /// stdout and stderr are read asynchronously into one list, so neither pipe can fill and stall
    /// the child. The lock is needed because the two handlers can run on different threads, which
    /// also means lines from the two streams interleave in arrival order. stderr lines are logged
    /// in red.
    /// </summary>
    private (int Code, List<string> Lines) Run(string executable, IReadOnlyList<string> arguments)
    {
        log.Write("> " + Path.GetFileName(executable) + " " + string.Join(' ', arguments.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
        var psi = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // ArgumentList quotes each argument itself, so paths with spaces arrive intact; the
        // quoting in the logged command line above is for display only.
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        var lines = new List<string>();
        void Handle(string? line, bool error)
        {
            if (line == null) return;
            lock (lines) lines.Add(line);
            if (!line.StartsWith("EVDENIA-OPEN ", StringComparison.Ordinal)) log.Write("  " + line, error ? ConsoleColor.Red : null);
        }
        using var child = Process.Start(psi) ?? throw new SetupException("Không chạy được " + executable + ".");
        child.OutputDataReceived += (_, e) => Handle(e.Data, false);
        child.ErrorDataReceived += (_, e) => Handle(e.Data, true);
        child.BeginOutputReadLine(); child.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the asynchronous readers to finish, so
        // lines is complete when it is returned.
        child.WaitForExit();
        return (child.ExitCode, lines);
    }

    /// <summary>
    /// Rebuilds the source tree under target file by file, overwriting files that already exist;
    /// empty subdirectories are not recreated.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, true);
        }
    }

    /// <summary>
    /// Best-effort removal: a locked or access-denied file leaves the folder in place without
    /// failing the caller.
    /// </summary>
    private static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
