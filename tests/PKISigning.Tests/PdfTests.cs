/*
 * Builds small A4 PDFs in memory, signs them through the listener with Sign and the request's pdf
 * options, then reads the result back with iTextSharp. Widgets gives the boxes of a page's widget
 * annotations. Signature checks that every signature field carries the same Contents bytes before
 * it verifies the first field, so extra widgets count as one signature. The tests assert on the
 * placement, permissions, embedded revocation data and time stamp of that signature.
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;
using static PKISigning.Tests.StandIn;

namespace PKISigning.Tests
{
    /// <summary>PDF signing with the request's &lt;pdf&gt; options.</summary>
    public class PdfTests
    {
        static string Pdf(int pages)
        {
            var ms = new MemoryStream();
            var document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, ms);
            document.Open();
            for (int i = 1; i <= pages; i++)
            {
                document.NewPage();
                document.Add(new Paragraph("Page " + i));
            }
            document.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        static PdfReader Reader(string signed) => new PdfReader(Convert.FromBase64String(signed));

        /// <summary>The rectangles of the signature widgets on a page.</summary>
        static float[][] Widgets(PdfReader reader, int page)
        {
            // A page without annotations has no Annots array, so there are no widgets to return.
            var annots = reader.GetPageN(page).GetAsArray(PdfName.Annots);
            if (annots == null)
                return new float[0][];
            // Only annotations whose Subtype is Widget count, and each Rect becomes its four
            // numbers in PDF order: lower-left x and y, then upper-right x and y.
            return Enumerable.Range(0, annots.Size).Select(i => annots.GetAsDict(i))
                .Where(a => PdfName.Widget.Equals(a.GetAsName(PdfName.Subtype)))
                .Select(a => a.GetAsArray(PdfName.Rect).ArrayList.Select(n => ((PdfNumber)n).FloatValue).ToArray()).ToArray();
        }

        /// <summary>
        /// These are the raw bytes of the signature dictionary's Contents entry, which hold the CMS
        /// data, so equal bytes mean two fields hold the same signature.
        /// </summary>
        static byte[] Contents(AcroFields fields, string name) => fields.GetSignatureDictionary(name).GetAsString(PdfName.Contents).GetOriginalBytes();

        /// <summary>The one signature of a PDF; the fields of its extra widgets share its value.</summary>
        static PdfPkcs7 Signature(PdfReader reader)
        {
            var fields = reader.AcroFields;
            var names = fields.GetSignatureNames();
            // Every field must carry the same bytes as the first, so a signature drawn on several
            // pages still counts as one.
            Assert.All(names, name => Assert.Equal(Contents(fields, names[0]), Contents(fields, name)));
            return fields.VerifySignature(names[0]);
        }

        [Fact]
        public void SignedPdfVerifies()
        {
            // Only a lower-left corner is given, so the last check looks only at the widget's x,
            // which is 50.
            string signed = Sign("pdf", Pdf(1), "<pdf><cood>50,60</cood><reason>Approval</reason></pdf>");
            string report = Verify("pdf", signed);
            Assert.Contains("<attribute name='CN' ><![CDATA[Stand-in Signer]]></attribute>", report);
            Assert.Contains("<attribute name='CertVerify' ><![CDATA[True]]></attribute>", report);
            Assert.Equal("Approval", Signature(Reader(signed)).Reason);
            Assert.Equal(50, Widgets(Reader(signed), 1).Single()[0]);
        }

        [Fact]
        public void EveryListedPageGetsAWidgetOfTheOneSignature()
        {
            var reader = Reader(Sign("pdf", Pdf(2), "<pdf><page>1,2</page><cood>10,20</cood><size>120,40</size></pdf>"));
            Assert.True(Signature(reader).Verify());
            // cood gives the lower-left corner and size gives the width and height, so 10 + 120 =
            // 130 and 20 + 40 = 60 make the upper-right corner, and each listed page gets the same
            // box.
            Assert.Equal(new[] { 10f, 20f, 130f, 60f }, Widgets(reader, 1).Single());
            Assert.Equal(new[] { 10f, 20f, 130f, 60f }, Widgets(reader, 2).Single());
        }

        [Fact]
        public void CustomBoxesLandOnTheirPages()
        {
            // With page set to custom, each page element names its page number and its boxes as
            // llx,lly,urx,ury, with boxes separated by a semicolon, so page 2 gets two widgets and
            // page 1 gets one.
            var reader = Reader(Sign("pdf", Pdf(2), "<pdf><page>custom</page><custom>" +
                "<page><pageno>2</pageno><cood>10,20,110,70;200,300,300,350</cood></page>" +
                "<page><pageno>1</pageno><cood>50,60,150,110</cood></page></custom></pdf>"));
            Assert.True(Signature(reader).Verify());
            Assert.Equal(new[] { new[] { 50f, 60f, 150f, 110f } }, Widgets(reader, 1));
            // The order of widgets on a page is not checked, so the rectangles are sorted by llx,
            // which puts 10 before 200.
            Assert.Equal(new[] { new[] { 10f, 20f, 110f, 70f }, new[] { 200f, 300f, 300f, 350f } }, Widgets(reader, 2).OrderBy(r => r[0]));
        }

        [Fact]
        public void InvisibleSignatureHasNoBox()
        {
            var reader = Reader(Sign("pdf", Pdf(1), "<pdf><invisiblesign>yes</invisiblesign></pdf>"));
            Assert.True(Signature(reader).Verify());
            // A box whose llx equals its urx has no width; if the page has no widgets at all,
            // Assert.All passes as well.
            Assert.All(Widgets(reader, 1), r => Assert.Equal(r[0], r[2]));
        }

        [Fact]
        public void LockCertifiesWithNoChangesAllowed()
        {
            var reader = Reader(Sign("pdf", Pdf(1), "<pdf><lock>yes</lock></pdf>"));
            // The DocMDP entry sits under the catalog's Perms, and a TransformParams P of 1 means
            // in PDF that no changes are allowed.
            var reference = reader.Catalog.GetAsDict(PdfName.Perms).GetAsDict(PdfName.Docmdp).GetAsArray(PdfName.Reference).GetAsDict(0);
            Assert.Equal(1, reference.GetAsDict(PdfName.Transformparams).GetAsNumber(PdfName.P).IntValue);
        }

        [Fact]
        public void LtvEmbedsTheCrlAndTheOcspAnswer()
        {
            var reader = Reader(Sign("pdf", Pdf(1), "<pdf><enableltv>yes</enableltv></pdf>"));
            var signature = Signature(reader);
            Assert.True(signature.Verify());
            Assert.NotNull(signature.Ocsp);
            var fields = reader.AcroFields;
            // The signature's Contents bytes are parsed as a CMS ContentInfo with BouncyCastle to
            // reach the CRLs in the signed data.
            var cms = new Org.BouncyCastle.Cms.CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(
                new Org.BouncyCastle.Asn1.Asn1InputStream(Contents(fields, fields.GetSignatureNames()[0])).ReadObject()));
            // EnumerateMatches(null) returns every CRL, and exactly one is expected, issued by the
            // CA.
            var crl = cms.GetCrls().EnumerateMatches(null).Single();
            Assert.Equal("CN=Stand-in CA", crl.IssuerDN.ToString());
        }

        [Fact]
        public void TimeStampImprintVerifies()
        {
            var signature = Signature(Reader(Sign("pdf", Pdf(1), "<pdf><enabletimestamp>yes</enabletimestamp></pdf>")));
            Assert.NotNull(signature.TimeStampToken);
            Assert.True(signature.VerifyTimestampImprint());

            // With the OcspSigner certificate, a time-stamped signing is expected to be refused
            // with exactly this error text.
            Choose(OcspSigner, "SG");
            var answer = Send(Request("pkinetworksign", "SG", "pdf", Pdf(1), "Stand-in OCSP Signer", "<pdf><enabletimestamp>yes</enabletimestamp></pdf>"));
            Assert.Equal("The signing certificate names no time-stamp authority", answer.error);
        }

        [Fact]
        public void SigningTwiceKeepsBothSignaturesValid()
        {
            string once = Sign("pdf", Pdf(1), "<pdf><cood>10,10</cood></pdf>");
            // The already signed PDF is signed again with the box moved to x 300, and both
            // signatures must still verify.
            var fields = Reader(Sign("pdf", once, "<pdf><cood>300,10</cood></pdf>")).AcroFields;
            Assert.Equal(2, fields.GetSignatureNames().Count);
            Assert.All(fields.GetSignatureNames(), name => Assert.True(fields.VerifySignature(name).Verify()));
        }

        [Fact]
        public void FileThatIsNoPdfIsRefused()
        {
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworksign", "SG", "pdf", Base64("no pdf"), "Stand-in Signer"));
            Assert.Equal("failed", answer.status);
        }
    }
}
