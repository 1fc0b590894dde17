// Stand-in for the certificate validation library's file check: verifies a file's Authenticode
// signature with Mono.Security's AuthenticodeDeformatter, which also chains the signer to a trusted
// root in the machine's certificate store.
using System.IO;
using Mono.Security.Authenticode;

namespace Evritra.CertificateValidation
{
    public static class FileValidator
    {
        public static TrustStatus GetTrustStatus(string path)
        {
            if (!File.Exists(path))
                return TrustStatus.FileNotFound;
            // From the file's bytes: given the path, the deformatter leaves a file it cannot read as
            // a signed program open, so that it cannot be written again (a new download over it).
            var deformatter = new AuthenticodeDeformatter(File.ReadAllBytes(path));
            if (deformatter.SigningCertificate == null)
                return TrustStatus.NotSigned;
            // IsTrusted() chains the signer to the store's roots; Reason 2 is a hash that no
            // longer matches the signed file.
            bool rootTrusted = deformatter.IsTrusted();
            if (deformatter.Reason == 2)
                return TrustStatus.InvalidSignature;
            return rootTrusted && deformatter.Reason == 0 ? TrustStatus.Trusted : TrustStatus.UntrustedRoot;
        }
    }
}
