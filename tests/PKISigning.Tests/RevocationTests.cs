/*
 * Tests the CRL and OCSP checks. Check resets pkisupport with Detected and then has CertVerify
 * fill a new SignProperties, while IsRevoked is called directly with the token's certificate
 * pairs. Two tests stop a PKI service with Down and restart it with Script("serve") in finally, so
 * later tests, which run one at a time, find the services up.
 */
using System.Security.Cryptography.X509Certificates;
using pkiCommand;
using Xunit;
using static PKISigning.Tests.StandIn;

namespace PKISigning.Tests
{
    /// <summary>The CRL and OCSP checks that each chosen and each verified certificate passes.</summary>
    public class RevocationTests
    {
        static SignProperties Check(X509Certificate2 cert)
        {
            Detected();
            var pro = new SignProperties();
            pkisupport.CertVerify(cert, Pairs, ref pro);
            return pro;
        }

        [Fact]
        public void GoodSigningCertificatePasses()
        {
            Assert.NotEqual("failed", Check(Signer).status);
            Assert.False(pkisupport.IsRevoked(Signer, Pairs));
        }

        [Fact]
        public void RevokedCertificateIsFound()
        {
            Assert.True(pkisupport.IsRevoked(Revoked, Pairs));
        }

        [Fact]
        public void CertificateWhoseCrlCantBeFetchedFails()
        {
            // Stopping the http service leaves the Encryptor's CRL out of reach, and the check is
            // expected to fail with CR-04.
            Down("http");
            try
            {
                var pro = Check(Encryptor);
                Assert.Equal(("failed", "CR-04"), (pro.status, pro.Error_code));
            }
            finally
            {
                Script("serve");
            }
        }

        [Fact]
        public void CertificateWithOnlyAResponderIsCheckedByOcsp()
        {
            // The same certificate passes while OCSP is up, so the CR-04 after Down("ocsp") shows
            // that its check depends on the responder.
            Assert.NotEqual("failed", Check(OcspSigner).status);
            Down("ocsp");
            try
            {
                var pro = Check(OcspSigner);
                Assert.Equal(("failed", "CR-04"), (pro.status, pro.Error_code));
            }
            finally
            {
                Script("serve");
            }
        }

        [Fact]
        public void CertificateDetailsCarryTheCrlResult()
        {
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworkcertext", "SG", "xml", "", "Stand-in Signer"));
            Assert.Equal("ok", answer.status);
            string details = Text(answer.data);
            // The details write attribute names in double quotes, unlike the single quotes of the
            // verify reports.
            Assert.Contains("<attribute name=\"CRLVerify\"><![CDATA[CRl Verify is valid]]></attribute>", details);
            Assert.Contains("<attribute name=\"CN\"><![CDATA[Stand-in Signer]]></attribute>", details);
        }
    }
}
