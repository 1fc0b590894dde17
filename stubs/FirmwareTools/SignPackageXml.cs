// Helper of the firmware repository stand-in (not a stand-in itself): signs a package XML the way the repository does,
// an enveloped XML signature whose KeyInfo carries the signer's certificate. Usage: in.xml out.xml signer.cer signer.pvk
// The key is read from the .pvk, whose fields have fixed lengths; Mono drops a PKCS#12 key with a shorter field.
using Mono.Security.Authenticode;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

static class SignPackageXml
{
    static void Main(string[] args)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(args[0]);
        var cert = new X509Certificate2(args[2]);
        var signed = new SignedXml(doc) { SigningKey = PrivateKey.CreateFromFile(args[3]).RSA };
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(cert));
        signed.KeyInfo = keyInfo;
        signed.ComputeSignature();
        doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
        doc.Save(args[1]);
    }
}
