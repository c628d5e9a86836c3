/*
 * Exists for net48/Mono: net48 cannot compile the default interface member IImzaci.EcMi, so it
 * stands here as an extension property with the same body.
 */
using System.Security.Cryptography.X509Certificates;

namespace TaltaVik.Imza;

public static class ImzaciUyumu
{
    extension(IImzaci imzaci)
    {
        /// <summary>Sertifikanın anahtarı EC (ECDSA) mi.</summary>
        public bool EcMi => imzaci.Sertifika.GetKeyAlgorithm() == "1.2.840.10045.2.1";
    }
}
