using EvdeNia.Setup;

Console.OutputEncoding = System.Text.Encoding.UTF8;
Console.Title = "EvdeNia – bộ cài";
var options = SetupOptions.Parse(args);
Dialogs.UseConsole = options.Console;
// The logs folder must exist before SetupLog opens its file in it. CreateDirectory does nothing
// when the folder already exists.
Directory.CreateDirectory(Path.Combine(Machine.ProgramData, "logs"));
var log = new SetupLog(Path.Combine(Machine.ProgramData, "logs",
                                    $"setup-{DateTime.Now:yyyyMMdd-HHmmss}.log"));
log.Write($"LanreVel (thế hệ {1}) – {DateTime.Now:dd/MM/yyyy HH:mm:ss} – máy {Environment.MachineName}");
try
{
    var root = options.Root ?? Machine.Root();
    var state = Machine.State(root);
    log.Write($"Thư mục gốc {root} – {state switch { HostState.Installed => "đã cài", HostState.Leftover => "còn dữ liệu, chưa cài", _ => "chưa cài" }}");
    var flow = new SetupFlow(options, log, root);
    // The uninstall option overrides the detected state, and that state is passed along so
    // uninstall can act on any of the three.
    return options.Uninstall ? await flow.UninstallAsync(state) : state switch
    {
        HostState.Installed => await flow.InstalledMenuAsync(),
        HostState.Leftover => await flow.LeftoverMenuAsync(),
        _ => await flow.InstallAsync(root, reuse: false),
    };
}
catch (OutdatedSetupException stale)
{
    // Bộ cài mồi cũ: KHÔNG sửa file, KHÔNG báo "lỗi" như thể hỏng. Một bộ cài cũ thì
    // tải lại bản mới là được – đừng bắt người dùng hiểu thế là gì.
    log.Write($"Bộ cài đã cũ – tải bộ cài mới: {stale.Url}");
    if (Dialogs.Ask(
            "Bộ cài này đã cũ",
            $"Kho phát hành cần bộ cài mới hơn. Tải LanreVel.exe mới rồi chạy lại.",
            [new Dialogs.Choice(1, "Tải bộ cài mới")],
            Dialogs.Icon.Warning) == 1)
    {
        Machine.Open(stale.Url);
    }
    // Exit code 3 sets an outdated installer apart from failure code 1. It is returned whether or
    // not the download was opened.
    return 3;
}
catch (SetupException e)
{
    log.Write($"LỖI: {e.Message}");
    Dialogs.Info("Không cài được EvdeNia",
                $"{e.Message}\n\nNhật ký: {log.File}", Dialogs.Icon.Error);
    return 1;
}
catch (Exception e)
{
    // Lỗi không lường trước PHẢI vào nhật ký với ngăn xếp đầy đủ – không thì nhật ký
    // chỉ có thông báo lỗi mà không biết lỗi ở đâu.
    log.Write($"LỖI không lường trước: {e}");
    Dialogs.Info("Bộ cài gặp lỗi", $"{e.Message}\n\nNhật ký: {log.File}", Dialogs.Icon.Error);
    return 1;
}
