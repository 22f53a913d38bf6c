using System.IO;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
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
            pkisupport.sofilepath = null;
            Assert.Equal(Library, global::UsbTokenDetector.GetUsbDeviceInfo());
            Assert.Equal(Library, pkisupport.sofilepath);
        }

        [Fact]
        public void DetectionWithoutASupportedTokenGivesNull()
        {
            Tool("lsusb", "echo 'Bus 001 Device 002: ID 1234:5678 Some mouse'");
            try
            {
                Assert.Null(global::UsbTokenDetector.GetUsbDeviceInfo());
            }
            finally
            {
                File.Delete(Path.Combine(Bin, "lsusb"));
            }
        }

        [Fact]
        public void MissingDriverFileIsMadeWithTheDefaults()
        {
            string driver = Path.Combine(Cache, "driver.txt");
            string kept = File.ReadAllText(driver);
            File.Delete(driver);
            try
            {
                Assert.Null(global::UsbTokenDetector.GetUsbDeviceInfo());
                string made = File.ReadAllText(driver);
                Assert.Contains("watchdata = \"/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so\";", made);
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
            Assert.Equal(new[] { "ca", "encryptor", "ocsponly", "revoked", "signer" }, pairs.Select(p => p.Certificate["CKA_LABEL"]).OrderBy(l => l));
            Assert.All(pairs.Where(p => p.Certificate["CKA_LABEL"] != "ca"), p => Assert.True(p.PrivateKey != null && p.PublicKey != null));
            LogOut();
            Assert.Null(GetCertificateByToken.EnumerateCertificatesAndKeys(library, "0000"));
        }

        [Fact]
        public void SignRequestReachesTheTokenAndStopsAtTheLicenceCheck()
        {
            Detected();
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
            Assert.Null(pkisupport.pin);
        }
    }
}
