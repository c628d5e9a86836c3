/*
 * The main form's remaining nested types: the tracking table (Takip) with its cell counter, a month
 * found by the orphan-ledger scan (SahipsizAy), the holder of sample rows that OrnekSatirEkle fills (OrnekSatirlar), the
 * export format, and the fields of EkranOlaylari, whose handlers live in AnaForm.Olaylar.
 */
using System.Drawing.Drawing2D;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm
{
    /// <summary>12 aylık takip tablosu: şirket satırları ve notlar.</summary>
    internal sealed record Takip(int Yil, List<TSatir> Satirlar, List<TNot> Notlar)
    {
        /// <summary>Satırlarda bu türlerden kaç ay hücresi var.</summary>
        public int Say(params HTur[] turler) => Satirlar.Sum(s => s.Aylar.Count(h => h != null && turler.Contains(h.Tur)));
    }

    /// <summary>Garbebex'da oluşmuş ama GİB'de onaylı olmayan ay; Parca: Garbebex'daki parça sayısı.</summary>
    internal sealed record SahipsizAy(Sirket S, int Ay, long Parca, string Aciklama, bool Reddedilmis);

    /// <summary>OrnekSatirEkle'nin örnek satırları eklediği liste.</summary>
    private struct OrnekSatirlar
    {
        public List<KSatir> Satirlar;
    }

    internal enum CiktiBicimi { Pdf, Excel }

    private sealed partial class EkranOlaylari(AnaForm ekran)
    {
        private readonly AnaForm ekran = ekran;
        private readonly CheckBox[] adimlar = [ekran._adim1, ekran._adim2, ekran._adim3, ekran._adim4];
    }

    private EkranOlaylari? _olaylar;
    private EkranOlaylari Olaylar => _olaylar ??= new(this);

    /// <summary>r dikdörtgeninin köşeleri yaricap ile yuvarlatılır; yaricap yarı yüksekliğe kadar kırpılır.</summary>
    internal static GraphicsPath YuvarlakYol(RectangleF r, float yaricap)
    {
        float cap = Math.Max(1f, Math.Min(2 * yaricap, Math.Min(r.Width, r.Height)));
        var yol = new GraphicsPath();
        yol.AddArc(r.X, r.Y, cap, cap, 180f, 90f);
        yol.AddArc(r.Right - cap, r.Y, cap, cap, 270f, 90f);
        yol.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0f, 90f);
        yol.AddArc(r.X, r.Bottom - cap, cap, cap, 90f, 90f);
        yol.CloseFigure();
        return yol;
    }
}
