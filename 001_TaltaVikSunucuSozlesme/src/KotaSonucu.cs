/*
 * Outcome of counting a client against the quota; only SinirDolu leaves it uncounted.
 */
namespace TaltaVik.Sunucu.Sozlesme;

public enum KotaSonucu
{
    /// <summary>Zaten sayılıydı.</summary>
    ZatenSayili,
    /// <summary>Sayıldı.</summary>
    Sayildi,
    /// <summary>Sınır dolu — yeni mükellef sayılmadı.</summary>
    SinirDolu,
}
