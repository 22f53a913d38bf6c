/*
 * Decides whether a certificate is revoked, either from the CRL it names or from its OCSP
 * responder, and gives null whenever no decision can be trusted. The CRL check uses
 * OnlineCrlSource to fetch the list. It accepts the list only if the list's issuer name matches
 * the issuer certificate and the list is signed with that certificate's key, and then looks up the
 * serial number. The OCSP check uses OnlineOcspSource to ask for a response and accepts it only if
 * it is signed by the issuer or by a responder the issuer signed. It then matches the single
 * answer by a SHA-1 CertificateID and compares any revocation time with the given date. A caller
 * can use the cleared validateAllCRLs flag to move on from CRL to OCSP.
 */
using System;
using System.Linq;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace ITextPdfSign
{
    public enum CertificateValidity
    {
        VALID,
        REVOKED
    }

    public class CertificateStatus
    {
        public CertificateValidity Validity { get; set; }
    }

    /// <summary>
    /// Checks a certificate against the CRL that it names, signed by its issuer.
    /// </summary>
    public class CRLCertificateVerifier
    {
        /// <summary>
        /// Owned by the caller and kept for every Check call, so one source serves all checks made
        /// through this verifier.
        /// </summary>
        private readonly OnlineCrlSource crlSource;

        public CRLCertificateVerifier(OnlineCrlSource crlSource)
        {
            this.crlSource = crlSource;
        }

        public CertificateStatus Check(X509Certificate cert, X509Certificate issuerCert)
        {
            // The flag is a throwaway local, so callers of this overload can't tell "no CRL named"
            // from "CRL not usable"; both give null.
            bool validateAllCRLs = true;
            return Check(cert, issuerCert, ref validateAllCRLs);
        }

        /// <summary>
        /// Null when no CRL could be had or trusted. validateAllCRLs is cleared when the
        /// certificate names no CRL, so that the caller can go on to OCSP.
        /// </summary>
        public CertificateStatus Check(X509Certificate cert, X509Certificate issuerCert, ref bool validateAllCRLs)
        {
            string url = CertificateUtil.GetCrlUrl(cert);
            if (url == null)
            {
                validateAllCRLs = false;
                return null;
            }
            try
            {
                // Only the first CRL the source returns is used; a null collection or an empty one
                // gives null through the ?. and FirstOrDefault.
                byte[] encoded = crlSource.GetEncoded(cert, url)?.FirstOrDefault();
                // Without the issuer there is no key to check the CRL's signature, so no decision
                // is made.
                if (encoded == null || issuerCert == null)
                {
                    return null;
                }
                X509Crl crl = new X509CrlParser().ReadCrl(encoded);
                // A CRL issued under another name gives null rather than VALID, so an unrelated
                // list can't clear the certificate.
                if (!crl.IssuerDN.Equivalent(issuerCert.SubjectDN))
                {
                    return null;
                }
                // Verify throws when the signature doesn't match; the catch below turns that into
                // null.
                crl.Verify(issuerCert.GetPublicKey());
                // Any entry for the serial means REVOKED; unlike the OCSP check, no revocation
                // date is compared.
                bool revoked = crl.GetRevokedCertificate(cert.SerialNumber) != null;
                return new CertificateStatus { Validity = revoked ? CertificateValidity.REVOKED : CertificateValidity.VALID };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Checks a certificate with the OCSP responder that it names.
    /// </summary>
    public class OCSPCertificateVerifier
    {
        private readonly OnlineOcspSource ocspSource;

        public OCSPCertificateVerifier(OnlineOcspSource ocspSource)
        {
            this.ocspSource = ocspSource;
        }

        /// <summary>
        /// The status at date, from an answer signed by the issuer or by a responder that the
        /// issuer certified; null when there is no responder or no usable answer.
        /// </summary>
        public CertificateStatus Check(X509Certificate cert, X509Certificate issuerCert, DateTime date)
        {
            string url = CertificateUtil.GetOcspUrl(cert);
            if (url == null || issuerCert == null)
            {
                return null;
            }
            try
            {
                BasicOcspResp response = ocspSource.GetOcspResponse(cert, issuerCert, url);
                if (response == null || !IsSignedByIssuer(response, issuerCert))
                {
                    return null;
                }
                // This must be built as OnlineOcspSource builds its request (SHA-1, same issuer
                // and serial), or Equals below finds no matching answer.
                var id = new CertificateID(CertificateID.HashSha1, issuerCert, cert.SerialNumber);
                foreach (SingleResp single in response.Responses.Where(r => r.GetCertID().Equals(id)))
                {
                    object status = single.GetCertStatus();
                    // BouncyCastle's Good value is null, so this reference comparison is true for
                    // a null status; an unknown status matches neither branch, and the loop ends
                    // in null.
                    if (status == Org.BouncyCastle.Ocsp.CertificateStatus.Good)
                    {
                        return new CertificateStatus { Validity = CertificateValidity.VALID };
                    }
                    if (status is RevokedStatus revoked)
                    {
                        // The date is turned into UTC before the comparison, so a local time is
                        // compared at the same instant. A certificate revoked one hour after date
                        // counts as VALID at date.
                        bool revokedAtDate = revoked.RevocationTime <= date.ToUniversalTime();
                        return new CertificateStatus { Validity = revokedAtDate ? CertificateValidity.REVOKED : CertificateValidity.VALID };
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Accepts a response signed with the issuer's own key, or one signed by any certificate in
        /// the response that the issuer's key verifies.
        /// </summary>
        private static bool IsSignedByIssuer(BasicOcspResp response, X509Certificate issuerCert)
        {
            if (response.Verify(issuerCert.GetPublicKey()))
            {
                return true;
            }
            foreach (X509Certificate responder in response.GetCerts())
            {
                try
                {
                    // A certificate in the response that the issuer did not sign throws here and
                    // is skipped, so it can't vouch for the response.
                    responder.Verify(issuerCert.GetPublicKey());
                    if (response.Verify(responder.GetPublicKey()))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
    }
}
