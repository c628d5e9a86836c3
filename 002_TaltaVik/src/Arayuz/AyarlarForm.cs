/*
 * Builds a fixed-size settings dialog over a caller-supplied Ayarlar object. The constructor loads
 * each value into a control and lays the controls out in rows of three with the local Satir
 * helper. Values are copied back into the same object only when the dialog closes with OK, so
 * Cancel, Esc or the close box leave it untouched. Turning on direct submission first asks for
 * confirmation, and a No keeps it off.
 */
using System.Drawing;
using System.Windows.Forms;
using TaltaVik.Core;

namespace TaltaVik.Arayuz;

public class AyarlarForm : Form
{
    public AyarlarForm(Ayarlar a)
    {
        Text = "Ayarlar";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(560, 430);
        Font = new Font("Segoe UI", 9.5f);

        // Each row has three columns: a fixed-width label, an editor that stretches, and a narrow
        // slot that holds a browse button or an empty filler.
        var tablo = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 3, Padding = new Padding(12), AutoSize = true
        };
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));

        var cikti = new TextBox { Text = a.CiktiKlasoru, Dock = DockStyle.Fill }; var gozat = new Button { Text = "...", Width = 32 };
        // The folder dialog opens at whatever is currently typed, not the saved value, and only an
        // OK writes the chosen path back into the box.
        gozat.Click += (_, _) => { using var d = new FolderBrowserDialog { SelectedPath = cikti.Text }; if (d.ShowDialog(this) == DialogResult.OK) cikti.Text = d.SelectedPath; };
        var p11 = new TextBox { Text = a.Pkcs11Kutuphanesi, Dock = DockStyle.Fill, PlaceholderText = "Otomatik bulunur (akisp11.dll vb.)" }; var p11gozat = new Button { Text = "...", Width = 32 };
        // Choosing a file only fills the text box; nothing checks the path here, and a blank box
        // is saved as an empty string.
        p11gozat.Click += (_, _) => { using var d = new OpenFileDialog { Filter = "PKCS#11 kütüphanesi (*.dll)|*.dll", InitialDirectory = @"C:\Windows\System32" }; if (d.ShowDialog(this) == DialogResult.OK) p11.Text = d.FileName; };

        var zd = new CheckBox { Text = "Zaman damgası ekle (önerilir)", Checked = a.ZamanDamgasiKullan, AutoSize = true };
        // The box is checked only for OzelSunucu; on save, unchecked always maps to Garbebex, so any
        // other stored source comes back as Garbebex.
        var zdOzel = new CheckBox { Text = "Garbebex yerine kendi zaman damgası sunucum:", Checked = a.ZamanDamgasiKaynagi == ZamanDamgasiKaynagi.OzelSunucu, AutoSize = true };
        var zdUrl = new TextBox { Text = a.OzelZamanDamgasiUrl, Dock = DockStyle.Fill, PlaceholderText = "http://..." };
        var dog = new CheckBox { Text = "İmzadan önce GİB şemasıyla doğrula", Checked = a.Dogrula, AutoSize = true };
        var sch = new CheckBox { Text = "GİB iş kurallarıyla (Schematron) doğrula", Checked = a.SchematronDogrula, AutoSize = true };
        var gib = new CheckBox { Text = "GİB'e doğrudan gönderimi etkinleştir", Checked = a.GibGonderimEtkin, AutoSize = true, ForeColor = Color.DarkRed };

        Satir("Çıktı klasörü", cikti, gozat);
        Satir("Kart sürücüsü (PKCS#11)", p11, p11gozat);
        Satir("", zd, null);
        Satir("", zdOzel, null);
        Satir("Zaman damgası adresi", zdUrl, null);
        Satir("", dog, null);
        Satir("", sch, null);
        Satir("", gib, null);
        // With AutoSize off and a fixed 40 px height, the long note wraps inside the editor
        // column.
        Satir("", new Label { Text = "Servis adresleri ve Garbebex sürüm bilgisi exe'nin yanındaki profil.json ile değiştirilebilir (örnek için: TaltaVik.exe --profil-ornegi).", AutoSize = false, Height = 40, Dock = DockStyle.Fill, ForeColor = Color.DimGray }, null);

        var ok = new Button { Text = "Kaydet", DialogResult = DialogResult.OK, Width = 90 };
        var iptal = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Width = 90 };
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8) };
        // Right-to-left flow places the first added control rightmost, so Vazgeç sits to the right
        // of Kaydet.
        alt.Controls.AddRange([iptal, ok]);

        // Both the Kaydet click and Enter through AcceptButton close with DialogResult OK, so this
        // single handler saves for both paths.
        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            // Trimming means an entry of only spaces is saved as an empty string.
            a.CiktiKlasoru = cikti.Text.Trim();
            a.Pkcs11Kutuphanesi = p11.Text.Trim();
            a.ZamanDamgasiKullan = zd.Checked;
            a.ZamanDamgasiKaynagi = zdOzel.Checked ? ZamanDamgasiKaynagi.OzelSunucu : ZamanDamgasiKaynagi.GarbebexMerkezi;
            a.OzelZamanDamgasiUrl = zdUrl.Text.Trim();
            a.Dogrula = dog.Checked;
            a.SchematronDogrula = sch.Checked;
            // The warning appears only when the setting goes from off to on; answering anything
            // but Yes clears the box, so the next line saves false.
            if (gib.Checked && !a.GibGonderimEtkin &&
                MessageBox.Show("GİB'e doğrudan gönderim açılacak. Gönderilen beratlar geri alınamaz.\nEmin misiniz?",
                    "Ayarlar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                gib.Checked = false;
            a.GibGonderimEtkin = gib.Checked;
        };

        Controls.Add(tablo);
        Controls.Add(alt);
        AcceptButton = ok;
        CancelButton = iptal;

        // Always adds exactly three controls, so the flowing table fills one row per call; an
        // empty Label stands in for a missing third control to keep the columns aligned.
        void Satir(string etiket, Control c, Control? ek = null)
        {
            tablo.Controls.Add(new Label { Text = etiket, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            tablo.Controls.Add(c);
            tablo.Controls.Add(ek ?? new Label());
        }
    }
}
