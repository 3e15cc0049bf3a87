using Xunit;

// Machine.ProgramData and REGISTRY_ROOT are one place for the whole process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeNia.Tests;

/// <summary>A fresh temp folder for each test, with the registry stand-in pointed into it.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Temp = Directory.CreateTempSubdirectory("evdenia-test-").FullName;

    protected TempFolder() => Environment.SetEnvironmentVariable("REGISTRY_ROOT", Path.Combine(Temp, "registry"));

    protected string Root => Path.Combine(Temp, "root");

    protected string ServiceKey => Path.Combine(Temp, "registry", "LocalMachine", "SYSTEM", "CurrentControlSet", "Services", "EvdeNia.Agent");

    protected string Write(string relative, string text)
    {
        var file = Path.Combine(Temp, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose() => Directory.Delete(Temp, recursive: true);
}
