/*
 * Checks whether a certificate's issuer is listed in the cached infra file, registers certificates
 * with the server, and finds, downloads and dates their licenses. GetIssuerDetail renders the
 * issuer as a small XML fragment. CheckInfraIssuerXml compares that fragment against each entry of
 * the decrypted infra.xml, and both CertBuyNow and IsLicenseAvailable stop before contacting the
 * server unless that check returns "ok". CertBuyNow first proves the private key can sign, then
 * posts a registration and either opens a returned URL or stores a returned license. Results are
 * strings whose prefix ("failed:", "success:", "skip:") carries the outcome.
 */
using System;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using pkiCommand;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.XPath;
using Org.BouncyCastle.Security;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using API;

namespace CertLicense
{
    public class Registration
    {
        /// <summary>
        /// Subject CN of the certificate being registered, filled by CertBuyNow from the
        /// BouncyCastle view of the certificate.
        /// </summary>
        public string CertName { get; set; }
        public string Certissuername { get; set; }
        /// <summary>
        /// Issue and expiry dates are set by CertBuyNow as date-only strings in "MM dd yyyy" form,
        /// so the time of day is dropped.
        /// </summary>
        public string Certissuedate { get; set; }
        public string Certexpirydate { get; set; }
        /// <summary>
        /// Base64 of the certificate's raw DER bytes.
        /// </summary>
        public string data { get; set; }
        /// <summary>
        /// Returns the string "ok" when the given issuer fragment equals some child of the
        /// infra.xml root, otherwise "false". Returns "false" when the file is absent or the
        /// fragment is empty.
        /// </summary>
        public static string CheckInfraIssuerXml(string CertIssuerDetail)
        {
            string destFileName = SystemInfo.CacheDir + "infra.xml";
            if (File.Exists(destFileName))
            {
                // infra.xml holds encrypted text that decrypts to Base64, which in turn decodes to
                // UTF-8 XML. GetInfraVersion in startup reads the file the same way.
                string rawdata = API.Utility._Security.DecryptString(System.IO.File.ReadAllText(destFileName));
                byte[] data = Convert.FromBase64String(rawdata);
                string xmlsting = System.Text.Encoding.UTF8.GetString(data);

                // An empty payload makes the method delete the cache file and run the startup
                // configuration, which downloads the infra data again.
                if (string.IsNullOrEmpty(xmlsting))
                {
                    System.IO.File.Delete(destFileName);
                    SigningSolution.startup.StartUpConfiguration();
                }
                if (CertIssuerDetail != "")
                {
                    XElement xnode = XElement.Parse(CertIssuerDetail);
                    // XNode.DeepEquals compares names, attributes, attribute order and text. An
                    // entry matches only if it has the same six attribute elements, in the order
                    // GetIssuerDetail writes them, including the CRL URL.
                    foreach (XElement infraissuer in System.Xml.Linq.XElement.Parse(xmlsting).Elements())
                    {
                        if (System.Xml.Linq.XNode.DeepEquals(xnode, infraissuer))
                        {
                            return "ok";
                        }
                    }
                }
            }
            return "false";
        }
        /// <summary>
        /// Delegates to IsLicenseAvailable with OnlyLocal false, so the server may be asked when no
        /// local license exists.
        /// </summary>
        public static string sysn(X509Certificate2 cert)
        {
            string result = IsLicenseAvailable(cert, false);
            return result;
        }
        /// <summary>
        /// Order matters. Signing runs first so a missing or refused private key fails before any
        /// network call. The issuer check runs next, and only then is the registration posted. Any
        /// exception becomes "failed:" plus its message.
        /// </summary>
        public static string CertBuyNow(X509Certificate2 cert)
        {
            string result = "";
            try
            {
                result = Signtextdata(cert);
                if (result.StartsWith("failed:"))
                {
                    return result;
                }
                if (CheckInfraIssuerXml(GetIssuerDetail(cert)) == "ok")
                {
                    Org.BouncyCastle.X509.X509Certificate cert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                    Registration register = new Registration();
                    register.CertName = CertificateInfo.GetSubjectFields(cert1).GetField("CN");
                    register.Certissuername = CertificateInfo.GetIssuerFields(cert1).GetField("CN");
                    // Rebuilding the DateTime from year, month and day truncates NotBefore and
                    // NotAfter to midnight before they are formatted.
                    DateTime dateTime = new DateTime(cert.NotBefore.Year, cert.NotBefore.Month, cert.NotBefore.Day);
                    string issuedd = "";
                    issuedd = dateTime.ToString("MM dd yyyy");
                    DateTime dateTimee = new DateTime(cert.NotAfter.Year, cert.NotAfter.Month, cert.NotAfter.Day);
                    string expired = "";
                    expired = dateTimee.ToString("MM dd yyyy");

                    register.Certissuedate = issuedd;
                    register.Certexpirydate = expired;
                    register.data = Convert.ToBase64String(cert.RawData);
                    result = _a._LoginApi._Service.PostXml(RequestXml.GetXml_Registration(register));
                    // On success this returns an empty string, not a "success:" value, so callers
                    // must not treat an empty result as failure.
                    result = GetResponce_CertBuyNow(result);
                }
                else
                {
                    return "failed:Certificate issuer is not registered, Please contact Landalor PKI support team";
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Writes the decoded license bytes to license/&lt;key&gt;.lic under the cache directory.
        /// It returns false if the path check fails or on any exception, and shows a message box in
        /// the exception case.
        /// </summary>
        private static bool Savelicense(string key, string rowdata)
        {
            try
            {
                string filepath = SystemInfo.CacheDir + @"license/";
                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }
                // Both paths are resolved with GetFullPath before the prefix test. A key such as
                // "../x" resolves outside the license directory, fails the StartsWith check, and
                // nothing is written.
                string licensedir = Path.GetFullPath(filepath);
                string licensefile = Path.GetFullPath(filepath + key + ".lic");
                if (!licensefile.StartsWith(licensedir, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                System.IO.File.WriteAllBytes(licensefile, Convert.FromBase64String(rowdata));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PKI Solution.");
            }
            return false;
        }
        /// <summary>
        /// Parses the registration response. A url element is opened with Process.Start and a
        /// license element is saved; both paths return "". An error element yields "failed:" plus
        /// its text, and a parse failure yields "failed:" plus the exception message.
        /// </summary>
        private static string GetResponce_CertBuyNow(string resp)
        {
            string result = "";
            try
            {
                XElement xml = XElement.Parse(resp);
                if (xml.Element("success") != null)
                {
                    if (xml.Descendants("url").Count() > 0)
                    {
                        System.Diagnostics.Process.Start(xml.Descendants("url").First().Value);
                    }
                    else if (xml.Descendants("license").Count() > 0)
                    {
                        // Only the first license element's key and the first rowdata are used. The
                        // outcome of Savelicense does not change the returned string.
                        string key = xml.Descendants("license").Attributes("key").First().Value;
                        string rowdata = xml.Descendants("rowdata").First().Value;
                        if (Savelicense(key, rowdata))
                        {
                        }
                    }
                }
                else if (xml.Element("error") != null)
                {
                    return "failed:" + xml.Descendants("error").First().Value;
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Looks up the license by the hash of the certificate's raw bytes, first locally and then,
        /// unless OnlyLocal is set, from the server. It reports expiry from the license's
        /// licensesvalidatity element.
        /// </summary>
        public static string IsLicenseAvailable(X509Certificate2 cert, bool OnlyLocal = false)
        {
            string result = "";
            try
            {
                string data = _Utility.GetSHA256Hash(cert.RawData);
                // The license file is named by the hash string alone, with no extension.
                string destFileName = SystemInfo.CacheDir + @"license/" + data;
                string xmldata = "";
                if (File.Exists(destFileName))
                {
                    xmldata = API.Utility._Security.DecryptString(File.ReadAllText(destFileName));
                }
                // A server query happens only when no local license text was found. A local file
                // that decrypts to an empty string also falls through to here.
                if (xmldata == "" && !OnlyLocal)
                {
                    // A certificate whose issuer is not in infra.xml gets a "skip:" result,
                    // distinct from "failed:", without any server call.
                    if (CheckInfraIssuerXml(GetIssuerDetail(cert)) != "ok")
                    {
                        return "skip:The issuer of this certificate is not register with PKI Solution. Please contact to Landalor Identity Services Pvt. Ltd.";
                    }
                    XElement xml = XElement.Parse(_a._LoginApi._Service.PostXml(RequestXml.GetXml_GetLicenses(data, Convert.ToBase64String(cert.RawData))));
                    if (xml.Element("success") != null)
                    {
                        if (xml.Descendants("license").Count() > 0)
                        {
                            string key = xml.Descendants("license").Attributes("key").First().Value;
                            string rowdata = xml.Descendants("rowdata").First().Value;
                            string filepath = SystemInfo.CacheDir + @"license/";
                            if (!Directory.Exists(filepath))
                            {
                                Directory.CreateDirectory(filepath);
                            }
                            byte[] byteData = Convert.FromBase64String(rowdata);
                            // The decoded rowdata bytes are written under the hash name, then read
                            // back as text and decrypted. The cached file therefore has the same
                            // format as one found locally at the start.
                            System.IO.File.WriteAllBytes(destFileName, byteData);
                            xmldata = API.Utility._Security.DecryptString(File.ReadAllText(destFileName));
                        }
                    }
                    else if (xml.Element("error") != null)
                    {
                        result = "failed:" + xml.Descendants("error").First().Value;
                    }
                }
                if (xmldata != "")
                {
                    // Only the date parts are compared. A license whose validity date is today
                    // still counts as available, and only a strictly earlier date reports expired.
                    DateTime expidydate = DateTime.Parse(XElement.Parse(xmldata).Element("licensesvalidatity").Value);
                    if (expidydate.Date < DateTime.Now.Date)
                    {
                        result = "success:License validity expired";
                    }
                    else
                    {
                        result = "success:License available";
                    }
                }
                // Reached with an empty result when the server answered success without a license
                // element, or answered with neither success nor error.
                if (result == "")
                {
                    result = "failed:License not available";
                }
            }
            catch (Exception)
            {
                // Every exception, including a malformed date or unparsable server XML, is
                // reported with the same message.
                result = "failed:License not found";
            }
            return result;
        }

        /// <summary>
        /// Builds an issuer element holding the certificate's issuer CN, O, OU, E and C, plus its
        /// CRL URL, in a fixed order. A null certificate yields "". Field values are concatenated
        /// as they are.
        /// </summary>
        public static string GetIssuerDetail(X509Certificate2 cert)
        {
            string xml = "";
            if (cert != null)
            {
                Org.BouncyCastle.X509.X509Certificate cert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                string CRL = CertificateUtil.GetCrlUrl(cert1);
                string issuerCN = CertificateInfo.GetIssuerFields(cert1).GetField("CN");
                string issuerO = CertificateInfo.GetIssuerFields(cert1).GetField("O");
                string issuerOU = CertificateInfo.GetIssuerFields(cert1).GetField("OU");
                string issuerE = CertificateInfo.GetIssuerFields(cert1).GetField("E");
                string issuerC = CertificateInfo.GetIssuerFields(cert1).GetField("C");
                xml = "<issuer>";
                xml = xml + "<attribute name='CN'>" + issuerCN + "</attribute>";
                xml = xml + "<attribute name='O'>" + issuerO + "</attribute>";
                xml = xml + "<attribute name='OU'>" + issuerOU + "</attribute>";
                xml = xml + "<attribute name='E'>" + issuerE + "</attribute>";
                xml = xml + "<attribute name='C'>" + issuerC + "</attribute>";
                xml = xml + "<attribute name='crl'>" + CRL + "</attribute>";
                xml = xml + "</issuer>";
            }
            return xml;
        }
        /// <summary>
        /// Walks up the chain through pkisupport.nextCert1 and appends one issuer block per step to
        /// the caller's string, without a wrapping root. The walk stops the first time nextCert1
        /// returns null.
        /// </summary>
        public static void GetIssuerDetail222(X509Certificate2 cert, ref string xml)
        {
            if (cert != null)
            {
                X509Certificate2 parentcert = pkisupport.nextCert1(cert);
                if (parentcert == null)
                {
                    return;
                }
                Org.BouncyCastle.X509.X509Certificate cert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                string CRL = CertificateUtil.GetCrlUrl(cert1);

                // Each block pairs the parent's subject fields with the child's CRL URL. If a
                // chain yields two parents before null, two blocks are appended, the nearer parent
                // first.
                Org.BouncyCastle.X509.X509Certificate parentcert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(parentcert);

                string issuerCN = CertificateInfo.GetSubjectFields(parentcert1).GetField("CN");
                string issuerO = CertificateInfo.GetSubjectFields(parentcert1).GetField("O");
                string issuerOU = CertificateInfo.GetSubjectFields(parentcert1).GetField("OU");
                string issuerE = CertificateInfo.GetSubjectFields(parentcert1).GetField("E");
                string issuerC = CertificateInfo.GetSubjectFields(parentcert1).GetField("C");

                xml = xml + "<issuer>";
                xml = xml + "<attribute name='CN'>" + issuerCN + "</attribute>";
                xml = xml + "<attribute name='O'>" + issuerO + "</attribute>";
                xml = xml + "<attribute name='OU'>" + issuerOU + "</attribute>";
                xml = xml + "<attribute name='E'>" + issuerE + "</attribute>";
                xml = xml + "<attribute name='C'>" + issuerC + "</attribute>";
                xml = xml + "<attribute name='crl'>" + CRL + "</attribute>";
                xml = xml + "</issuer>";
                GetIssuerDetail222(parentcert, ref xml);
            }
        }
        /// <summary>
        /// Signs a throwaway SHA-1 hash with the certificate's private key to test that the key can
        /// be used. The signature itself is discarded, and only success or the exception matters.
        /// </summary>
        private static string Signtextdata(X509Certificate2 x509)
        {
            try
            {
                // The payload is the current file time as text, so each call signs different data.
                string plainDataputTextBox = DateTime.Now.ToFileTime().ToString();
                // A private key of another type makes this cast throw, which is reported through
                // the catch as "failed:" plus the message.
                System.Security.Cryptography.RSACryptoServiceProvider rsap =
                    (System.Security.Cryptography.RSACryptoServiceProvider)x509.PrivateKey;

                if (rsap == null)
                {
                    return "failed:PrivateKey not found!";
                }
                // Create a new SHA1 hash object.
                System.Security.Cryptography.SHA1Managed sha = new
                    System.Security.Cryptography.SHA1Managed();

                // Create a UnicodeEncoder to convert between byte array and string.
                System.Text.UnicodeEncoding ByteConverter = new System.Text.UnicodeEncoding();

                byte[] dataToEncrypt = ByteConverter.GetBytes(plainDataputTextBox);

                byte[] SignResult = sha.ComputeHash(dataToEncrypt);

                // Sign the data.
                rsap.SignHash(SignResult, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"));
            }
            catch (Exception ex)
            {
                // This particular exception message is reported to callers as a cancelled
                // operation rather than passed through.
                if (ex.Message.Contains("An internal error occurred."))
                {
                    return "failed:" + "Operation Cancelled";
                }
                return "failed:" + ex.Message;
            }
            return "success:ok";
        }
    }
}
