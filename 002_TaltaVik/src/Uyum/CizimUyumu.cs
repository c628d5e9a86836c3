/*
 * Exists for net48/Mono: Mono's Control.DrawToBitmap paints the control alone, without its child
 * controls, so a window drawn to an image came out empty. DrawToBitmapTam paints the children on
 * top as well (the front-most last) and a frame for a bordered one; on .NET, whose DrawToBitmap
 * already does so, it is that call.
 */
namespace TaltaVik;

internal static class CizimUyumu
{
    private static readonly bool Mono = Type.GetType("Mono.Runtime") != null;
    private static readonly System.Reflection.MethodInfo? Tumu = typeof(Control.ControlCollection)
        .GetMethod("GetAllControls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    extension(Control denetim)
    {
        public void DrawToBitmapTam(Bitmap resim, Rectangle hedef)
        {
            denetim.DrawToBitmap(resim, hedef);
            if (!Mono) return;
            // Mono draws a border (the non-client area) outside the paint; a thin frame stands in for it.
            if (denetim is not Form && denetim.ClientSize != denetim.Size)
                using (var g = Graphics.FromImage(resim)) ControlPaint.DrawBorder(g, hedef, SystemColors.ControlDark, ButtonBorderStyle.Solid);
            // Mono keeps some inner parts (a ListView's items, scroll bars) as implicit children outside Controls.
            var cocuklar = Tumu?.Invoke(denetim.Controls, null) as Control[] ?? denetim.Controls.Cast<Control>().ToArray();
            for (int i = cocuklar.Length - 1; i >= 0; i--)
                if (cocuklar[i] is { Visible: true } c)
                    c.DrawToBitmapTam(resim, new Rectangle(hedef.X + c.Left, hedef.Y + c.Top, c.Width, c.Height));
        }
    }
}
