/*
 * Carries out the signing commands on a SignProperties request. It first resolves the certificate
 * through pkisupport.GetCertificate, which reports failure only through pro.status. It then routes
 * by Filetype to PDF, XML, text or JSON signing. Each signer leaves its result in SignedData with
 * status "ok", or an error code with status "failed". Signing keys are used through PKCS#11 with
 * pkisupport.sofilepath and pkisupport.pin. PDF signing builds the chain from the token, an
 * optional TSA client, optional CRL and OCSP clients and a visible appearance, then hands the
 * actual signing to AllPagesSignatureContainerV2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using ITextPdfSign;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using PkiSigning;
using PKISigning.SigningSolution;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace pkiCommand
{
    /// <summary>
    /// Signs the request's document with the chosen token certificate. Results and errors go
    /// into pro.
    /// </summary>
    public class DocSigner
    {
        /// <summary>
        /// Runs on the caller's thread. Any exception from the chosen signer becomes OT-02 carrying
        /// the exception's message.
        /// </summary>
        public static void SigningAsync(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                // GetCertificate reports failure through pro.status, not by throwing, so it has to
                // be checked before going on.
                if (pro.status == "failed")
                {
                    return;
                }
                // In a chained command an encryption's output waits in SignedData: it is signed as text.
                if (!string.IsNullOrEmpty(pro.SignedData) && pro.SignedData != pro.data)
                {
                    // The signers decode pro.data from Base64, so the pending text is encoded
                    // again. For example, SignedData "abc" becomes data "YWJj" with Filetype
                    // "text".
                    pro.data = Convert.ToBase64String(Encoding.UTF8.GetBytes(pro.SignedData));
                    pro.Filetype = "text";
                }
                // The lower-casing makes "PDF" and "pdf" the same type. An unknown type such as
                // "doc" gets PE-03.
                switch (pro.Filetype.ToLower())
                {
                    case "pdf": SignPdf(cert, ref pro); break;
                    case "xml": SignXml(cert, ref pro); break;
                    case "text":
                    case "textdata":
                    case "txt": SignText(cert, ref pro); break;
                    case "json": SignJson(cert, ref pro); break;
                    default:
                        pro.Error_Message = "Invalid file type value";
                        pro.Error_code = "PE-03";
                        pro.status = "failed";
                        break;
                }
                // The next command of a chain works on the signed document.
                if (pro.status == "ok")
                {
                    pro.data = pro.SignedData;
                }
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                pro.Error_code = "OT-02";
                pro.status = "failed";
            }
        }

        /// <summary>
        /// Proves that the token holds the chosen certificate's key by signing the request's txn
        /// and ts.
        /// </summary>
        public static void pkiNetworkCertAuth(ref SignProperties pro)
        {
            // This has no catch of its own, so exceptions go to the caller.
            X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
            if (pro.status == "failed")
            {
                return;
            }
            // For txn "7" and ts "t" the signed text is <item><txn>7</txn><ts>t</ts></item>.
            // DisableFormatting keeps it on one line, so no indentation becomes part of the signed
            // bytes.
            string item = new XElement("item", new XElement("txn", pro.txn), new XElement("ts", pro.ts)).ToString(SaveOptions.DisableFormatting);
            pro.data = Convert.ToBase64String(Encoding.UTF8.GetBytes(item));
            SignXml(cert, ref pro);
        }

        /// <summary>
        /// An enveloped XML signature made on the token with cert's key.
        /// </summary>
        public static void SignXml(X509Certificate2 cert, ref SignProperties pro)
        {
            xmlpkcssigner.SignXmltest(cert, ref pro);
        }

        /// <summary>
        /// The RSA public key (modulus and public exponent) of a token key object.
        /// </summary>
        public static RSACryptoServiceProvider GetRsaPublicKeyFromPkcs11(ISession session, IObjectHandle keyHandle)
        {
            // The values come back in the order asked for, so [0] is the modulus and [1] the
            // exponent. Only public parameters are imported.
            var attributes = session.GetAttributeValue(keyHandle, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = attributes[0].GetValueAsByteArray(),
                Exponent = attributes[1].GetValueAsByteArray()
            });
            // The caller owns the provider and disposes it.
            return rsa;
        }

        /// <summary>
        /// The certificate and its issuers from the token, leaf first.
        /// </summary>
        public static List<BcX509Certificate> GetChain(X509Certificate2 cert)
        {
            // The leaf comes first, as SignPdf and SignHash expect. The issuers come from
            // ValidateCertificateChain over pkisupport.certKeyPairs; a null result leaves a chain
            // holding only the leaf.
            var chain = new List<BcX509Certificate> { DotNetUtilities.FromX509Certificate(cert) };
            var issuers = GetCertificateByToken.ValidateCertificateChain(cert, pkisupport.certKeyPairs).Item2;
            if (issuers != null)
            {
                chain.AddRange(issuers.Select(DotNetUtilities.FromX509Certificate));
            }
            return chain;
        }

        static void SignText(X509Certificate2 cert, ref SignProperties pro)
        {
            string result = SignTextFile.SignTextData_Cms(pro.data, pkisupport.sofilepath, pkisupport.pin, cert, pro.X509IncludeOption.ToLower());
            if (result.StartsWith("ERROR: "))
            {
                // Seven is the length of "ERROR: ", so only the message after that prefix is kept.
                pro.Error_Message = result.Substring(7);
                pro.Error_code = "OT-02";
                pro.status = "failed";
                return;
            }
            pro.SignedData = result;
            pro.status = "ok";
        }

        /// <summary>
        /// The form that SignVerify.Verifyjson accepts: the SHA-256 hash of the unindented JSON
        /// without digSign, signed SHA1withRSA, added as digSign.
        /// </summary>
        static void SignJson(X509Certificate2 cert, ref SignProperties pro)
        {
            // digSign is removed before hashing, so signing an already signed document hashes the
            // same content as before.
            JObject json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(pro.data)));
            json.Remove("digSign");
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json, Formatting.None)));

            var (session, privateKey, _) = GetCertificateByToken.Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(pkisupport.sofilepath, pkisupport.pin, cert);
            // CKM_SHA1_RSA_PKCS hashes its input with SHA-1 on the token and then makes a PKCS#1
            // v1.5 RSA signature; the input here is the 32-byte SHA-256 hash.
            byte[] signature = session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_SHA1_RSA_PKCS), privateKey, hash);

            // A new property goes after the existing ones, so digSign ends up last in the output.
            json["digSign"] = new JObject
            {
                ["startSignature"] = Convert.ToBase64String(signature),
                ["startCertificate"] = Convert.ToBase64String(cert.RawData)
            };
            pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json, Formatting.None)));
            pro.status = "ok";
        }

        /// <summary>
        /// Signs the PDF in append mode, so that earlier signatures stay valid. The first box
        /// carries the signature field; AllPagesSignatureContainerV2 adds the others as its
        /// widgets.
        /// </summary>
        static void SignPdf(X509Certificate2 cert, ref SignProperties pro)
        {
            // A request without <pdf> options uses the defaults: green tick on, first page,
            // image-sized box, no LTV or time stamp.
            pdfSignDetail detail = pro.pdfdetail ?? new pdfSignDetail();
            List<BcX509Certificate> chain = GetChain(cert);

            ITsaClient tsaClient = null;
            if (detail.enableTimeStamp)
            {
                // The TSA address is read from the leaf certificate. If there is none, the request
                // fails before the PDF is read.
                string tsaUrl = CertificateUtil.GetTsaUrl(chain[0]);
                if (tsaUrl == null)
                {
                    pro.Error_Message = "The signing certificate names no time-stamp authority";
                    pro.Error_code = "OT-02";
                    pro.status = "failed";
                    return;
                }
                tsaClient = new TsaClientBouncyCastle(tsaUrl);
            }
            List<ICrlClient> crlList = null;
            IOcspClient ocspClient = null;
            if (detail.enableLtv)
            {
                crlList = new List<ICrlClient> { new OnlineCrlSource() };
                string ocspUrl = CertificateUtil.GetOcspUrl(chain[0]);
                // An OCSP request needs the issuer, so the OCSP client is only made when the chain
                // has a second certificate; the CRL client is made with LTV either way.
                if (ocspUrl != null && chain.Count > 1)
                {
                    ocspClient = new OcspClientBouncyCastle(chain[0], chain[1], ocspUrl);
                }
            }

            PdfReader reader = new PdfReader(Convert.FromBase64String(pro.data));
            var output = new MemoryStream();
            // '\0' keeps the PDF version, null keeps the work in memory and true appends a
            // revision, which is what keeps earlier signatures intact.
            PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.Reason = detail.reason;
            appearance.Location = detail.location;
            // With greentick on, Acro6Layers is off, so iText keeps the extra appearance layers
            // that viewers use for the validity mark.
            appearance.Acro6Layers = !detail.greentick;
            if (detail.islock)
            {
                appearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
            }

            var boxes = new List<SignBox>();
            if (!detail.invisiblesign)
            {
                // The font is read from Resources under the program folder; if it is missing, the
                // exception ends as OT-02.
                Image image = PdfImageHelper.GenerateTextIntoImage(AppearanceText(cert, detail), File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "DejaVuSans.ttf")));
                boxes = SignBoxes(detail, (int)image.ScaledWidth, (int)image.ScaledHeight);
                SignBox first = boxes[0];
                appearance.SetVisibleSignature(new Rectangle(first.x1, first.y1, first.x2, first.y2), first.PageNo, null);
                // The matrix scales the image to the box's width and height at the layer's origin,
                // so it fills the first box.
                appearance.GetLayer(2).AddImage(image, first.x2 - first.x1, 0, 0, first.y2 - first.y1, 0, 0);
            }

            var container = new AllPagesSignatureContainerV2(appearance, new Pkcs11ExternalSignature(cert, "SHA-256"), chain, crlList, ocspClient, tsaClient, boxes);
            // With LTV more space is reserved for the signature container, because the embedded
            // CRL and OCSP data need it.
            MakeSignature.SignExternalContainer(appearance, container, detail.enableLtv ? 262144 : 32768);
            pro.SignedData = Convert.ToBase64String(output.ToArray());
            pro.status = "ok";
        }

        static string AppearanceText(X509Certificate2 cert, pdfSignDetail detail)
        {
            if (detail.onlycustomtext)
            {
                return detail.customtext;
            }
            // Without a format, 09:05:03 on the fourth of a month prints as "04-MMM-yyyy 09:05:03"
            // with the month's short name.
            string dateformat = string.IsNullOrEmpty(detail.dateformat) ? "dd-MMM-yyyy HH:mm:ss" : detail.dateformat;
            var lines = new List<string>
            {
                "Signed by: " + cert.GetNameInfo(X509NameType.SimpleName, false),
                "Date: " + DateTime.Now.ToString(dateformat)
            };
            if (!string.IsNullOrEmpty(detail.reason)) lines.Add("Reason: " + detail.reason);
            if (!string.IsNullOrEmpty(detail.location)) lines.Add("Location: " + detail.location);
            if (!string.IsNullOrEmpty(detail.customtext)) lines.Add(detail.customtext);
            if (detail.includesubject) lines.Add(cert.Subject);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The custom boxes, else a box at cood of size (the image's size when absent) on each
        /// listed page, the first page when none is listed.
        /// </summary>
        static List<SignBox> SignBoxes(pdfSignDetail detail, int imageWidth, int imageHeight)
        {
            // Custom boxes are used as they are; cood, size and page are then ignored.
            if (detail.custom.Count > 0)
            {
                return detail.custom;
            }
            // Example: cood (10, 20), no size, an image of 150 by 40 and page "1, 3" give boxes
            // from (10, 20) to (160, 60) on pages 1 and 3. A page that is not a number throws
            // FormatException.
            int x = detail.cood?.x ?? 0, y = detail.cood?.y ?? 0;
            int width = detail.size?.x ?? imageWidth, height = detail.size?.y ?? imageHeight;
            string pages = string.IsNullOrEmpty(detail.page) ? "1" : detail.page;
            return pages.Split(',').Select(page => new SignBox { PageNo = int.Parse(page.Trim()), x1 = x, y1 = y, x2 = x + width, y2 = y + height }).ToList();
        }
    }
}
