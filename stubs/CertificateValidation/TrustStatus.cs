// Stand-in for the certificate validation library's verdict on a signed file.
namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Trusted,
        NotSigned,
        InvalidSignature,
        UntrustedRoot,
        FileNotFound
    }
}
