/*
 * Verifies digital signatures on PDF, XML, PKCS#7-wrapped text and JSON payloads, and also builds
 * and signs a certificate summary. Each entry point reads base64 input from a SignProperties value
 * passed by ref, extracts the signer certificate, and writes the outcome back into that same
 * value: SignedData gets a base64 XML report, status becomes "ok" or "failed", and Error_Message
 * with Error_code describe failures. Each report lists subject and issuer fields read through
 * iTextSharp's CertificateInfo, the serial number and validity dates, plus one revocation line
 * from verifyCRL_OCSP, which tries a CRL check before an OCSP check through pkisupport. Verify
 * dispatches by file type, and every per-format method catches its own exceptions, so the result
 * is read from status rather than from return values.
 */
using System;
using Microsoft.Win32;
using iTextSharp.text.pdf;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using System.Collections.Generic;
using iTextSharp.text.pdf.security;
using System.Text;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using System.IO;
using Org.BouncyCastle.Math;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using PdfRectangle = iTextSharp.text.Rectangle;
using _m;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.Utilities.Collections;
using System.Linq;

namespace pkiCommand
{
    public class SignVerify
    {
        /// <summary>
        /// Dispatches on the lowercased Filetype: "pdf", "xml", "text" or "json". Any other value
        /// matches no case and returns 0 without changing pro. It returns -1 only when an exception
        /// escapes, for example when a null Filetype makes ToLower throw. A failed verification
        /// inside a handler still yields 0 with status "failed".
        /// </summary>
        public static int Verify(ref SignProperties pro)
        {
            try
            {
                switch (pro.Filetype.ToLower())
                {
                    case "pdf": VerifyPdf(ref pro); break;
                    case "xml": VerifyXml(ref pro); break;
                    case "text": VerifyText(ref pro); break;
                    case "json": Verifyjson(ref pro); break;
                }
            }
            catch (Exception er)
            {
                // Handlers trap their own exceptions, so this path is reached by dispatch errors
                // and leaves Error_code empty.
                pro.Error_Message = er.Message;
                pro.Error_code = "";
                pro.status = "failed";
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Expects pro.data to be base64 of UTF-8 JSON that carries a "digSign" object with
        /// "startSignature" (base64 signature bytes) and "startCertificate" (base64 certificate).
        /// The signed content is the rest of the object re-serialized compactly. For example, {"a":
        /// 1, "digSign": {...}} is checked as {"a":1}. Whitespace in the input is irrelevant, but
        /// property order and values must match what was signed. When digSign is absent it returns
        /// false without setting status.
        /// </summary>
        public static bool Verifyjson(ref SignProperties pro)
        {
            try
            {
                byte[] _data = Convert.FromBase64String(pro.data);
                JObject json = JObject.Parse(Encoding.UTF8.GetString(_data));  // throw exception if Not success
                JToken jarraydigSign = json["digSign"];
                if (jarraydigSign == null)
                {
                    return false;
                }

                // Casting a missing property gives null, which makes the base64 decoding below
                // throw and lands in the OT-98 catch.
                String _digestValue = (string)jarraydigSign["startSignature"];
                String _certificatePem = (string)jarraydigSign["startCertificate"];
                // The signature block has to be removed before serializing, because the signature
                // cannot cover itself and the hash must be taken over the document without it.
                json.Remove("digSign");
                String _strJson1 = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.None);

                // The compact JSON is hashed as UTF-8 with SHA-256, giving a 32-byte digest.
                byte[] src = Encoding.UTF8.GetBytes(_strJson1);
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                byte[] _hashValue = sha.ComputeHash(src);

                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(_certificatePem));
                // The cast assumes an RSA key. A certificate with another key type makes this line
                // throw, which is reported as OT-98.
                RSACryptoServiceProvider pub = (RSACryptoServiceProvider)cert.PublicKey.Key;
                byte[] _digSign = Convert.FromBase64String(_digestValue);
                // VerifyData treats its first argument as data and hashes it with the algorithm
                // the SHA1 OID identifies. The signature is therefore checked over a hash of the
                // 32-byte SHA-256 digest, not over the JSON bytes directly.
                bool result = pub.VerifyData(_hashValue, CryptoConfig.MapNameToOID("SHA1"), _digSign);
                // The certificate is converted to a BouncyCastle certificate because the
                // CertificateInfo helpers and GetEncoded used below work on that type.
                Org.BouncyCastle.X509.X509Certificate _cert = DotNetUtilities.FromX509Certificate(cert);

                string name_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("CN");
                string ou_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("OU");
                string o_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("O");
                string email_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("E");
                string ca_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetIssuerFields(_cert).GetField("CN");
                // GetSerialNumberString gives the serial as a hexadecimal string. NotBefore and
                // NotAfter are local times formatted with the current culture, so the report text
                // varies with machine settings.
                string sn_SIGNER = cert.GetSerialNumberString();
                string valid_SIGNER = cert.NotBefore.ToString();
                string expiry_SIGNER = cert.NotAfter.ToString();
                // Returns either "" or "Name:Message"; the part before the colon becomes an
                // attribute name below.
                string strOCSPCRL = verifyCRL_OCSP(cert, pro);

                string strSign = "<Signature><certificate>";
                strSign += ("<publickey>" + System.Convert.ToBase64String(_cert.GetEncoded()) + "</publickey>");
                strSign += ("<attribute name='CN'>" + _Xml.CDDATA(name_SIGNER) + "</attribute>");
                strSign += ("<attribute name='O'>" + _Xml.CDDATA(o_SIGNER) + "</attribute>");
                strSign += ("<attribute name='OU'>" + _Xml.CDDATA(ou_SIGNER) + "</attribute>");
                strSign += ("<attribute name='E'>" + _Xml.CDDATA(email_SIGNER) + "</attribute>");
                strSign += ("<attribute name='CA'>" + _Xml.CDDATA(ca_SIGNER) + "</attribute>");
                strSign += ("<attribute name='SN'>" + _Xml.CDDATA(sn_SIGNER) + "</attribute>");
                strSign += ("<attribute name='Valid Date'>" + _Xml.CDDATA(valid_SIGNER) + "</attribute>");
                strSign += ("<attribute name='Expiry Date'>" + _Xml.CDDATA(expiry_SIGNER) + "</attribute>");
                // Split takes the first two pieces. For example, "OCSPVerify:OCSP Verify is
                // invalid" gives attribute OCSPVerify with value "OCSP Verify is invalid", and any
                // text after a second colon is dropped.
                if (!string.IsNullOrEmpty(strOCSPCRL) && strOCSPCRL.Contains(":"))
                    strSign += ("<attribute name='" + strOCSPCRL.Split(':')[0] + "'>" + _Xml.CDDATA(strOCSPCRL.Split(':')[1]) + "</attribute>");
                // bool.ToString emits a capitalized "True" or "False", unlike the lowercase
                // strings VerifyText reports.
                strSign += ("<attribute name='SignatureVerify'>" + result.ToString() + "</attribute>");
                strSign += "</certificate></Signature>";
                // The report goes through Encoding.Default before base64, so how non-ASCII
                // certificate fields come out depends on the runtime and system code page.
                pro.SignedData = Convert.ToBase64String(Encoding.Default.GetBytes(strSign));
                // Status mirrors the signature result here, while the PDF and XML paths set "ok"
                // whenever a report is produced.
                pro.status = (result) ? "ok" : "failed";

                return result;
            }
            catch (Exception er)
            {
                // OT-98 covers any exception in this path, including malformed base64, JSON,
                // certificate or key.
                pro.Error_Message = "Error in JSON Signature Verification [" + er.Message + "]";
                pro.Error_code = "OT-98";
                pro.status = "failed";
                return false;

            }
        }
        /// <summary>
        /// Reports every signed signature field in the PDF, one certificate element each, inside a
        /// single Signature root. SignedData is written only after the loop, so an exception from
        /// any one signature discards the whole report and sets OT-99.
        /// </summary>
        static void VerifyPdf(ref SignProperties pro)
        {
            try
            {
                byte[] _data = Convert.FromBase64String(pro.data);
                PdfReader reader = new PdfReader(_data);
                AcroFields fields = reader.AcroFields;
                // GetSignatureNames lists signed signature fields, so a document with no
                // signatures, or only empty signature fields, goes to the OT-13 branch.
                IList<string> names = fields.GetSignatureNames();
                string strSignatures = "";
                if (names.Count > 0)
                {
                    strSignatures = "<Signature>";
                    for (int i = 0; i < names.Count; ++i)
                    {
                        string name = names[i];
                        // VerifySignature parses the field's PKCS#7 data and returns a PdfPkcs7
                        // object. Its SigningCertificate feeds the attributes below, and its
                        // Verify() later checks the signed byte ranges against the signature.
                        PdfPkcs7 pkcs7 = fields.VerifySignature(name);
                        string name_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("CN");
                        string ou_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("OU");
                        string o_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("O");
                        string email_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("E");
                        string ca_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetIssuerFields(pkcs7.SigningCertificate).GetField("CN");
                        string valid_SIGNER = pkcs7.SigningCertificate.NotBefore.ToString();
                        string expiry_SIGNER = pkcs7.SigningCertificate.NotAfter.ToString();
                        // Re-encoding the BouncyCastle certificate gives the X509Certificate2 type
                        // that verifyCRL_OCSP and GetSerialNumberString take.
                        System.Security.Cryptography.X509Certificates.X509Certificate2 signerCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(pkcs7.SigningCertificate.GetEncoded());
                        string strOCSPCRL = verifyCRL_OCSP(signerCert, pro);
                        string sn_SIGNER = signerCert.GetSerialNumberString();
                        strSignatures += ("<certificate>");
                        strSignatures += ("<publickey>" + System.Convert.ToBase64String(pkcs7.SigningCertificate.GetEncoded()) + "</publickey>");
                        strSignatures += "<attribute name='CN' >" + _Xml.CDDATA(name_SIGNER) + "</attribute>";
                        strSignatures += "<attribute name='O'>" + _Xml.CDDATA(o_SIGNER) + "</attribute>";
                        strSignatures += ("<attribute name='OU' >" + _Xml.CDDATA(ou_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='E' >" + _Xml.CDDATA(email_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='CA' >" + _Xml.CDDATA(ca_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='SN' >" + _Xml.CDDATA(sn_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='Valid Date' >" + _Xml.CDDATA(valid_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='Expiry Date' >" + _Xml.CDDATA(expiry_SIGNER) + "</attribute>");
                        // CertVerify holds pkcs7.Verify(), which says whether the document bytes
                        // covered by this signature are unchanged. A false value here still leaves
                        // status "ok".
                        strSignatures += ("<attribute name='CertVerify' >" + _Xml.CDDATA(pkcs7.Verify().ToString()) + "</attribute>");
                        // This requires exactly one colon, so a message containing another colon
                        // is left out, whereas the JSON path keeps its first two pieces.
                        if (strOCSPCRL != "" && strOCSPCRL.Split(':').Length == 2)
                            strSignatures += ("<attribute name='" + strOCSPCRL.Split(':')[0] + "' >" + _Xml.CDDATA(strOCSPCRL.Split(':')[1]) + "</attribute>");
                        strSignatures += ("</certificate>");
                    }
                    strSignatures += "</Signature>";
                    pro.SignedData = Convert.ToBase64String(Encoding.Default.GetBytes(strSignatures));
                    pro.status = "ok";
                }
                else
                {
                    // OT-13 marks a readable PDF that has no signed signature fields.
                    pro.Error_Message = "Signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";
                }
            }
            catch (Exception er)
            {
                pro.Error_Message = "Error in pdf Signing Verify [" + er.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
            }
        }
        /// <summary>
        /// Lists each embedded X509Certificate element and, for each one, checks every Signature
        /// element against that certificate. With 2 certificates and 1 Signature element, the
        /// report holds 2 certificate blocks, each with one SignatureVerify attribute. With 1
        /// certificate and 2 Signature elements, it holds one block with two such attributes.
        /// </summary>
        static void VerifyXml(ref SignProperties pro)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // Whitespace is part of the signed, canonicalized content. Dropping it would
                // change the digests and make CheckSignature fail.
                xmlDocument.PreserveWhitespace = true;
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(pro.data));
                xmlDocument.Load(ms);
                SignedXml verifyXml = new SignedXml(xmlDocument);
                // GetElementsByTagName matches the qualified name, so prefixed elements such as
                // ds:Signature or ds:X509Certificate are not found by these lookups.
                XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");
                XmlNodeList nodeList1 = xmlDocument.GetElementsByTagName("X509Certificate");
                string strSignatures = "";
                // The branch depends on certificate elements, not Signature elements. A signature
                // without an embedded certificate falls to "Signature not found".
                if (nodeList1.Count > 0)
                {
                    // Prints the number of certificates to standard output.
                    Console.WriteLine(nodeList1.Count);
                    strSignatures = "<Signature>";
                    for (int i = 0; i < nodeList1.Count; ++i)
                    {
                        // CRLF pairs and spaces are stripped from the element text before base64
                        // decoding.
                        X509Certificate2 signerCert = new X509Certificate2(Convert.FromBase64String(nodeList1[i].InnerText.Replace("\r\n", "").Replace(" ", "")));
                        Org.BouncyCastle.X509.X509Certificate _cert = DotNetUtilities.FromX509Certificate(signerCert);
                        string name_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("CN");
                        string ou_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("OU");
                        string o_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("O");
                        string email_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("E");
                        string ca_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetIssuerFields(_cert).GetField("CN");
                        string sn_SIGNER = signerCert.GetSerialNumberString();
                        string valid_SIGNER = signerCert.NotBefore.ToString();
                        string expiry_SIGNER = signerCert.NotAfter.ToString();
                        string strOCSPCRL = verifyCRL_OCSP(signerCert, pro);
                        strSignatures += ("<certificate>");
                        strSignatures += ("<publickey>" + System.Convert.ToBase64String(_cert.GetEncoded()) + "</publickey>");
                        strSignatures += "<attribute name='CN' >" + _Xml.CDDATA(name_SIGNER) + "</attribute>";
                        strSignatures += "<attribute name='O'>" + _Xml.CDDATA(o_SIGNER) + "</attribute>";
                        strSignatures += ("<attribute name='OU' >" + _Xml.CDDATA(ou_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='E' >" + _Xml.CDDATA(email_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='CA' >" + _Xml.CDDATA(ca_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='SN' >" + _Xml.CDDATA(sn_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='Valid Date' >" + _Xml.CDDATA(valid_SIGNER) + "</attribute>");
                        strSignatures += ("<attribute name='Expiry Date' >" + _Xml.CDDATA(expiry_SIGNER) + "</attribute>");
                        if (strOCSPCRL != "" && strOCSPCRL.Split(':').Length == 2)
                            strSignatures += ("<attribute name='" + strOCSPCRL.Split(':')[0] + "' >" + _Xml.CDDATA(strOCSPCRL.Split(':')[1]) + "</attribute>");
                        foreach (XmlElement element in nodeList)
                        {
                            // The same SignedXml instance is reused, and LoadXml replaces its
                            // loaded signature each time. Passing true to CheckSignature checks
                            // only the signature against the certificate's public key, without
                            // validating the certificate itself.
                            verifyXml.LoadXml(element);
                            strSignatures += ("<attribute name='SignatureVerify' >" + verifyXml.CheckSignature(signerCert, true).ToString() + "</attribute>");
                        }
                        strSignatures += ("</certificate>");
                    }
                    strSignatures += "</Signature>";
                    // Here "ok" means a report was produced; the SignatureVerify values carry the
                    // actual outcome.
                    pro.SignedData = Convert.ToBase64String(Encoding.Default.GetBytes(strSignatures));
                    pro.status = "ok";
                }
                else
                {
                    pro.Error_Message = "Signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";
                }
            }
            catch (Exception er)
            {
                pro.Error_Message = "Error in xml Signing Verify [" + er.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
            }
        }
        /// <summary>
        /// Expects pro.data to be base64 of UTF-8 text in the form message, then "--BEGIN PKCS7--",
        /// then base64 CMS SignedData, then "--END PKCS7--". It handles both attached and detached
        /// signatures: it verifies the CMS signature and, for attached content, also requires the
        /// embedded content to equal the message text. The result is a one-attribute report holding
        /// "true" or "false", with status "ok" whenever parsing succeeds.
        /// </summary>
        static void VerifyText(ref SignProperties pro)
        {
            try
            {


                string signedMessage = Encoding.UTF8.GetString(Convert.FromBase64String(pro.data));

                // 15 is the length of "--BEGIN PKCS7--", so startIndex points just past the
                // marker. For "hi\n--BEGIN PKCS7--MIIC...--END PKCS7--", text is "hi\n" and pkcs7
                // is "MIIC...". If either marker is missing, one of the Substring calls gets a
                // negative length and throws, which is reported as OT-99.
                int startIndex = signedMessage.IndexOf("--BEGIN PKCS7--") + 15;
                int endIndex = signedMessage.IndexOf("--END PKCS7--", startIndex);

                String pkcs7 = signedMessage.Substring(startIndex, endIndex - startIndex);
                string text = signedMessage.Substring(0, startIndex - 15);

                if (text == null && text == "")
                    return;
                // TrimEnd drops trailing whitespace after the base64 block, and
                // Convert.FromBase64String also skips whitespace inside it.
                byte[] signedMessageBytes1 = Convert.FromBase64String(pkcs7.TrimEnd());
                if (signedMessageBytes1 == null)
                    return;
                // Trailing whitespace, including the line break before the begin marker, is
                // removed, so in the example above the message used is "hi".
                byte[] messageBytes = Encoding.UTF8.GetBytes(text.TrimEnd());
                // ContentInfo wraps the message under the PKCS#7 signedData OID, and
                // contentInfo.Content supplies the same bytes for the comparison below.
                ContentInfo contentInfo = new ContentInfo(new System.Security.Cryptography.Oid(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.SignedData.Id), messageBytes);
                // This first decode throws early if the block is not valid CMS. signedCms is
                // rebuilt below once it is known whether the signature is attached or detached.
                SignedCms signedCms = new SignedCms(contentInfo, false);
                signedCms.Decode(signedMessageBytes1);

                // Trimming with the Environment.NewLine characters strips trailing '\r' and '\n'
                // on Windows, but only '\n' where NewLine is "\n".
                string origmessage = Encoding.UTF8.GetString(contentInfo.Content).TrimEnd(Environment.NewLine.ToCharArray());
                X509Certificate2Collection certs = signedCms.Certificates;
                var x = new Org.BouncyCastle.Cms.CmsSignedData(signedMessageBytes1);
                // BouncyCastle's SignedContent is null when the CMS carries no encapsulated
                // content, which marks a detached signature.
                var m = x.SignedContent;
                if (m == null)
                {
                    // Detached case: the message text becomes the signed content for both
                    // libraries. SignedCms is created with detached set to true, so Decode keeps
                    // contentInfo as the content to check.
                    m = new Org.BouncyCastle.Cms.CmsSignedData(new Org.BouncyCastle.Cms.CmsProcessableByteArray(messageBytes), signedMessageBytes1).SignedContent;
                    signedCms = new SignedCms(contentInfo, true);
                    signedCms.Decode(signedMessageBytes1);
                }
                else
                {
                    // Attached case: the content embedded in the CMS is what CheckSignature
                    // verifies and what m writes out.
                    signedCms = new SignedCms(contentInfo);
                    signedCms.Decode(signedMessageBytes1);
                }

                string newMessage = "";
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    m.Write(memoryStream);
                    // newMessage is the signed content as text. In the detached branch it is the
                    // message itself, so the comparison below always matches there and the result
                    // rests on CheckSignature alone.
                    newMessage = Encoding.UTF8.GetString(memoryStream.ToArray()).TrimEnd(Environment.NewLine.ToCharArray());
                }
                string sMessage = "";
                try
                {
                    // Passing true checks only the signer signatures and skips certificate
                    // validation. A mismatch throws CryptographicException.
                    signedCms.CheckSignature(true);
                    // For attached signatures, this also requires the embedded content to equal
                    // the text before the begin marker, after trimming.
                    if (newMessage == origmessage)

                        sMessage = "true";
                    else
                        sMessage = "false";
                }
                catch (System.Security.Cryptography.CryptographicException)
                {

                    // Only CryptographicException becomes "false"; any other exception escapes to
                    // the outer catch and produces OT-99.
                    sMessage = "false";
                }
                string strSign = "<Signature>";
                strSign += ("<attribute name='SignatureVerify'>" + _Xml.CDDATA(sMessage) + "</attribute>");
                strSign += "</Signature>";
                // This report is UTF-8 encoded, unlike the Encoding.Default used by the other
                // verifiers.
                pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(strSign));
                pro.status = "ok";
            }
            catch (Exception er)
            {
                pro.Error_Message = "Error in Verify PKCS7 [" + er.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
            }
        }
        /// <summary>
        /// Follows the same flow as VerifyText, with three differences. Every '\n' is removed from
        /// the decoded text before the markers are located, so the message loses its line feeds but
        /// keeps any '\r' ("a\r\nb" becomes "a\rb"). The message is not trimmed before hashing.
        /// Lengths and any CryptographicException message are written to the console.
        /// </summary>
        private static void VerifyText1(ref SignProperties pro)
        {
            try
            {


                string signedMessage = Encoding.UTF8.GetString(Convert.FromBase64String(pro.data));
                signedMessage = signedMessage.Replace("\n", "");
                Console.WriteLine(signedMessage.Length);
                int startIndex = signedMessage.IndexOf("--BEGIN PKCS7--") + 15;
                int endIndex = signedMessage.IndexOf("--END PKCS7--", startIndex);

                String pkcs7 = signedMessage.Substring(startIndex, endIndex - startIndex);
                pkcs7 = pkcs7.Replace("\n", "");
                Console.WriteLine(pkcs7.Length);
                string text = signedMessage.Substring(0, startIndex - 15);//Original message
                Console.WriteLine(text.Length);
                if (text == null && text == "")
                {
                    pro.Error_Message = "test data not found";
                    pro.Error_code = "OT-99";
                    pro.status = "failed";
                    return;
                }
                byte[] signedMessageBytes1 = Convert.FromBase64String(pkcs7);
                if (signedMessageBytes1 == null)
                {
                    pro.Error_Message = "pkcs7 signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";
                    return;
                }
                byte[] messageBytes = Encoding.UTF8.GetBytes(text);
                ContentInfo contentInfo = new ContentInfo(new System.Security.Cryptography.Oid(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.SignedData.Id), messageBytes);
                SignedCms signedCms = new SignedCms(contentInfo);
                signedCms.Decode(signedMessageBytes1);

                string origmessage = Encoding.UTF8.GetString(contentInfo.Content).TrimEnd(Environment.NewLine.ToCharArray());
                X509Certificate2Collection certs = signedCms.Certificates;
                var x = new Org.BouncyCastle.Cms.CmsSignedData(signedMessageBytes1);
                var m = x.SignedContent;
                if (m == null)
                {
                    m = new Org.BouncyCastle.Cms.CmsSignedData(new Org.BouncyCastle.Cms.CmsProcessableByteArray(messageBytes), signedMessageBytes1).SignedContent;
                    signedCms = new SignedCms(contentInfo, true);
                    signedCms.Decode(signedMessageBytes1);
                }
                else
                {
                    signedCms = new SignedCms(contentInfo);
                    signedCms.Decode(signedMessageBytes1);
                }
                string newMessage = "";
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    m.Write(memoryStream);
                    newMessage = Encoding.UTF8.GetString(memoryStream.ToArray()).TrimEnd(Environment.NewLine.ToCharArray());
                }
                string sMessage = "";
                try
                {
                    signedCms.CheckSignature(true);
                    if (newMessage == origmessage)
                        sMessage = "true";
                    else
                        sMessage = "false";

                }
                catch (System.Security.Cryptography.CryptographicException Exce)
                {
                    Console.WriteLine(Exce.Message);
                    sMessage = "false";
                }

                string strSign = "<Signature>";
                strSign += ("<attribute name='SignatureVerify' >" + _Xml.CDDATA(sMessage) + "</attribute>");
                strSign += "</Signature>";
                pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(strSign));
                pro.status = "ok";


            }
            catch (Exception er)
            {
                pro.Error_Message = "Error in Verify pkcs7 [" + er.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
            }
        }
        /// <summary>
        /// Loads a certificate through pkisupport.GetCertificate and summarizes it as a certificate
        /// XML fragment with the same attributes the verifiers use, but without a publickey element
        /// or a Signature root. It then replaces pro.data with that fragment in base64 and calls
        /// DocSigner.SignXml with the same certificate.
        /// </summary>
        public static int pkinetworkcertext(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                // GetCertificate reports failure through pro.status, and in that case -1 is
                // returned before pro.data is replaced.
                if (pro.status == "failed")
                    return -1;
                string strSignatures = "";
                Org.BouncyCastle.X509.X509Certificate _cert = DotNetUtilities.FromX509Certificate(cert);
                string name_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("CN");
                string ou_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("OU");
                string o_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("O");
                string email_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(_cert).GetField("E");
                string ca_SIGNER = iTextSharp.text.pdf.security.CertificateInfo.GetIssuerFields(_cert).GetField("CN");
                string sn_SIGNER = cert.GetSerialNumberString();
                string valid_SIGNER = cert.NotBefore.ToString();
                string expiry_SIGNER = cert.NotAfter.ToString();
                string strOCSPCRL = verifyCRL_OCSP(cert, pro);
                strSignatures += ("<certificate>");
                strSignatures += "<attribute name='CN' >" + _Xml.CDDATA(name_SIGNER) + "</attribute>";
                strSignatures += "<attribute name='O'>" + _Xml.CDDATA(o_SIGNER) + "</attribute>";
                strSignatures += ("<attribute name='OU' >" + _Xml.CDDATA(ou_SIGNER) + "</attribute>");
                strSignatures += ("<attribute name='E' >" + _Xml.CDDATA(email_SIGNER) + "</attribute>");
                strSignatures += ("<attribute name='CA' >" + _Xml.CDDATA(ca_SIGNER) + "</attribute>");
                strSignatures += ("<attribute name='SN' >" + _Xml.CDDATA(sn_SIGNER) + "</attribute>");
                strSignatures += ("<attribute name='Valid Date' >" + _Xml.CDDATA(valid_SIGNER) + "</attribute>");
                strSignatures += ("<attribute name='Expiry Date' >" + _Xml.CDDATA(expiry_SIGNER) + "</attribute>");
                if (strOCSPCRL != "" && strOCSPCRL.Split(':').Length == 2)
                    strSignatures += ("<attribute name='" + strOCSPCRL.Split(':')[0] + "' >" + _Xml.CDDATA(strOCSPCRL.Split(':')[1]) + "</attribute>");
                strSignatures += ("</certificate>");
                // The caller's input data is overwritten here, so the base64 fragment is what pro
                // holds when it is handed to SignXml.
                pro.data = Convert.ToBase64String(Encoding.Default.GetBytes(strSignatures));
                DocSigner.SignXml(cert, ref pro);
            }
            catch (Exception er)
            {
                pro.Error_Message = "Error in xml Signing Verify [" + er.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
                return -1;
            }
            // A return of 0 only means no exception escaped; the outcome of SignXml is read from
            // pro.
            return 0;
        }

        /// <summary>
        /// Returns a "Name:Message" string for the report. It gives the CRLVerify message when the
        /// CRL check leaves pro.status "ok"; otherwise the OCSP check runs and its status picks the
        /// valid or invalid OCSP message. Any exception from either check is swallowed and "" is
        /// returned, which callers treat as having no revocation attribute.
        /// </summary>
        public static string verifyCRL_OCSP(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, SignProperties pro)
        {
            string result = "";
            try
            {
                // Each check's result is read back from pro.status, so the order matters: OCSP is
                // consulted only when the CRL check did not set "ok".
                pkisupport.SignCertCRLVerify(cert, ref pro);
                if (pro.status == "ok")
                {
                    return "CRLVerify:CRl Verify is valid";
                }
                pkisupport.SignCertOCSPVerify(cert, ref pro);
                if (pro.status == "ok")
                {
                    return "OCSPVerify:OCSP Verify is valid";
                }
                else
                {
                    return "OCSPVerify:OCSP Verify is invalid";
                }
            }
            catch
            { }
            // Reached only after an exception was swallowed, so the value is still "".
            return result;
        }
    }
}
