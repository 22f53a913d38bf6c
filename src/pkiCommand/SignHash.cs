using System;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;

namespace pkiCommand
{
    /// <summary>
    /// Signs a prepared PDF's digest: pro.data holds the Base64 SHA-256 digest of its signed byte
    /// ranges, and the answer is a detached PKCS#7 for the caller to embed.
    /// </summary>
    public class SignHash
    {
        public static void GetHash(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return;
                }
                byte[] hash = Convert.FromBase64String(pro.data);
                if (hash.Length != 32)
                {
                    pro.Error_Message = "Invalid hash value, a SHA-256 digest is expected";
                    pro.Error_code = "PE-02";
                    pro.status = "failed";
                    return;
                }
                // Built as AllPagesSignatureContainerV2.Sign builds it, from the digest.
                PdfPkcs7 sgn = new PdfPkcs7(DocSigner.GetChain(cert), "SHA-256", false);
                DateTime signingTime = DateTime.Now;
                byte[] sh = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, signingTime, null);
                var externalSignature = new Pkcs11ExternalSignature(cert, "SHA-256");
                sgn.SetExternalDigest(externalSignature.Sign(sh), null, externalSignature.GetEncryptionAlgorithm());
                pro.SignedData = Convert.ToBase64String(sgn.GetEncodedPkcs7(hash, signingTime, null, null));
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                pro.Error_Message = "Error in hash signing [" + ex.Message + "]";
                pro.Error_code = "OT-02";
                pro.status = "failed";
            }
        }
    }
}
