/*
 * Declares the form's nested status enumerations; one is private to the form, and three are
 * internal so other classes in the assembly can use them.
 */
using System.Windows.Forms;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    private enum AyGib { Bitti, Isleniyor, Red }

    internal enum HTur { Tamam, LucayaYaz, Gib, Imzala, Olustur, Hata, Yetki, Bekliyor, Yok }

    internal enum KSonuc { Gecti, Takildi }

    internal enum PaketSonuc { Onayli, Isleniyor, Yok, Red, BaskaImza, Bilinmiyor }
}
