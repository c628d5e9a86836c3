using System.Diagnostics;
using System.Net.Sockets;
using TaltaVik.Core;

namespace TaltaVik.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ (built with the solution) on a free port with a copy of their data,
/// and points the program's profile at them the way stubs/profil.json does. Each test class has its own
/// (IClassFixture), so one class's ledgers never meet another's.
/// </summary>
public sealed class Taklitler : IDisposable
{
    public static readonly string Kok = KokBul();
    public readonly int Port;
    public readonly string Klasor = Path.Combine(Path.GetTempPath(), "taltavik-test-" + Guid.NewGuid().ToString("N"));
    private readonly Process _surec;

    private static string KokBul()
    {
        var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Taklitler).Assembly.Location)!);
        while (!File.Exists(Path.Combine(d.FullName, "TaltaVik.sln"))) d = d.Parent!;
        return d.FullName;
    }

    public Taklitler()
    {
        var dinleyici = new TcpListener(System.Net.IPAddress.Loopback, 0);
        dinleyici.Start();
        Port = ((System.Net.IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();
        Directory.CreateDirectory(Klasor);
        var dll = Path.Combine(Kok, "stubs", "bin", "Debug", "net10.0", "TaltaVik.Stubs.dll");
        _surec = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} --veri \"{Path.Combine(Klasor, "veri.json")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        _surec.OutputDataReceived += (_, _) => { };
        _surec.ErrorDataReceived += (_, _) => { };
        _surec.BeginOutputReadLine();
        _surec.BeginErrorReadLine();
        for (var sure = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try { using var c = new TcpClient("127.0.0.1", Port); break; }
            catch (SocketException) when (sure.Elapsed < TimeSpan.FromSeconds(60) && !_surec.HasExited) { }
        }
        var profil = System.Text.Json.JsonSerializer.Deserialize<Profil>(
            File.ReadAllText(Path.Combine(Kok, "stubs", "profil.json")).Replace(":8765", ":" + Port), Json.Secenek)!;
        (Profil.Aktif.Garbebex, Profil.Aktif.Gib, Profil.Aktif.Sunucu) = (profil.Garbebex, profil.Gib, profil.Sunucu);
    }

    public void Dispose()
    {
        try { _surec.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
