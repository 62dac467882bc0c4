using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Settings;

/// <summary>stubs/bin'i PATH'in başına koyar (systemctl/shutdown yerine kayıt tutan betikler) ve yeni bir çağrı kaydı verir.</summary>
internal static class OsStubs
{
    public static string UseFreshLog()
    {
        var bin = Path.Combine(CentreStub.RepoRoot, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(bin + Path.PathSeparator))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        var log = Path.Combine(Path.GetTempPath(), $"solveren-stub-{Guid.NewGuid():N}.log");
        Environment.SetEnvironmentVariable("SOLVEREN_STUB_LOG", log);
        return log;
    }

    public static string[] Calls(string log) => File.Exists(log) ? File.ReadAllLines(log) : [];
}

/// <summary>Ortam değişkenlerini (PATH, SOLVEREN_STUB_LOG) paylaşan testler sırayla koşar.</summary>
[CollectionDefinition("OsStubs", DisableParallelization = true)]
public class OsStubsCollection { }
