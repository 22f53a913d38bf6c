/*
 * Verifies digital signatures on base64-encoded PDF, XML and PKCS#7 text payloads held in a
 * SignProperties object, and reports the outcome through that same object. Verify picks a path
 * from Filetype. The PDF and XML paths decode pro.data and build one Signature record per
 * signature found, holding certificate details, root CA, policy OIDs, revocation and LTV flags,
 * and whether the signer matches the optional PAN, mobile, serial, name, public key and email
 * filters in pro.options. Those records are written as a verificationdata XML document, optionally
 * converted to JSON, base64-encoded into pro.SignedData; failures set Error_Message, Error_code
 * and status "failed" instead. pkinetworkcertext separately describes a certificate from
 * pkisupport, adds a CRL or OCSP verdict, and passes the result to DocSigner.SignXml.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using System.Text.RegularExpressions;

namespace pkiCommand
{
    /// <summary>
    /// Every member is static and no field is declared, so results travel only through the
    /// SignProperties argument and return values; the one effect shared across calls is the iText
    /// algorithm-name table change made in VerifyPdf.
    /// </summary>
    public class SignVerify2_0
    {
        
       
        /// <summary>
        /// Returns -1 only when the dispatch itself throws, for example when Filetype is null. The
        /// three verifiers catch their own exceptions, so a failed verification still returns 0 and
        /// the caller must read pro.status. A Filetype other than pdf, xml or text also returns 0
        /// and leaves pro untouched.
        /// </summary>
        public static int Verify(ref SignProperties pro)
        {
            try
            {
                switch (pro.Filetype.ToLower())
                {
                    case "pdf":
                        VerifyPdf(ref pro);
                        break;
                    case "xml":
                        VerifyXml(ref pro);
                        break;
                    case "text":
                        VerifyText(ref pro);
                        break;

                }
            }
            catch (Exception ex)
            {

                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                pro.Error_Message = ex.Message;
                // This outer handler leaves Error_code blank, unlike the OT-13 and OT-99 codes the
                // verifiers set themselves.
                pro.Error_code = "";
                pro.status = "failed";
                pro.txn = pro.txn;
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Checks every signature field in the PDF, then reports an overall status plus one
        /// signature block per field. The verdict for a field combines the cryptographic check,
        /// whole-document coverage when the signature is locked, expiry without LTV data,
        /// revocation, and whether a root CA was found.
        /// </summary>
        private static void VerifyPdf(ref SignProperties pro)
        {
            try
            {



                List<Signature> siglist = new List<Signature>();

                // pro.data must be the whole PDF as base64. Bad base64 throws FormatException, and
                // the catch at the end reports it as OT-99.
                byte[] imageData = System.Convert.FromBase64String(pro.data);

                PdfReader reader = new PdfReader(imageData);
                AcroFields fields = reader.AcroFields;

                var signatureNames = fields.GetSignatureNames();
                // Reads iText's private static table that maps algorithm OIDs to names and sets
                // the name "ECDSA" for one OID. If the loaded iText build has no such field, the
                // lookup returns null and this step is skipped. The change is process-wide and
                // stays for every later call.
                var field = typeof(iTextSharp.text.pdf.security.EncryptionAlgorithms)
                    .GetField("algorithmNames", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (field != null)
                {
                    // Get current dictionary
                    var dict = (Dictionary<string, string>)field.GetValue(null);

                    // Modify entry
                    dict["1.2.840.10045.4.3.2"] = "ECDSA";
                }
                // When the document has no signature fields, the else branch reports "Signature
                // not found" with code OT-13 and writes no SignedData.
                if (signatureNames.Count > 0)
                {


                    foreach (string pubkey in signatureNames)
                    {
                        Signature sig = new Signature();
                        // PAN and mobile are compared as their lowercased SHA-256 hash text,
                        // searched for inside the signer's subject DN string. Contains is
                        // case-sensitive, so the subject must carry the hash in lowercase for a
                        // match.
                        string enteredPan = !string.IsNullOrEmpty(pro.options.Pan) ? _Utility.GetSHA256Hash(System.Text.Encoding.UTF8.GetBytes(pro.options.Pan)).ToLower() : String.Empty;
                        string enteredMobile = !string.IsNullOrEmpty(pro.options.Mobile) ? _Utility.GetSHA256Hash(System.Text.Encoding.UTF8.GetBytes(pro.options.Mobile)).ToLower() : String.Empty;

                        // Returns iText's parsed PKCS#7 for this field. It gives the signing
                        // certificate, the signing date, embedded certificates, CRLs and any
                        // timestamp used below.
                        PdfPKCS7 pk = fields.VerifySignature(pubkey);

                        Org.BouncyCastle.X509.X509Certificate cert = pk.SigningCertificate;

                        sig.Name = CertificateInfo.GetSubjectFields(cert).GetField("CN");
                        sig.Organisation = CertificateInfo.GetSubjectFields(cert).GetField("O");
                        sig.Issuer = cert.IssuerDN.ToString();
                        sig.Subject = cert.SubjectDN.ToString();
                        sig.ValidFrom = cert.NotBefore.ToLocalTime().ToString("O");
                        sig.Validity = cert.NotAfter.ToLocalTime().ToString("O");
                        sig.SignTime = pk.SignDate.ToLocalTime().ToString("O");
                        // A locked signature must also cover the whole document. For example, if
                        // Verify() is true but bytes were appended after signing,
                        // SignatureCoversWholeDocument is false and Valid becomes false. An
                        // unlocked signature needs only Verify().
                        bool locked = IsSignatureLocked(fields.GetSignatureDictionary(pubkey));
                        sig.Valid = locked ? pk.Verify() && fields.SignatureCoversWholeDocument(pubkey) : pk.Verify();
                        bool isMatched = true;
                        // The BouncyCastle certificate is re-created as a .NET certificate so that
                        // serial number, thumbprint and email can be read with the .NET APIs.
                        System.Security.Cryptography.X509Certificates.X509Certificate2 cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert.GetEncoded());
                        if (!string.IsNullOrEmpty(enteredMobile) && !cert.SubjectDN.ToString().Contains(enteredMobile))
                        {
                            isMatched = false;
                        }
                        if (!string.IsNullOrEmpty(enteredPan) && !cert.SubjectDN.ToString().Contains(enteredPan))
                        {
                            isMatched = false;
                        }

                        if (!String.IsNullOrEmpty(pro.options.DscSn))
                        {
                            // GetSerialNumberString gives hex text, so "0A1B" entered as "0a1b"
                            // still matches because of the ignore-case comparison.
                            if (!pro.options.DscSn.Equals(cert2.GetSerialNumberString(), StringComparison.OrdinalIgnoreCase))
                            {
                                isMatched = false;
                            }
                        }
                        if (!String.IsNullOrEmpty(pro.options.Name))
                        {
                            if (!string.Equals(sig.Name, pro.options.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatched = false;
                            }
                        }
                        sig.DscSerial = cert2.GetSerialNumberString();

                        // The chain is built from the PKCS#7 certificates. If it cannot be built,
                        // the list is empty, RootCa is empty, and the check further down marks the
                        // signature invalid.
                        var (rootCaName, thumbprint) = GetRootCertificateName(GetFullCertificateChain(pk));

                        sig.RootCa = rootCaName;
                        sig.RootCaThumb = thumbprint;

                        if (!String.IsNullOrEmpty(pro.options.PublicKey))
                        {
                            // PublicKey is expected to be a certificate in base64 or PEM form. The
                            // comparison is by thumbprint, so any parse failure counts as a
                            // mismatch.
                            bool pkMatch = CompareThumbprints(pro.options.PublicKey, cert2.Thumbprint);
                            if (!pkMatch)
                            {
                                isMatched = false;
                            }
                        }
                        // Reads the email from the subject. The false argument asks for the
                        // subject, not the issuer.
                        string email = cert2.GetNameInfo(X509NameType.EmailName, false);
                        sig.Email = email;
                        if (!String.IsNullOrEmpty(pro.options.Email))
                        {

                            if (!string.Equals(email, pro.options.Email, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatched = false;
                            }

                        }

                        // && binds tighter than ||, so any of these counts as LTV: the signature
                        // is itself a timestamp, an embedded timestamp whose imprint verifies, or
                        // at least one embedded CRL.
                        sig.LtvEnabled = (pk.IsTsp || pk.TimeStampToken != null && pk.VerifyTimestampImprint() || pk.CRLs != null && pk.CRLs.Count > 0);
                        // Validity was written with the "O" round-trip format, so DateTime.Parse
                        // reads it back. An expired certificate only keeps Valid when LTV data is
                        // present.
                        if (sig.Valid && !string.IsNullOrEmpty(sig.Validity) && DateTime.Parse(sig.Validity) < DateTime.Now && !sig.LtvEnabled)
                        {
                            sig.Valid = false;
                        }

                        sig.Oid = ExtractCertificatePolicies(cert2);
                        sig.Matched = isMatched;
                        sig.PostalCode = ExtractPostalCode(cert.SubjectDN.ToString());
                        sig.Revoked = IsRevoked(cert2);
                        // Revocation and a missing self-signed root both override an otherwise
                        // good cryptographic result.
                        if (sig.Revoked || String.IsNullOrEmpty(sig.RootCa))
                        {
                            sig.Valid = false;
                        }
                        siglist.Add(sig);
                    }
                    VerificationData data = new VerificationData();
                    // One invalid signature makes the whole document Invalid. When all are valid,
                    // at least one must also match the filters for Valid. With no filters set,
                    // every signature matches.
                    if (siglist.Count > 0 && siglist.Any(x => !x.Valid))
                    {
                        data.Status = "Invalid";
                    }
                    else if (siglist.Any(x => x.Valid && x.Matched))
                    {
                        data.Status = "Valid";
                    }
                    else
                    {
                        data.Status = "Invalid";
                    }

                    data.Signature = siglist;
                    pro.VerificationData = data;


                    // Values go inside CDATA sections, so names and DNs with markup characters
                    // need no escaping. Booleans are written as "True" or "False".
                    var ret1 = new StringBuilder();
                    ret1.AppendLine("<verificationdata>");
                    // IncludeFile echoes the caller's original base64 PDF back inside the result.
                    if (pro.options.IncludeFile)
                    {
                        ret1.AppendLine("<pdf64><![CDATA[" + pro.data + "]]></pdf64>");
                    }

                    ret1.AppendLine("<status><![CDATA[" + pro.VerificationData.Status + "]]></status>");

                    foreach (var s in pro.VerificationData.Signature)
                    {
                        ret1.AppendLine("<signature>");
                        ret1.AppendLine(string.Format("<valid><![CDATA[{0}]]></valid>", s.Valid));
                        ret1.AppendLine(string.Format("<matched><![CDATA[{0}]]></matched>", s.Matched));
                        ret1.AppendLine("<oid><![CDATA[" + s.Oid + "]]></oid>");
                        ret1.AppendLine("<dscserial><![CDATA[" + s.DscSerial + "]]></dscserial>");
                        ret1.AppendLine(string.Format("<revoked><![CDATA[{0}]]></revoked>", s.Revoked));
                        ret1.AppendLine(string.Format("<ltvenabled><![CDATA[{0}]]></ltvenabled>", s.LtvEnabled));
                        ret1.AppendLine("<subject><![CDATA[" + s.Subject + "]]></subject>");
                        ret1.AppendLine("<name><![CDATA[" + s.Name + "]]></name>");
                        ret1.AppendLine("<organisation><![CDATA[" + s.Organisation + "]]></organisation>");
                        ret1.AppendLine("<email><![CDATA[" + s.Email + "]]></email>");

                        ret1.AppendLine("<signtime><![CDATA[" + s.SignTime + "]]></signtime>");
                        ret1.AppendLine("<validity><![CDATA[" + s.Validity + "]]></validity>");
                        ret1.AppendLine("<validfrom><![CDATA[" + s.ValidFrom + "]]></validfrom>");
                        ret1.AppendLine("<issuer><![CDATA[" + s.Issuer + "]]></issuer>");
                        ret1.AppendLine("<rootca><![CDATA[" + s.RootCa + "]]></rootca>");
                        ret1.AppendLine("<rootcathumbprint><![CDATA[" + s.RootCaThumb + "]]></rootcathumbprint>");
                        ret1.AppendLine("</signature>");

                    }

                    ret1.AppendLine("</verificationdata>");
                    string str = ret1.ToString();
                    // When the API flag asks for JSON, the finished XML text goes through the
                    // converter before encoding, so SignedData holds JSON in that case.
                    if (PkiWinApi.API.isJsonRq)
                    {
                        str = _PKI.Convertor.ConvertXmlToJson2(str);
                    }

                    // SignedData carries base64 of the UTF-8 text, not the text itself, so
                    // consumers must decode it twice: base64, then XML or JSON.
                    pro.SignedData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
                    pro.status = "ok";



                }
                else
                {
                    pro.Error_Message = "Signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                // Any failure inside the loop, such as a damaged field or a certificate that will
                // not parse, aborts the whole request. No partial signature list is returned.
                pro.Error_Message = "Error in PDF Signing Verify [" + ex.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
            }

        }


        /// <summary>
        /// Follows the same steps as VerifyPdf for each XML signature element, with three
        /// differences: LTV is judged from marker elements, the signing time comes from a
        /// SigningTime property, and the overall status is Valid when any signature is both valid
        /// and matched.
        /// </summary>
        private static void VerifyXml(ref SignProperties pro)
        {
            try
            {
                 

                string enteredPan = !string.IsNullOrEmpty(pro.options.Pan) ? _Utility.GetSHA256Hash(System.Text.Encoding.UTF8.GetBytes(pro.options.Pan)).ToLower() : String.Empty;
                string enteredMobile = !string.IsNullOrEmpty(pro.options.Mobile) ? _Utility.GetSHA256Hash(System.Text.Encoding.UTF8.GetBytes(pro.options.Mobile)).ToLower() : String.Empty;

                 
                List<Signature> siglist = new List<Signature>();

                var SigXml = new XmlDocument();
                // Whitespace must be kept exactly as signed, because the XML signature digests
                // cover it. Reformatting here would make CheckSignature fail on untouched
                // documents.
                SigXml.PreserveWhitespace = true;
                // With no resolver, the loader does not fetch external DTDs or entities that the
                // document refers to.
                SigXml.XmlResolver = null;
                var reader = new MemoryStream(System.Convert.FromBase64String(pro.data));
                SigXml.Load(reader);
                // Matches on the qualified element name. A signature written with a prefix, such
                // as ds:Signature, is not returned, and nested Signature elements are returned
                // along with outer ones.
                XmlNodeList Signatures = SigXml.GetElementsByTagName("Signature");
               
                if (Signatures.Count > 0)
                {
                    foreach (XmlElement sig in Signatures)
                    {
                        Signature signature = new Signature();



                        // Extract the certificate from KeyInfo (X509Certificate node)
                        XmlNodeList x509Nodes = sig.GetElementsByTagName("X509Certificate");
                        if (x509Nodes.Count == 0)
                        {
                            throw new Exception("No X.509Certificate element found in the Signature.");
                        }
                        // Only the first X509Certificate under this signature is used as the
                        // signer. A signature with none aborts the whole request through the
                        // generic catch.
                        string certificateBase64 = x509Nodes[0].InnerText.Trim();
                        
                        // Create an X509Certificate2 object from the certificate data
                        System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                            System.Convert.FromBase64String(certificateBase64)
                        );

                        // Check if the certificate is found
                        if (cert == null)
                        {
                            throw new Exception("No X.509 certificate found in the Signature.");
                        }


                        signature.Subject = cert.Subject;
                        signature.Issuer = cert.Issuer;
                        // Expiry is stored in the round-trip "O" format, so the Convert.ToDateTime
                        // comparison below reads it back exactly.
                        signature.Validity = Convert.ToDateTime(cert.NotAfter).ToLocalTime().ToString("O");
                        signature.ValidFrom = Convert.ToDateTime(cert.NotBefore).ToLocalTime().ToString("O");


                        XmlNamespaceManager nsManager = new XmlNamespaceManager(SigXml.NameTable);
                        // The ds prefix is bound to the XML-DSig namespace for the SigningTime
                        // XPath. A missing node leaves SignTime empty; otherwise it is formatted
                        // as day-month-year, unlike the PDF path.
                        nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

                        // Find the SigningTime element using XPath
                        XmlNode signingTimeNode = sig.SelectSingleNode(".//ds:SignatureProperties/ds:SigningTime", nsManager);

                        // Check if the SigningTime element was found
                        signature.SignTime = signingTimeNode == null ? "" : Convert.ToDateTime(signingTimeNode.InnerText).ToString("dd-MMM-yyyy");
                       
                        // The subject is split on commas, and each part starting with CN=
                        // overwrites Name, so the last CN wins. For "CN=A, O=X, CN=B" the name is
                        // "B".
                        string[] subjectParts = signature.Subject.Split(',');

                        foreach (var part in subjectParts)
                        {
                            if (part.Trim().StartsWith("CN="))
                            {
                                signature.Name = part.Trim().Substring("CN=".Length);
                                 
                            }
                        }
                       
                        // Verify the signature
                        SignedXml signedXml = new SignedXml(SigXml);
                        signedXml.LoadXml(sig);

                        // verifySignatureOnly is true, so this checks the signature value and
                        // references against the certificate's key without validating the
                        // certificate chain; chain and root are judged separately below.
                        signature.Valid = signedXml.CheckSignature(cert, true);

                      
                        bool isMatched = true;
                        // Uses the same lowercase-hash containment rule as the PDF path.
                        if (!string.IsNullOrEmpty(enteredMobile) && !signature.Subject.Trim().Contains(enteredMobile))
                        {
                            isMatched = false;
                        }
                        if (!string.IsNullOrEmpty(enteredPan))
                        {
                            if (!signature.Subject.Contains(enteredPan))
                            {
                                isMatched = false;
                            }
                        }


                        // Retrieve the serial number in hexadecimal
                        string serialNumberHex = cert.GetSerialNumberString();
                        signature.DscSerial = serialNumberHex;
                        if (!String.IsNullOrEmpty(pro.options.DscSn))
                        {
                            // The serial comparison ignores case and surrounding spaces on both
                            // sides.
                            if (pro.options.DscSn.ToLower().Trim() != serialNumberHex.ToLower().Trim())
                            {
                                isMatched = false;
                            }
                        }

                        if (!String.IsNullOrEmpty(pro.options.Name))
                        {
                            if (!string.Equals(signature.Name, pro.options.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatched = false;
                            }
                        }
                        // This chain is built without ignoring time validity. An expired signer
                        // certificate therefore yields an empty chain, an empty RootCa, and an
                        // invalid signature.
                        var (rootCaName, thumbprint) = GetRootCertificateName(GetCertificateChain(cert));
                        
                        signature.RootCa = rootCaName;
                        signature.RootCaThumb = thumbprint;
                        
                        

                        // The comparison runs even when no PublicKey was given. A null or empty
                        // key ends in CompareThumbprints' catch and returns false, and that result
                        // is used only inside the check below.
                        bool pkMatch = CompareThumbprints(pro.options.PublicKey, cert.Thumbprint);
                        if (!String.IsNullOrEmpty(pro.options.PublicKey))
                        {
                            if (!pkMatch)
                            {
                                isMatched = false;
                            }
                        }

                        string email = cert.GetNameInfo(X509NameType.EmailName, false);
                        signature.Email = email;
                        if (!String.IsNullOrEmpty(pro.options.Email))
                        {
                            if (!string.Equals(email, pro.options.Email, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatched = false;
                            }
                        }

                        signature.LtvEnabled = CheckLtvEnabled(sig);
                        if (signature.Valid && !String.IsNullOrEmpty(signature.Validity) && Convert.ToDateTime(signature.Validity) < DateTime.Now && !signature.LtvEnabled)
                        {
                            signature.Valid = false;
                        }

                        signature.Oid = ExtractCertificatePolicies(cert);
                        signature.Matched = isMatched;
                        signature.Revoked = IsRevoked(cert);
                        signature.PostalCode = ExtractPostalCode(signature.Subject);
                        if (signature.Revoked || String.IsNullOrEmpty(signature.RootCa))
                        {
                            signature.Valid = false;
                        }
                        siglist.Add(signature);

                    }
                    // Unlike the PDF path, one invalid signature does not force Invalid: a
                    // document with one bad and one valid matched signature reports Valid.
                    VerificationData data = new VerificationData()
                    {
                        Status = siglist.Any(x => x.Valid && x.Matched) ? "Valid" : "Invalid",
                        Signature = siglist
                    };

                    pro.VerificationData = data;
                    var ret1 = new StringBuilder();
                    ret1.AppendLine("<verificationdata>");


                    if (pro.options.IncludeFile)
                    {
                        ret1.AppendLine("<xml64><![CDATA[" + pro.data + "]]></xml64>");
                    }
                    ret1.AppendLine("<status><![CDATA[" + pro.VerificationData.Status + "]]></status>");

                    foreach (var s in pro.VerificationData.Signature)
                    {
                        ret1.AppendLine("<signature>");
                        ret1.AppendLine(string.Format("<valid><![CDATA[{0}]]></valid>", s.Valid));
                        ret1.AppendLine(string.Format("<matched><![CDATA[{0}]]></matched>", s.Matched));
                        ret1.AppendLine("<oid><![CDATA[" + s.Oid + "]]></oid>");
                        ret1.AppendLine("<dscserial><![CDATA[" + s.DscSerial + "]]></dscserial>");
                        ret1.AppendLine(string.Format("<revoked><![CDATA[{0}]]></revoked>", s.Revoked));
                        ret1.AppendLine(string.Format("<ltvenabled><![CDATA[{0}]]></ltvenabled>", s.LtvEnabled));
                        ret1.AppendLine("<subject><![CDATA[" + s.Subject + "]]></subject>");
                        ret1.AppendLine("<name><![CDATA[" + s.Name + "]]></name>");
                        ret1.AppendLine("<organisation><![CDATA[" + s.Organisation + "]]></organisation>");
                        ret1.AppendLine("<email><![CDATA[" + s.Email + "]]></email>");
                        ret1.AppendLine("<signtime><![CDATA[" + s.SignTime + "]]></signtime>");
                        ret1.AppendLine("<validity><![CDATA[" + s.Validity + "]]></validity>");
                        ret1.AppendLine("<validfrom><![CDATA[" + s.ValidFrom + "]]></validfrom>");
                        ret1.AppendLine("<issuer><![CDATA[" + s.Issuer + "]]></issuer>");
                        ret1.AppendLine("<rootca><![CDATA[" + s.RootCa + "]]></rootca>");
                        // The tag here is rootcathumb, while the PDF path writes rootcathumbprint,
                        // so consumers reading both kinds of result must accept either name.
                        ret1.AppendLine("<rootcathumb><![CDATA[" + s.RootCaThumb + "]]></rootcathumb>");
                        ret1.AppendLine("</signature>");

                    }

                    ret1.AppendLine("</verificationdata>");
                    string str = ret1.ToString();
                    if (PkiWinApi.API.isJsonRq)
                    {
                        str = _PKI.Convertor.ConvertXmlToJson2(str);
                    }
                    pro.SignedData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
                    pro.status = "ok";



                }
                else
                {
                    pro.Error_Message = "Signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";

                }
            }
            catch (XmlException ex)
            {
                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                pro.Error_Message = "Invalid XML";
                pro.Error_code = "OT-99";
                pro.status = "failed";

            }
            catch (Exception ex)
            {
                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                pro.Error_Message = "Error in XML Signing Verify [" + ex.Message+"]";
                pro.Error_code = "OT-99";
                pro.status = "failed";

            }

        }


        /// <summary>
        /// Expects the UTF-8 text to be the signed message followed by a base64 PKCS#7 block
        /// between "--BEGIN PKCS7--" and "--END PKCS7--". It verifies the signature and checks that
        /// the embedded content equals the text before the block.
        /// </summary>
        private static void VerifyText(ref SignProperties pro)
        {
            try
            {

                string signedMessage = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(pro.data));

                // The marker is 15 characters long, so index1 points just past it. For
                // "hello\r\n--BEGIN PKCS7--..." the marker starts at 7, index1 is 22, and testData
                // is "hello". A missing marker gives index1 14 and a negative Substring length,
                // which throws into the outer catch.
                int index1 = signedMessage.IndexOf("--BEGIN PKCS7--") + 15;
                int index2 = signedMessage.IndexOf("--END PKCS7--", index1);
                string signData = signedMessage.Substring(index1, index2 - index1).Replace("\r\n", "");
                string testData = signedMessage.Substring(0, index1 - 15).Trim();

                // Text that is empty once trimmed fails before any decoding is done.
                if ((testData == null) || (testData == ""))
                {
                    pro.Error_Message = "test data not found";
                    pro.Error_code = "OT-99";
                    pro.status = "failed";
                    return;
                }
                byte[] signature = System.Convert.FromBase64String(signData);

                if (signature == null)
                {
                    pro.Error_Message = "pkcs7 signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";
                    return;
                }
                var testbytesData = System.Text.Encoding.UTF8.GetBytes(testData);

                // This ContentInfo holds the text before the marker. The SignedCms built from it
                // is not detached, so Decode takes the content embedded in the PKCS#7 instead.
                var contentInfo = new ContentInfo(new Oid("1.2.840.113549.1.7.2"), testbytesData);
                var signedCms = new SignedCms(contentInfo);
                signedCms.Decode(signature);

                // contentInfo itself is not changed by Decode, so content is still the text before
                // the marker, ready to compare with the embedded content.
                string content = System.Text.Encoding.UTF8.GetString(contentInfo.Content);



                var signedCmsCerts = signedCms.Certificates;

                // BouncyCastle reads the content embedded in the same PKCS#7. A signature with no
                // embedded content has nothing to write here, and the request fails through the
                // outer catch.
                CmsProcessable signedContent = new CmsSignedData(signature).SignedContent;
                string contentString = "";
                using (MemoryStream ms = new MemoryStream())
                {
                    signedContent.Write(ms);
                    contentString = System.Text.Encoding.UTF8.GetString(ms.ToArray());

                }

                string verificationResult = "";
                try
                {
                    // With false, the signer's certificate is also validated, not just the
                    // signature value. Any failure is caught below and reported as "false", not as
                    // an error.
                    signedCms.CheckSignature(false); // Verify signature and signer certificate; throws on failure

                    // A signature that is cryptographically correct still yields "false" when its
                    // embedded content differs from the visible text.
                    if (contentString == content)
                    {
                        verificationResult = "true";
                    }
                    else
                    {
                        verificationResult = "false";
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ex) //there was an error check any possible error
                {
                    PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                    verificationResult = "false";
                }


                string xmlstring = "<Signature>";
                xmlstring = xmlstring +
                "<attribute name='SignatureVerify' >" + _m._Xml.CDDATA(verificationResult) + "</attribute>";
                xmlstring = xmlstring + "</Signature>";
                // Status is "ok" even when verification gave "false"; the verdict is carried only
                // in the SignatureVerify attribute.
                pro.SignedData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlstring));
                pro.status = "ok";

            }
            catch (Exception ex)
            {
                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                pro.Error_Message = "Error in Verify pkcs7 ["+ex.Message+"]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
            }

        }

        /// <summary>
        /// Looks up the certificate's issuer through pkisupport.nextCert and runs an online CRL
        /// check against it. Any exception, including a CRL that cannot be fetched, leads to false,
        /// so "not revoked" also covers "could not be checked".
        /// </summary>
        private static bool IsRevoked(System.Security.Cryptography.X509Certificates.X509Certificate2 x509)
        {
            try
            {


                Org.BouncyCastle.X509.X509Certificate cert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
                Org.BouncyCastle.X509.X509Certificate root = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(pkisupport.nextCert(x509));

                var crlVerifier = new CRLCertificateVerifier(new OnlineCrlSource());

                var ocspStatus = crlVerifier.Check(cert1, root);

                if (ocspStatus != null)
                {
                    // Only an explicit REVOKED result returns true. A null or any other status
                    // falls through to false.
                    if (ocspStatus.Validity == CertificateValidity.REVOKED)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return false;
        }


        /// <summary>
        /// Strips PEM armor from dscPublicKey, loads the certificate, and compares its thumbprint
        /// with the signer's exactly, after trimming. Both thumbprints come from X509Certificate2,
        /// so they share format and case.
        /// </summary>
        private static bool CompareThumbprints(string dscPublicKey, string Thumbprint)
        {
            bool isComapare = false;
            try
            {
                dscPublicKey = dscPublicKey.Replace("-----BEGIN CERTIFICATE-----", "");
                dscPublicKey = dscPublicKey.Replace("-----END CERTIFICATE-----", "");
                // Line breaks inside the body are left in place; Convert.FromBase64String skips
                // such whitespace when decoding.
                dscPublicKey = dscPublicKey.Trim().TrimEnd('\r', '\n').TrimEnd('\n', '\r');

                System.Security.Cryptography.X509Certificates.X509Certificate2 x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Convert.FromBase64String(dscPublicKey));
                string thumbprint = x509.Thumbprint;
                if (Thumbprint.Trim() == thumbprint.Trim())
                {
                    isComapare = true;
                }


            }
            catch (Exception ex)
            {
                isComapare = false;
            }
            return isComapare;

        }

        /// <summary>
        /// Used for the PostalCode field of the subject DN; returns "" when that field is absent.
        /// </summary>
        public static string ExtractPostalCode(string input)
        {
            // Only hex characters are captured. "PostalCode = 560001, ..." yields "560001", while
            // a value starting with a letter beyond f yields no match and "".
            string pattern = @"PostalCode\s*=\s*([a-fA-F0-9]+)";
            Match match = Regex.Match(input, pattern);

            if (!match.Success)
            {
                return ""; // Return an empty string if no match is found.
            }

            return match.Groups[1].Value; // Extract and return the value of the first capture group.
        }


        /// <summary>
        /// Converts every certificate carried in the PDF signature, then lets X509Chain build a
        /// chain from the first one. Any error or failed build returns an empty list, which callers
        /// treat as having no root CA.
        /// </summary>
        private static List<X509Certificate2> GetFullCertificateChain(PdfPKCS7 pkcs7)
        {
            try
            {
                // Get the certificates from the PKCS7 (which includes parent certificates)
                var certChain = pkcs7.Certificates;

                if (certChain == null || certChain.Length == 0)
                {
                    throw new Exception("No certificates found in PKCS7.");
                }

                // Convert to X509Certificate2
                List<X509Certificate2> chainList = new List<X509Certificate2>();
                foreach (var cert in certChain)
                {
                    // Each certificate is re-encoded from its DER bytes so that .NET can build
                    // with it.
                    X509Certificate2 x509 = new X509Certificate2(cert.GetEncoded());
                    chainList.Add(x509);
                }

                // Build the certificate chain using X509Chain
                using (X509Chain chain = new X509Chain())
                {
                    // Revocation and expiry are ignored here, so an expired but otherwise chained
                    // signer still produces a root. Revocation is judged separately by IsRevoked.
                    // The other converted certificates are not added to ExtraStore, so issuers
                    // come from what X509Chain can find on its own.
                    chain.ChainPolicy = new X509ChainPolicy
                    {
                        RevocationMode = X509RevocationMode.NoCheck, // Skip revocation check
                        VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid // Ignore time validity
                    };

                    // Build the chain with the first certificate; a chain that does not build names no root
                    if (!chain.Build(chainList.FirstOrDefault()))
                    {
                        return new List<X509Certificate2>();
                    }

                    // Return the certificates in the chain
                    return chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).ToList();
                }
            }
            catch
            {
                // If any error occurs, return an empty list
                return new List<X509Certificate2>();
            }
        }

        /// <summary>
        /// Builds the chain for an XML signer with default verification, so any chain error, such
        /// as an expired or untrusted certificate, makes Build fail. The exception is logged and an
        /// empty list is returned.
        /// </summary>
        public static List<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificateChain(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            List<System.Security.Cryptography.X509Certificates.X509Certificate2> chainList = new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

            try
            {
                using (System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck; // Skip revocation check
                    chain.ChainPolicy.RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.NoFlag; // No special verification

                    if (chain.Build(certificate))
                    {
                        System.Security.Cryptography.X509Certificates.X509ChainElementEnumerator enumerator = chain.ChainElements.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            System.Security.Cryptography.X509Certificates.X509ChainElement element = enumerator.Current;
                            chainList.Add(element.Certificate);
                        }
                    }
                    else
                    {
                        throw new Exception("Failed to build the certificate chain.");
                    }
                }
            }
            catch (Exception ex)
            {

                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
            }

            return chainList;
        }

        /// <summary>
        /// Returns true when any entry in the signature's /Reference array has a /TransformParams
        /// dictionary whose /P permission value is 1 or 3. Other values, or no reference, give
        /// false.
        /// </summary>
        private static bool IsSignatureLocked(PdfDictionary sigDict)
        {
            PdfArray reference = sigDict.GetAsArray(PdfName.REFERENCE);
            if (reference != null)
            {
                foreach (PdfObject obj in reference)
                {
                    // Each reference is resolved and cast to a dictionary. An entry that is not a
                    // dictionary throws InvalidCastException, which fails the whole PDF
                    // verification.
                    PdfDictionary ob = (PdfDictionary)PdfReader.GetPdfObject(obj);
                    PdfDictionary transParams = ((PdfDictionary)ob).GetAsDict(PdfName.TRANSFORMPARAMS);
                    if (transParams != null)
                    {
                        PdfNumber pval = transParams.GetAsNumber(PdfName.P);
                        if (pval != null)
                        {
                            if (pval.IntValue == 1 || pval.IntValue == 3)
                                return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Returns the subject and thumbprint of the first self-issued certificate in the list, or
        /// two empty strings. For a chain ordered leaf to root, that is the root.
        /// </summary>
        private static (string subjectName, string thumbprint) GetRootCertificateName(IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> chainList)
        {
            if (chainList == null || !chainList.Any())
            {
                return (string.Empty, string.Empty);
            }

            foreach (var cert in chainList)
            {
                try
                {
                    // Self-issued is judged by exact equality of the Subject and Issuer strings.
                    if (cert.Subject == cert.Issuer)
                    {
                        return (cert.Subject, cert.Thumbprint);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error processing certificate: " + ex.Message);
                }
            }

            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// Parses the raw DER with BouncyCastle and returns the certificate policy OIDs joined by
        /// commas. For example, policies 1.2.3 and 1.2.4 give "1.2.3,1.2.4". A missing extension or
        /// any parse error gives "".
        /// </summary>
        private static string ExtractCertificatePolicies(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            if (cert == null)
            {
                return string.Empty;
            }

            try
            {
                var policyList = new List<string>();
                var parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate bcCert = parser.ReadCertificate(cert.RawData);

                var certificatePoliciesBytes = bcCert.GetExtensionValue(X509Extensions.CertificatePolicies);
                if (certificatePoliciesBytes == null)
                {
                    return string.Empty;
                }

                // The extension value is an OCTET STRING wrapping the policies sequence, so it is
                // unwrapped before CertificatePolicies can read it.
                var extensionValue = X509ExtensionUtilities.FromExtensionValue(certificatePoliciesBytes);
                var policies = CertificatePolicies.GetInstance(extensionValue).GetPolicyInformation();

                foreach (var policy in policies)
                {
                    if (policy.PolicyIdentifier != null)
                    {
                        policyList.Add(policy.PolicyIdentifier.Id);
                    }
                }

                return string.Join(",", policyList);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets policy OIDs from the platform's text rendering of the extension. It therefore finds
        /// them only when the friendly name reads "Certificate Policies" and the lines read "Policy
        /// Identifier=...".
        /// </summary>
        private static string ExtractCertificatePoliciesold(System.Security.Cryptography.X509Certificates.X509Certificate2 x509Cert)
        {
            if (x509Cert == null)
            {
                return string.Empty;
            }

            try
            {
                var policyList = new List<string>();
                var extEnumerator = x509Cert.Extensions.GetEnumerator();

                while (extEnumerator.MoveNext())
                {
                    var ext = extEnumerator.Current;

                    if (ext.Oid?.FriendlyName == "Certificate Policies")
                    {
                        var extText = ext.Format(true).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var line in extText)
                        {
                            if (line.Trim().StartsWith("Policy Identifier"))
                            {
                                // Takes the text after the first '='. A line without '=' throws,
                                // and the catch returns "" for the whole certificate.
                                var value = line.Split('=')[1].Trim();
                                policyList.Add(value);
                            }
                        }
                    }
                }

                return string.Join(",", policyList);
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Judges LTV by the presence of marker elements anywhere under the signature element, not
        /// by checking their contents. Names are matched as qualified names, so prefixed forms are
        /// not counted.
        /// </summary>
        private static bool CheckLtvEnabled(System.Xml.XmlElement signatureNode)
        {
            bool hasTimestamp = false;
            bool hasTimestampToken = false;
            bool hasCRL = false;
            bool hasOCSP = false;

            var timestampNodes = signatureNode.GetElementsByTagName("TimeStamp");
            hasTimestamp = timestampNodes.Count > 0;

            hasTimestampToken = signatureNode.GetElementsByTagName("TimeStampToken").Count > 0;
            hasCRL = signatureNode.GetElementsByTagName("CRL").Count > 0;
            hasOCSP = signatureNode.GetElementsByTagName("OCSPValues").Count > 0;

            if (!hasTimestamp)
            {
                var propNodes = signatureNode.GetElementsByTagName("SignatureProperties");
                hasTimestamp = timestampNodes.Count > 0;
            }

            // Any one marker, whether timestamp, timestamp token, CRL or OCSP values, is enough to
            // treat the signature as LTV-enabled.
            return hasTimestamp || hasTimestampToken || hasCRL || hasOCSP;
        }


        /// <summary>
        /// Gets a certificate through pkisupport, describes it as a &lt;certificate&gt; XML
        /// fragment with a revocation verdict, stores that as base64 in pro.data, and signs it with
        /// the same certificate through DocSigner.SignXml. The caller's original pro.data is
        /// overwritten.
        /// </summary>
        public static int pkinetworkcertext(ref SignProperties pro)
        {
            try
            {

               

                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;

                cert = pkisupport.GetCertificate(ref pro);
                // GetCertificate reports failure through pro.status; its error fields are left as
                // it set them.
                if (pro.status == "failed")
                {

                    return -1;
                }
                string rstdata = "";
                
                // The .NET certificate is converted to BouncyCastle so that iText's
                // CertificateInfo can pull the named subject and issuer fields. Absent fields come
                // back as whatever GetField returns for a missing name.
                Org.BouncyCastle.X509.X509Certificate cert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                string strCN = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(cert1).GetField("CN");
                string strOU = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(cert1).GetField("OU");
                string strO = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(cert1).GetField("O");
                string strE = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(cert1).GetField("E");
                string strCA = iTextSharp.text.pdf.security.CertificateInfo.GetIssuerFields(cert1).GetField("CN");
                string strSN = cert.GetSerialNumberString();
                // These dates use the current culture's default ToString, unlike the round-trip
                // format used by the verifiers.
                string strvaliddate = cert.NotBefore.ToString();
                string strexpirydate = cert.NotAfter.ToString();
                string strVerifyStatus = verifyCRL_OCSP(cert, pro);
                rstdata = rstdata + "<certificate>";
                rstdata = rstdata + "<attribute name='CN' >" + _m._Xml.CDDATA(strCN) + "</attribute>";
                rstdata = rstdata + "<attribute name='O'>" + _m._Xml.CDDATA(strO) + "</attribute>";
                rstdata = rstdata + "<attribute name='OU' >" + _m._Xml.CDDATA(strOU) + "</attribute>";
                rstdata = rstdata + "<attribute name='E' >" + _m._Xml.CDDATA(strE) + "</attribute>";
                rstdata = rstdata + "<attribute name='CA' >" + _m._Xml.CDDATA(strCA) + "</attribute>";
                rstdata = rstdata + "<attribute name='SN' >" + _m._Xml.CDDATA(strSN) + "</attribute>";
                rstdata = rstdata + "<attribute name='Valid Date' >" + _m._Xml.CDDATA(strvaliddate) + "</attribute>";
                rstdata = rstdata + "<attribute name='Expiry Date' >" + _m._Xml.CDDATA(strexpirydate) + "</attribute>";
                // The verdict arrives as "name:message". It becomes an attribute only when it
                // splits into exactly two parts. For example, "CRLVerify:CRl Verify is valid"
                // yields name CRLVerify and value "CRl Verify is valid", while "" adds nothing.
                if (strVerifyStatus != "" && strVerifyStatus.Split(':').Length==2)
                {
                    rstdata = rstdata + "<attribute name='" + strVerifyStatus.Split(':')[0] + "' >" + _m._Xml.CDDATA(strVerifyStatus.Split(':')[1]) + "</attribute>";
                    
                }
                rstdata = rstdata + "</certificate>";
                pro.data = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rstdata));
                // The return value and status come from this call; the method itself returns 0
                // unless an exception was thrown.
                DocSigner.SignXml(cert, ref pro);

            }
            catch (Exception ex)
            {
                PKISigning.Logs._Track.WriteLogF(String.Format("exception : {0} > {1}", ex.Message, ex.StackTrace));
                pro.Error_Message = "Error in xml Signing Verify [" + ex.Message + "]";
                pro.Error_code = "OT-99";
                pro.status = "failed";
                return -1;
            }
            return 0;

        }

        /// <summary>
        /// Tries a CRL check first and uses OCSP only when the CRL check does not leave pro.status
        /// as "ok". The result is a "name:message" string for pkinetworkcertext; an exception
        /// yields "", so no verdict attribute is written.
        /// </summary>
        private static string verifyCRL_OCSP(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, SignProperties pro)
        {
            string ret = "";
            try
            {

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
                // Reached when neither check set status to "ok", so an unavailable OCSP responder
                // is also reported as invalid.
                return "OCSPVerify:OCSP Verify is invalid";

            }
            catch (Exception ex)
            {

            }
            return ret;
        }

    }
}
