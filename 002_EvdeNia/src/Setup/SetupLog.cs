namespace EvdeNia.Setup;

/// <summary>
/// Tee console + log file. Lines holding a one-time link are shown on the
/// console only; the log file gets a placeholder instead.
/// </summary>
internal sealed class SetupLog
{
    public SetupLog(string file) => File = file;

    public string File { get; }

    public void Write(string line, ConsoleColor? color = null)
    {
        if (color is { } c)
        {
            Console.ForegroundColor = c;
        }

        Console.WriteLine(line);
        Console.ResetColor();

        // Logging failures are swallowed so the console output and the install carry on.
        try
        {
            // Any line containing "?t=" is replaced in the file by a placeholder, keeping one-time
            // links out of the log.
            System.IO.File.AppendAllText(File, $"{DateTime.Now:HH:mm:ss} {(line.Contains("?t=", StringComparison.OrdinalIgnoreCase) ? "(liên kết một lần – chỉ hiện trên màn hình)" : line)}\r\n");
        }
        catch (IOException)
        {
        }
    }
}
