/*
 * Exists for net48/Mono: the window code was written for a newer Windows Forms, which generates
 * ApplicationConfiguration and has TextBox.PlaceholderText. net48 has neither; these stand in for
 * them so the call sites stay as written.
 */
namespace TaltaVik;

/// <summary>The class newer Windows Forms generates; net48 has no high-DPI mode to set.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class ArayuzUyumu
{
    /// <summary>Shown through EM_SETCUEBANNER on Windows; Mono's TextBox has no cue banner, so there it is only kept.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Ipuclari = new();

    extension(TextBox kutu)
    {
        public string PlaceholderText
        {
            get => Ipuclari.TryGetValue(kutu, out var m) ? m : "";
            set
            {
                Ipuclari.Remove(kutu);
                Ipuclari.Add(kutu, value);
                kutu.HandleCreated += (_, _) => IpucuKur(kutu);
                if (kutu.IsHandleCreated) IpucuKur(kutu);
            }
        }
    }

    private static void IpucuKur(TextBox kutu)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            SendMessage(kutu.Handle, 0x1501, (IntPtr)1, kutu.PlaceholderText);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
