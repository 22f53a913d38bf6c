/*
 * Exercises finding the token's PKCS#11 library, reading its certificates and keys, checking
 * certificate chains and sending signing requests. Library, Pin, Signer, Pairs and the request
 * helpers come from StandIn, while pkisupport.sofilepath and pkisupport.pin are static values that
 * tests reset or inspect around a call. Tests that change the environment, the lsusb file in Bin
 * and driver.txt in the cache, restore it in finally so later tests see the usual setup. The chain
 * tests also build certificates in memory with BouncyCastle, including a pair whose issuer names
 * form a loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using pkiCommand;
using PKISigning.SigningSolution;
using Xunit;
using static PKISigning.Tests.StandIn;

namespace PKISigning.Tests
{
    /// <summary>Detection of the token, its certificates, and a request that reaches them.</summary>
    public class TokenTests
    {
        [Fact]
        public void DetectionFindsTheTokensLibrary()
        {
            // Cleared first so the check below proves the detection call itself stores the library
            // path.
            pkisupport.sofilepath = null;
            Assert.Equal(Library, global::UsbTokenDetector.GetUsbDeviceInfo());
            Assert.Equal(Library, pkisupport.sofilepath);
        }

        [Fact]
        public void DetectionWithoutASupportedTokenGivesNull()
        {
            // The lsusb file this leaves in Bin lists only a device with ID 1234:5678, for which
            // detection must return null.
            Tool("lsusb", "echo 'Bus 001 Device 002: ID 1234:5678 Some mouse'");
            try
            {
                Assert.Null(global::UsbTokenDetector.GetUsbDeviceInfo());
            }
            finally
            {
                // Removed even when the assertion fails, so other tests see the usual lsusb again.
                File.Delete(Path.Combine(Bin, "lsusb"));
            }
        }

        [Fact]
        public void MissingDriverFileIsMadeWithTheDefaults()
        {
            string driver = Path.Combine(Cache, "driver.txt");
            // The current contents are kept so the finally block can restore them whatever the
            // assertions do.
            string kept = File.ReadAllText(driver);
            File.Delete(driver);
            try
            {
                Assert.Null(global::UsbTokenDetector.GetUsbDeviceInfo());
                string made = File.ReadAllText(driver);
                Assert.Contains("watchdata = \"/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so\";", made);
                // Only the start of the epass entry is checked, while the watchdata and mtoken
                // paths must match exactly.
                Assert.Contains("epass = ", made);
                Assert.Contains("mtoken = \"/opt/CryptoID/x64/lib/libcryptoid_pkcs11.so\";", made);
            }
            finally
            {
                File.WriteAllText(driver, kept);
            }
        }

        [Fact]
        public void EnumerationListsEveryCertificateWithItsKeys()
        {
            var factories = new Pkcs11InteropFactories();
            var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.SingleThreaded);
            var pairs = GetCertificateByToken.EnumerateCertificatesAndKeys(library, Pin);
            // Five labels are expected, compared after sorting; the ca entry is left out of the
            // key check below.
            Assert.Equal(new[] { "ca", "encryptor", "ocsponly", "revoked", "signer" }, pairs.Select(p => p.Certificate["CKA_LABEL"]).OrderBy(l => l));
            Assert.All(pairs.Where(p => p.Certificate["CKA_LABEL"] != "ca"), p => Assert.True(p.PrivateKey != null && p.PublicKey != null));
            LogOut();
            // After LogOut a wrong PIN must give null from the enumeration rather than an
            // exception.
            Assert.Null(GetCertificateByToken.EnumerateCertificatesAndKeys(library, "0000"));
        }

        /// <summary>A token entry for a certificate of subject that names issuer, signed by a new key.</summary>
        static GetCertificateByToken.CertificateKeyPair Issued(string subject, string issuer)
        {
            // A new key per call means a certificate's signature matches no other certificate's
            // key.
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            var pair = keys.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetIssuerDN(new X509Name(issuer));
            // Valid from one day before to one day after now, so the validity period passes and
            // only the signature links decide.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            // Signed with its own private key although the issuer name points to the other
            // certificate.
            string value = Convert.ToBase64String(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)).GetEncoded());
            // Only CKA_VALUE is filled; the entry has no key handles.
            return new GetCertificateByToken.CertificateKeyPair { Certificate = new Dictionary<string, string> { { "CKA_VALUE", value } } };
        }

        [Fact]
        public async Task ChainIsCheckedLinkByLinkAgainstTheTokensCertificates()
        {
            Assert.True(GetCertificateByToken.ValidateCertificateChain(Signer, Pairs).Item1);
            // The list with Signer followed by Encryptor must fail the signature check.
            Assert.False(GetCertificateByToken.ValidateChainSignatures(new List<X509Certificate2> { Signer, Encryptor }));

            // A names B as issuer and B names A, so following issuer names leads back to the
            // start.
            var crossed = new List<GetCertificateByToken.CertificateKeyPair> { Issued("CN=A", "CN=B"), Issued("CN=B", "CN=A") };
            // Run on a task so that a check which never returns is caught by the 30-second race
            // below instead of hanging the test.
            var check = Task.Run(() => GetCertificateByToken.ValidateCertificateChain(new X509Certificate2(Convert.FromBase64String(crossed[0].Certificate["CKA_VALUE"])), crossed));
            Assert.Same(check, await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.False((await check).Item1);
        }

        [Fact]
        public void SignRequestReachesTheTokenAndStopsAtTheLicenceCheck()
        {
            Detected();
            // Cleared so the final assertion shows the request itself loaded the library path.
            pkisupport.sofilepath = null;
            var answer = Send(Request("pkinetworksign", "SG", "xml", Base64("<a/>")));
            Assert.Equal(("CR-06", "Signing certificate not found!"), (answer.code, answer.error));
            Assert.Equal(Library, pkisupport.sofilepath);
        }

        [Fact]
        public void SignRequestWithAWrongPinFails()
        {
            Detected("0000");
            LogOut();
            var answer = Send(Request("pkinetworksign", "SG", "xml", Base64("<a/>")));
            Assert.Equal("OT-06", answer.code);
            // After the request fails with OT-06, pkisupport.pin is expected to be null.
            Assert.Null(pkisupport.pin);
        }
    }
}
