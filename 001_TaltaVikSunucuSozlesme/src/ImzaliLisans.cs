namespace TaltaVik.Sunucu.Sozlesme;

/// <summary>
/// İmzalı lisans = belge (JSON) + imza.
/// </summary>
public sealed record ImzaliLisans(string Belge, string Imza);
