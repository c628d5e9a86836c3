/*
 * Picks one of three run modes from the arguments: "--portal" opens only the portal window at the
 * active profile's portal address, any other argument starting with "--" runs a console command,
 * and no such argument opens the main window. The exit code is 0 on success, 3 when the portal
 * window fails and 2 when a command throws.
 */
using System.Runtime.InteropServices;
using System.Text;
using TaltaVik.Arayuz;
using TaltaVik.Core;

namespace TaltaVik;

internal static class Program
{
    /// <summary>
    /// Passing -1 attaches to the parent process's console, so console-mode output reaches the
    /// launching terminal; the result is ignored.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);

    [STAThread]
    private static int Main(string[] args)
    {
        // Must be tested before the generic "--" check below, which would otherwise send
        // "--portal" to Komut.
        if (args.Length > 0 && args[0] == "--portal")
        {
            try
            {
                ApplicationConfiguration.Initialize();
                Application.Run(new PortalForm(Profil.Aktif.Gib.PortalUrl, SystemFonts.MessageBoxFont));
                return 0;
            }
            catch (Exception e) { Log.Hata("Portal penceresi: " + e); return 3; }
        }
        if (args.Length > 0 && args[0].StartsWith("--"))
        {
            // Konsol (komut) modu.
            // Mono has no kernel32 export, so the call throws there; the result is ignored either way.
            try { AttachConsole(-1); } catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
            Console.OutputEncoding = Encoding.UTF8;
            // GetResult rethrows the command's own exception rather than an AggregateException, so
            // the message printed below is the real one.
            try { return Komut.Calistir(args).GetAwaiter().GetResult(); }
            catch (Exception e)
            {
                Console.Error.WriteLine("HATA: " + e.Message);
                // With EDK_IZ set to "1", the full exception including its stack trace is also
                // printed.
                if (Environment.GetEnvironmentVariable("EDK_IZ") == "1") Console.Error.WriteLine(e);
                return 2;
            }
        }

        // CatchException sends UI-thread exceptions to ThreadException below instead of ending the
        // process; it has to be set before any form is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Hata(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Hata((Exception)e.ExceptionObject);
        ApplicationConfiguration.Initialize();
        Application.Run(new AnaForm());
        return 0;
    }

    private static void Hata(Exception e)
    {
        Log.Hata(e.ToString());
        MessageBox.Show(e is EDefterHatasi ? e.Message : "Beklenmeyen hata: " + e.Message, "e-Defter Kolay", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
