/*
 * The window in which the user reads the GİB portal's taxpayer list. The portal opens in the
 * system browser; the user copies a page of the list into the box, and "Sayfayı oku" raises
 * SayfaOkundu with that text, once per page.
 */
namespace TaltaVik.Arayuz;

public class PortalForm : Form
{
    /// <summary>Okunan sayfanın metni (portalda kopyalanan liste).</summary>
    public event Action<string>? SayfaOkundu;

    public PortalForm(string url, Font font)
    {
        Text = "GİB portalından berat dönemleri";
        Font = font;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 520);
        MinimizeBox = false;
        ShowInTaskbar = false;
        var aciklama = new Label
        {
            Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 8, 10, 0),
            Text = "1) Portalı tarayıcıda açıp giriş yapın ve mükellef listesini (VKN/TCKN, berat yükleme dönemi) görüntüleyin.\n" +
                   "2) Listeyi seçip kopyalayın (Ctrl+A, Ctrl+C) ve aşağıya yapıştırın.\n" +
                   "3) \"Sayfayı oku\" ile dönemleri alın; listenin her sayfası için tekrarlayın.",
        };
        var metin = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        var ac = new Button { Text = "Portalı tarayıcıda aç", AutoSize = true };
        ac.Click += (_, _) => AnaForm.Ac(url);
        var oku = new Button { Text = "Sayfayı oku", AutoSize = true };
        oku.Click += (_, _) =>
        {
            SayfaOkundu?.Invoke(metin.Text);
            metin.Clear();
        };
        var kapat = new Button { Text = "Kapat", AutoSize = true, DialogResult = DialogResult.Cancel };
        // DialogResult alone closes only a window shown with ShowDialog; --portal runs this one on its own.
        kapat.Click += (_, _) => Close();
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        alt.Controls.AddRange([kapat, oku, ac]);
        Controls.Add(metin);
        Controls.Add(aciklama);
        Controls.Add(alt);
        CancelButton = kapat;
    }
}
