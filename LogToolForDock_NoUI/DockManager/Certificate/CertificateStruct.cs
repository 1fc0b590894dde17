/*
 * Decides whether a base64 certificate taken from a firmware XML package is acceptable.
 * GetCertFirmwareXML decodes the certificate, builds its chain with revocation checking off, and
 * returns the subject only when that chain builds. CheckFrimwareXMLIsValid then looks for a
 * comma-separated part of the subject that starts with the expected CN prefix. Every failure, from
 * bad base64 to a chain that does not build, ends as false and never throws.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace DockManager.Certificate
{
    public class CertificateStruct
    {
        public static bool CheckFrimwareXMLIsValid(string certValue)
        {

            bool isValid = false;

            try
            {
                string certXML = GetCertFirmwareXML(certValue);
                // An empty subject means decoding or chain building failed, so the result stays
                // false.
                if (!(certXML == string.Empty))
                {
                    string[] str = certXML.Split(',');
                    foreach (string s in str)
                    {
                        if (s.Trim().StartsWith("CN=Evritra"))
                        {
                            isValid = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return isValid;
        }

        /// <summary>
        /// Method to read certificate value from firmware xml packages
        /// </summary>
        /// <param name="certValue"></param>
        /// <returns></returns>
        public static string GetCertFirmwareXML(string certValue)
        {
            string certXML = string.Empty;
            try
            {
                X509Certificate2 xmlCertificate = new X509Certificate2(Convert.FromBase64String(certValue));
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // When Build returns false, for example because the chain does not reach a trusted
                // root, the caller gets an empty string.
                certXML = chain.Build(xmlCertificate) ? xmlCertificate.Subject.ToString() : string.Empty;
            }
            catch (Exception)
            {
                certXML = string.Empty;
            }
            return certXML;

        }
    }
}
