/*
 * Shows the licence state (LisansYoneticisi.DurumMetni) and lets the user activate with a code
 * or renew; an error is shown in the window. The text follows LisansYoneticisi.Degisti, which may
 * fire on another thread.
 */
using TaltaVik.Lisans;

namespace TaltaVik.Arayuz;

public class LisansForm : Form
{
    public LisansForm(Font font)
    {
        Text = "Lisans";
        Font = font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        ClientSize = new Size(480, 200);
        var durum = new Label { Left = 16, Top = 16, Width = 448, Height = 44, Font = new Font(font, FontStyle.Bold), ForeColor = Tema.Yazi };
        var kod = new TextBox { Left = 16, Top = 76, Width = 300, PlaceholderText = "Aktivasyon kodu" };
        var etkinlestir = new Button { Text = "Etkinleştir", Left = 326, Top = 74, Width = 138, Height = 28 };
        var hata = new Label { Left = 16, Top = 110, Width = 448, Height = 40, ForeColor = Color.Firebrick };
        var yenile = new Button { Text = "Yenile", Left = 236, Top = 158, Width = 110, Height = 28 };
        var kapat = new Button { Text = "Kapat", Left = 354, Top = 158, Width = 110, Height = 28, DialogResult = DialogResult.Cancel };
        Controls.AddRange([durum, kod, etkinlestir, hata, yenile, kapat]);
        AcceptButton = etkinlestir;
        CancelButton = kapat;

        void Guncelle()
        {
            // The static Degisti event can still fire after the form is gone; a disposed form is
            // left alone.
            if (IsDisposed) return;
            // Calls from other threads are re-posted to the UI thread before touching the label.
            if (InvokeRequired) { BeginInvoke(new Action(Guncelle)); return; }
            durum.Text = LisansYoneticisi.DurumMetni();
        }
        // The buttons are off while a request runs; any failure is shown in the window.
        async Task Dene(Func<Task> is_)
        {
            hata.Text = "";
            // Both buttons are off together so one request cannot start while another is running.
            etkinlestir.Enabled = yenile.Enabled = false;
            try { await is_(); }
            catch (Exception e) { hata.Text = e.Message; }
            finally { etkinlestir.Enabled = yenile.Enabled = true; Guncelle(); }
        }
        etkinlestir.Click += async (_, _) =>
        {
            // A blank or whitespace-only code is rejected without a request; otherwise the text is
            // passed untrimmed.
            if (kod.Text.Trim().Length == 0) { hata.Text = "Aktivasyon kodunu yazın."; return; }
            await Dene(() => LisansYoneticisi.Etkinlestir(kod.Text));
        };
        yenile.Click += async (_, _) => await Dene(async () =>
        {
            // A false result is not an exception, so it is reported here; Dene has already cleared
            // the earlier message.
            if (!await LisansYoneticisi.Yenile(false)) hata.Text = "Yenilenmedi: lisans etkinleştirilmemiş ya da denetim kapalı.";
        });
        LisansYoneticisi.Degisti += Guncelle;
        // The static event would otherwise keep a reference to this closed form and go on calling
        // Guncelle.
        FormClosed += (_, _) => LisansYoneticisi.Degisti -= Guncelle;
        // Fills the status text once at start, before any Degisti event.
        Guncelle();
    }
}
