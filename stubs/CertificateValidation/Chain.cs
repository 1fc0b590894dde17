// Stand-in helper of the certificate validation library: chains a signer to a root that the
// machine's certificate store trusts (no revocation lists are reachable here).
using System.Security.Cryptography.X509Certificates;

namespace Evritra.CertificateValidation
{
    internal static class Chain
    {
        internal static bool IsTrusted(X509Certificate2 signer, X509Certificate2Collection extra)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            return chain.Build(signer);
        }
    }
}
