using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace ITextPdfSign
{
    /// <summary>
    /// Downloads the CRL that a certificate names. It is also the ICrlClient that PDF signing
    /// uses to embed the CRL for LTV.
    /// </summary>
    public class OnlineCrlSource : ICrlClient
    {
        /// <summary>
        /// The DER CRL at url, or at the certificate's CRL distribution point when url is null;
        /// null when there is none or it can't be fetched.
        /// </summary>
        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url)
        {
            try
            {
                url = url ?? CertificateUtil.GetCrlUrl(checkCert);
                return url == null ? null : new List<byte[]> { Download(url, "GET", null, null) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static byte[] Download(string url, string method, string contentType, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = 15000;
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (var response = request.GetResponse())
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Asks a certificate's OCSP responder for its status.
    /// </summary>
    public class OnlineOcspSource
    {
        /// <summary>
        /// The responder's basic response for cert, or null when the responder gives no
        /// successful answer.
        /// </summary>
        public BasicOcspResp GetOcspResponse(X509Certificate cert, X509Certificate issuerCert, string url)
        {
            var generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.HashSha1, issuerCert, cert.SerialNumber));
            byte[] answer = OnlineCrlSource.Download(url, "POST", "application/ocsp-request", generator.Generate().GetEncoded());
            var response = new OcspResp(answer);
            return response.Status == OcspRespStatus.Successful ? response.GetResponseObject() as BasicOcspResp : null;
        }
    }
}
