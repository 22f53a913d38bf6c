/*
 * Signs a PDF through iTextSharp's external signature container hook. ModifySigningDictionary sets
 * the detached PKCS#7 filter on the signature dictionary and adds locked signature widgets on the
 * pages listed in signboxes. Sign hashes the byte stream it is handed and has the external signer
 * sign the authenticated attributes. It then returns the encoded PKCS#7, with any CRLs it found
 * added to the SignedData. The constructor only stores the appearance, signer, chain, and
 * revocation and timestamp clients that both methods read later.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace pkiCommand
{
    public class AllPagesSignatureContainerV2 : IExternalSignatureContainer
    {

        /// <summary>
        /// Goes to PdfPkcs7 as given, and its order decides which certificate is tried first for
        /// CRLs.
        /// </summary>
        private ICollection<X509Certificate> chain;

        /// <summary>
        /// Consulted only when the chain holds at least two certificates.
        /// </summary>
        private IOcspClient ocsp;

        /// <summary>
        /// Handed to ProcessCrl for each certificate tried, until one of them yields CRL bytes.
        /// </summary>
        private List<ICrlClient> crlList;

        /// <summary>
        /// May be null, its default. It is read only by Sign, which passes it to GetEncodedPkcs7.
        /// </summary>
        private ITsaClient tsaClient;

        PdfSignatureAppearance appearance;

        IExternalSignature externalSignature;

        /// <summary>
        /// Defaults to null, but ModifySigningDictionary reads Count before any check, so a null
        /// list throws there and the catch ends the method with no widgets added.
        /// </summary>
        List<SignBox> signboxes;
        string prePdfPath = "";
        public AllPagesSignatureContainerV2(PdfSignatureAppearance appearance, IExternalSignature externalSignature, ICollection<X509Certificate> chain, List<ICrlClient> crlList, IOcspClient ocsp, ITsaClient tsaClient = null, List<SignBox> signboxes = null)
        {

            this.appearance = appearance;

            this.signboxes = signboxes;


            this.chain = chain;
            this.externalSignature = externalSignature;
            this.crlList = crlList;
            this.ocsp = ocsp;
            this.tsaClient = tsaClient;


        }
        /// <summary>
        /// Walks every page and, for each SignBox on that page, adds one locked signature widget.
        /// All of them share the same appearance and the same /V reference.
        /// </summary>
        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            try
            {
                // The detached SubFilter means Contents holds a PKCS#7 over the signed byte
                // ranges, which is the form Sign returns.
                signDic.Put(PdfName.Filter, new PdfName("Adobe.PPKMS"));
                signDic.Put(PdfName.Subfilter, new PdfName("adbe.pkcs7.detached"));
                PdfStamper stamper = appearance.Stamper;
                PdfReader reader = stamper.Reader;

                var appearanceDict = new PdfDictionary();
                var pagedata = new PdfDictionary();
                // With no appearance, appearanceDict stays empty and every widget gets an empty
                // /AP dictionary.
                if (appearance.GetAppearance() != null)
                {

                    appearanceDict.Put(PdfName.N, appearance.GetAppearance().IndirectReference);
                    pagedata.Put(PdfName.Ap, appearanceDict);
                }

                // Each read of PdfIndirectReference takes a fresh object number, and this one
                // receives a null object.
                stamper.Writer.AddToBody(new PdfNull(), stamper.Writer.PdfIndirectReference);

                // The /V value is a raw reference string: the next fresh object number plus the
                // box count. For example, number 20 with 3 boxes gives "20" + 3 = "23 0 R", and
                // every widget below carries this same literal.
                PdfLiteral dictindNumberliteral = new PdfLiteral((stamper.Writer.PdfIndirectReference.Number + signboxes.Count ).ToString() + " 0 R");

                // Pages are 1-based. A box whose PageNo lies outside 1..NumberOfPages never gets a
                // widget.
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    if (signboxes.Any(a => a.PageNo == i))
                    {
                        var pageBoxes = signboxes.Where(a => a.PageNo == i).ToList();

                        int j = 0;
                        foreach (var item in pageBoxes)
                        {
                            j++;
                            // pageBoxes keeps list order, so this test is false only for
                            // signboxes[0] itself. For boxes on pages 1, 1 and 2, the first page-1
                            // box is skipped and the other two get widgets.
                            if (i != signboxes.FirstOrDefault().PageNo || j != 1)
                            {
                                Rectangle rect = new Rectangle(item.x1, item.y1, item.x2, item.y2);
                                PdfFormField psig = PdfFormField.CreateSignature(stamper.Writer);



                                // The name is unique per page and position. FieldName "Sig" on
                                // page 2, first box, gives "Sig-2-1".
                                psig.Put(PdfName.T, new PdfString(appearance.FieldName + "-" + i.ToString() + "-" + j.ToString()));

                                psig.Put(PdfName.V, dictindNumberliteral);
                                // Printed with the page and locked against changes in viewers.
                                psig.Put(PdfName.F, new PdfNumber(PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED));

                                // The box corners become the widget rectangle. Passing null gives
                                // no highlight mode.
                                psig.SetWidget(rect, null);

                                psig.Put(PdfName.Subtype, PdfName.Widget);

                                psig.Put(PdfName.Ap, appearanceDict);

                                // SetPage ties the widget to the page it is added to, and
                                // AddAnnotation places it on page i.
                                psig.SetPage();
                                stamper.AddAnnotation(psig, i);

                            }

                        }
                    }
                }

             
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Builds a PKCS#7 the same way Sign does, then issues an HTTP GET to a timestamp server
        /// and returns only that response's body. It returns null on a non-OK status or any
        /// exception.
        /// </summary>
        public byte[] _SignOLD(Stream data)

        {

            try
            {
                // ServicePointManager settings are static, so these apply to every later HTTP
                // request in the process.
                System.Net.ServicePointManager.Expect100Continue = true;

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;



                byte[] authenticationAttributes = null;



                // An indexable copy, so the CRL loop can step through certificates by position.
                IList<X509Certificate> mylist = new List<X509Certificate>(chain);



                // try to get revocation info from OCSP

                if (chain.Count >= 2 && ocsp != null)

                {

                    // Reached only with two or more certificates and an OCSP client. Otherwise
                    // null goes into the attributes.
                    authenticationAttributes = ocsp.GetEncoded();

                }



                // extra check to prevent crash

                ICollection<byte[]> crlbytes = null;

                int i = 0;



                // Stops at the first certificate for which ProcessCrl returns non-null. If
                // certificate 0 yields nothing and certificate 1 yields CRLs, i ends at 2 and the
                // rest are not tried.
                while (crlbytes == null && i < mylist.Count)

                {

                    crlbytes = iTextSharp.text.pdf.security.MakeSignature.ProcessCrl(mylist[i++], crlList);

                }



                // Get the digest algorithm

                string hashAlgorithm = externalSignature.GetHashAlgorithm();



                // Create the signature (iTextSharp.text.pdf.security.PdfPKCS7)

                PdfPkcs7 sgn = new PdfPkcs7(chain, hashAlgorithm, false);



                // Get the hash (Org.BouncyCastle.Security.DigestUtilities)

                Org.BouncyCastle.Security.DigestUtilities.GetDigest(hashAlgorithm);



                // Get the hash

                byte[] hash = DigestAlgorithms.Digest(data, hashAlgorithm);



                // Generate the signed attributes

                byte[] sh = sgn.GetAuthenticatedAttributeBytes(hash, authenticationAttributes, crlbytes, CryptoStandard.Cms);



                // get the signature

                byte[] extSignature = externalSignature.Sign(sh);



                // Add the signature to PdfPKCS7

                sgn.SetExternalDigest(extSignature, null, externalSignature.GetEncryptionAlgorithm());



                // Send a request to the TSA

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://timestamp.comodoca.com");

                // A plain GET with no request body.
                request.Method = "GET";


                byte[] tsResponse = null;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {

                    // Only status 200 yields bytes. Any other status that reaches here is logged
                    // and ends the method with null.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {

                        using (Stream responseStream = response.GetResponseStream())
                        {

                            using (MemoryStream memoryStream = new MemoryStream())
                            {

                                // Buffers the whole body, since the response stream is closed when
                                // these using blocks end.
                                responseStream.CopyTo(memoryStream);

                                tsResponse = memoryStream.ToArray();

                            }

                        }

                    }

                    else

                    {

                        PKISigning.logs.Printerrorlog("Unexpected HTTP response status: " + response.StatusCode);

                        return null;

                    }

                }



                return tsResponse;

            }

            catch (Exception exc)

            {



                // Failures are only logged, and the method falls through to return null.
                PKISigning.logs.PrintLog("Exception during signing: " + exc.Message);

                PKISigning.logs.PrintLog("StackTrace: " + exc.StackTrace);

            }



            return null;

        }



        /// <summary>
        /// The container's signing step. It gathers OCSP and CRL data, hashes the incoming bytes,
        /// has externalSignature sign the authenticated attributes, and wraps the result into
        /// PKCS#7 with an optional timestamp. It returns the DER bytes, or null after logging any
        /// exception.
        /// </summary>
        public byte[] Sign(Stream data)

        {

            try

            {



                // Process-wide settings made before the OCSP, CRL or timestamp clients make
                // network calls.
                System.Net.ServicePointManager.Expect100Continue = true;

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;



                byte[] authenticationAttributes = null;



                IList<X509Certificate> mylist = new List<X509Certificate>(chain);



                // try to get revocation info from OCSP

                if (chain.Count >= 2 && ocsp != null)

                {

                    // OCSP data is requested only when the chain has at least two certificates.
                    authenticationAttributes = ocsp.GetEncoded();

                }



                // extra check to prevent crash

                ICollection<byte[]> crlbytes = null;

                int i = 0;



                // Only the first certificate that yields CRL bytes contributes, and later
                // certificates are not asked.
                while (crlbytes == null && i < mylist.Count)

                {

                    crlbytes = iTextSharp.text.pdf.security.MakeSignature.ProcessCrl(mylist[i++], crlList);

                }



                // Get the digest algorithm

                string hashAlgorithm = externalSignature.GetHashAlgorithm();



                // Create the signature (iTextSharp.text.pdf.security.PdfPKCS7)

                PdfPkcs7 sgn = new PdfPkcs7(chain, hashAlgorithm, false);

                // The served iTextSharp carries the OCSP answer in the signed attributes, which
                // both calls below must build at the same signing time.
                DateTime signingTime = DateTime.Now;



                // Get the hash (Org.BouncyCastle.Security.DigestUtilities)

                Org.BouncyCastle.Security.DigestUtilities.GetDigest(hashAlgorithm);



                // Get the hash

                byte[] hash = DigestAlgorithms.Digest(data, hashAlgorithm);



                // Generate the signed attributes

                byte[] sh = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, signingTime, authenticationAttributes);



                // get the signature

                byte[] extSignature = externalSignature.Sign(sh);



                // Add the signature to PdfPKCS7

                sgn.SetExternalDigest(extSignature, null, externalSignature.GetEncryptionAlgorithm());



                // The same OCSP data and signing time passed to the signed attributes must be
                // passed here, or the signed attribute digest will not match.
                byte[] pkcs7 = sgn.GetEncodedPkcs7(hash, signingTime, tsaClient, authenticationAttributes);
                // No certificate produced CRL data, so the PKCS#7 is returned exactly as
                // iTextSharp encoded it.
                if (crlbytes == null)
                {
                    return pkcs7;
                }
                // The served iTextSharp writes no CRLs: they join the SignedData's CRL set here.
                var signedData = new Org.BouncyCastle.Cms.CmsSignedData(pkcs7);
                // Each CRL byte array is parsed on its own. A malformed one throws, which is
                // caught below and gives null.
                var crls = Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(crlbytes.Select(b => new X509CrlParser().ReadCrl(b)).ToList());
                // The certificates and crls fields of SignedData sit outside the signer's signed
                // attributes, so swapping the CRL set leaves the signature valid. Certificates and
                // attribute certificates are copied over unchanged.
                return Org.BouncyCastle.Cms.CmsSignedData.ReplaceCertificatesAndCrls(signedData, signedData.GetCertificates(), crls, signedData.GetAttributeCertificates()).GetEncoded();



            }

            catch (Exception ex)

            {



                // On any failure the error is logged and null is returned as the container's
                // signature bytes.
                PKISigning.logs.Printerrorlog("exception" + ex.Message);

                PKISigning.logs.Printerrorlog("exception" + ex.StackTrace);

            }



            return null;

        }




    }
}
