/*
 * Exception whose message tells the user what to do; may wrap a cause.
 */
namespace TaltaVik.Core;

/// <summary>Kullanicinin ne yapmasi gerektigini soyleyen, anlasilir hata.</summary>
public class EDefterHatasi : Exception
{
    public EDefterHatasi(string mesaj, Exception? ic = null) : base(mesaj, ic) { }
}
