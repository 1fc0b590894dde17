// Stand-in for the certificate validation library's XML check: verifies the enveloped XML
// signature (SignedXml) with the certificate it carries and chains that certificate to a trusted
// root in the machine's certificate store.
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(string path)
        {
            if (!File.Exists(path))
                return TrustStatus.FileNotFound;
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);
            var signature = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signature.Count == 0)
                return TrustStatus.NotSigned;
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signature[0]);
            X509Certificate2 signer = null;
            var extra = new X509Certificate2Collection();
            foreach (var clause in signedXml.KeyInfo)
                if (clause is KeyInfoX509Data data)
                    foreach (X509Certificate2 c in data.Certificates)
                    {
                        signer = signer ?? c;
                        extra.Add(c);
                    }
            if (signer == null || !signedXml.CheckSignature(signer, true))
                return TrustStatus.InvalidSignature;
            return Chain.IsTrusted(signer, extra) ? TrustStatus.Trusted : TrustStatus.UntrustedRoot;
        }
    }
}
