using System.Security.Cryptography.X509Certificates;
using TaltaVik.Core;

namespace TaltaVik.Imza;

/// <summary>Paketteki imzaların doğrulama sonucu.</summary>
public record DogrulamaSonucu(
    bool Gecerli,
    List<string> Hatalar,
    List<string> Bilgiler,
    string SignatureValue,
    X509Certificate2? Sertifika,
    DateTimeOffset? DamgaZamani);
