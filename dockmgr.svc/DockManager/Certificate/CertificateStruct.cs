/*
 * Checks a base64 certificate taken from a firmware XML package. GetCertFirmwareXML decodes the
 * certificate, builds its chain with revocation checking off, and returns the subject only if the
 * chain builds. CheckFrimwareXMLIsValid accepts the certificate when one comma-separated part of
 * that subject starts with the expected CN prefix. Each outcome goes through Logger: a found
 * prefix as a process log, and a missing prefix or any exception as an error log. Every failure
 * returns false and does not throw.
 */
using System;
using System.Linq;
using DockManager.Dock;
using System.Xml.Schema;

namespace DockManager.Certificate
{
    public class CertificateStruct
    {
        public static bool CheckFrimwareXMLIsValid(string certValue)
        {
            bool isValid = false;
            try
            {

                string subJectName = GetCertFirmwareXML(certValue);
                // An empty subject means a failed decode or chain build. GetCertFirmwareXML has
                // already logged any exception, and the case is logged again here as not found.
                if (subJectName != string.Empty)
                {
                    foreach (string subject in subJectName.Split(','))
                    {
                        // Trim removes the space after each comma, so in a subject such as "CN=A,
                        // O=B" the part " O=B" is compared as "O=B".
                        if (subject.Trim().StartsWith("CN=Evritra"))
                        {
                            isValid = true;
                            break;
                        }
                    }
                    if (isValid)
                    {
                        Logger.ProcessLogs(nameof(CheckFrimwareXMLIsValid) + "()", "Digital Signature Information: Subject Evritra found.");
                    }
                    else
                    {
                        Logger.ErrorLogs(nameof(CheckFrimwareXMLIsValid) + "()", "Digital Signature Information: Subject Evritra not found.");
                    }
                }
                else
                {
                    Logger.ErrorLogs(nameof(CheckFrimwareXMLIsValid) + "()", "Digital Signature Information: Subject Evritra not found.");
                }
            }
            catch (Exception err)
            {
                Logger.ErrorLogs(nameof(CheckFrimwareXMLIsValid) + "()", err.ToString());
            }
            return isValid;
        }
        public static string GetCertFirmwareXML(string certValue)
        {
            string subjectStr = string.Empty;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(certValue));
                System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                // A chain that fails to build gives an empty string with no log entry; only
                // exceptions, such as invalid base64 or unreadable certificate data, are logged.
                subjectStr = chain.Build(cert) ? cert.Subject.ToString() : string.Empty;
            }
            catch (Exception err)
            {
                Logger.ErrorLogs(nameof(GetCertFirmwareXML) + "()", err.ToString());
                subjectStr = string.Empty;
            }
            return subjectStr;
        }
    }
}
