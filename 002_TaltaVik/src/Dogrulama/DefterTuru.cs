/*
 * Lists ledger file kinds by short code; with no explicit values, each member's number follows
 * declaration order from zero.
 */
namespace TaltaVik.Dogrulama;

public enum DefterTuru
{
    Y,  // Yevmiye Defteri
    K,  // Büyük Defter
    YB, // Yevmiye Berat
    KB, // Büyük Defter Berat
    DR, // Defter Rapor
    E,
    EB,
}
