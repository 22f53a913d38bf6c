// Stand-in for iText 5's CertificateInfo, which the served iTextSharp port lacks. It hands on
// to the port's PdfPkcs7.GetSubjectFields/GetIssuerFields, which read the same name fields.
using Org.BouncyCastle.X509;
using iTextSharp.text.pdf;

namespace iTextSharp.text.pdf.security
{
    public static class CertificateInfo
    {
        public static PdfPkcs7.X509Name GetSubjectFields(X509Certificate cert)
        {
            return PdfPkcs7.GetSubjectFields(cert);
        }

        public static PdfPkcs7.X509Name GetIssuerFields(X509Certificate cert)
        {
            return PdfPkcs7.GetIssuerFields(cert);
        }
    }
}
