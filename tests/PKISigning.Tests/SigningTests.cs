/*
 * Tests XML, text, JSON and hash signing, encryption and the chained commands. Each is sent to the
 * listener as a request, and its result is checked by sending it back. Verified and Decrypt return
 * the answer instead of asserting, so a failed verify or decrypt can itself be asserted. Choose or
 * ChooseInTurn runs before each request so that the command finds its certificate. The file
 * commands read the path printed by the zenity that Tool writes on PATH, and other tests call the
 * signers directly or parse the CMS they return.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Cms;
using pkiCommand;
using PkiSigning;
using Xunit;
using static PKISigning.Tests.StandIn;

namespace PKISigning.Tests
{
    /// <summary>XML, text, JSON and hash signing on the token, encryption, and the chained commands.</summary>
    public class SigningTests
    {
        /// <summary>Whether pkinetworkversign finds the signature of signed data valid.</summary>
        static bool Verified(string type, string signed)
        {
            // A non-ok answer counts as not verified, so a tampered copy that the command rejects
            // still gives false.
            var answer = Send(Request("pkinetworkversign", "SG", type, signed));
            if (answer.status != "ok")
                return false;
            string report = Text(answer.data);
            // Any of three written forms of a true result in the report counts as verified.
            return report.Contains("'SignatureVerify'>True<") || report.Contains("'SignatureVerify' >True<") || report.Contains("[CDATA[true]]");
        }

        static string Encrypt(string data)
        {
            Choose(Encryptor, "EN");
            var answer = Send(Request("pkinetworkenc", "EN", "xml", data, "Stand-in Encryptor"));
            Assert.True(answer.status == "ok", answer.error);
            return answer.data;
        }

        static (string status, string data) Decrypt(string data)
        {
            Choose(Encryptor, "EN");
            var answer = Send(Request("pkinetworkdeenc", "EN", "xml", data, "Stand-in Encryptor"));
            return (answer.status, answer.data);
        }

        /// <summary>The text above the PKCS#7 block of signed text.</summary>
        static string SignedText(string signed) => Text(signed).Split(new[] { "\n--BEGIN PKCS7--" }, StringSplitOptions.None)[0];

        [Theory]
        [InlineData("xml", "<doc><v>42</v></doc>")]
        [InlineData("xml", "<r:doc xmlns:r='urn:r'><r:v>42</r:v></r:doc>")]
        [InlineData("text", "the value is 42")]
        [InlineData("json", "{\"v\":42,\"w\":[1,2]}")]
        public void SignedDataVerifiesAndAChangedCopyDoesNot(string type, string document)
        {
            string signed = Sign(type, Base64(document));
            Assert.True(Verified(type, signed));
            // Changing 42 to 43 in the signed text alters the signed content, so the copy must not
            // verify.
            Assert.False(Verified(type, Base64(Text(signed).Replace("42", "43"))));
        }

        /// <summary>The state of a new session: whether the application is logged in to the token.</summary>
        static CKS TokenState()
        {
            var factories = new Pkcs11InteropFactories();
            // A new read-only session on the first slot with a token reports the login shared
            // across sessions, and CKS_RO_PUBLIC_SESSION means no user is logged in.
            var slot = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.SingleThreaded).GetSlotList(SlotsType.WithTokenPresent)[0];
            using (var session = slot.OpenSession(SessionType.ReadOnly))
                return session.GetSessionInfo().State;
        }

        /// <summary>Whether the first signature of signed XML verifies with the signer's key.</summary>
        static bool SignedBySigner(string signedData)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Text(signedData));
            var signed = new SignedXml(document);
            signed.LoadXml((XmlElement)document.GetElementsByTagName("Signature")[0]);
            // Passing true checks only the signature value against the Signer's public key, not
            // its certificate chain.
            return signed.CheckSignature(Signer, true);
        }

        [Fact]
        public void XmlSignersSignWithTheTokenKeyAndEndTheirLogin()
        {
            Sign("xml", Base64("<doc/>"));
            // After signing, the token is expected to be logged out again.
            Assert.Equal(CKS.CKS_RO_PUBLIC_SESSION, TokenState());

            Detected();
            // Detected sets the library and PIN that the signers below are expected to read from
            // pkisupport.
            var pro = new SignProperties { data = Base64("<doc>old</doc>") };
            xmlpkcssigner.SignXmlold(Signer, ref pro);
            Assert.True(SignedBySigner(pro.SignedData));

            pro = new SignProperties { data = Base64("<r:doc xmlns:r='urn:r'>hsm</r:doc>") };
            xmlpkcssigner.SignXmlWithHSM(Signer, ref pro);
            Assert.True(SignedBySigner(pro.SignedData));
            Assert.Equal(CKS.CKS_RO_PUBLIC_SESSION, TokenState());
        }

        [Fact]
        public void TextSignerUsesTheLibraryAndPinItIsGiven()
        {
            // The static PIN is set to a value other than Pin, so a pass shows that the signer
            // used the PIN it was given.
            pkisupport.pin = "0000";
            Assert.True(Verified("text", SignTextFile.SignTextData_Cms(Base64("text for the token"), Library, Pin, Signer)));
        }

        [Theory]
        [InlineData("wholechain", 2)]
        [InlineData("excluderoot", 1)]
        [InlineData("endcertonly", 1)]
        public void Pkcs7CarriesTheCertificatesAsked(string option, int count)
        {
            string signed = Text(Sign("text", Base64("some text"), "<X509IncludeOption>" + option + "</X509IncludeOption>"));
            // The Base64 of the PKCS#7 follows the BEGIN marker, and the END marker is removed
            // before decoding.
            string block = signed.Split(new[] { "--BEGIN PKCS7--" }, StringSplitOptions.None)[1].Replace("--END PKCS7--", "").Trim();
            var cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(block));
            // wholechain expects two certificates and the other options expect one, and in each
            // case the first must be the Signer's.
            Assert.Equal(count, cms.Certificates.Count);
            Assert.Equal(Signer.Thumbprint, cms.Certificates[0].Thumbprint);
        }

        [Fact]
        public void EncryptedDataDecryptsBackAndAChangedCopyFails()
        {
            string input = Base64("<secret>plain</secret>");
            string encrypted = Encrypt(input);
            Assert.Equal(("ok", input), Decrypt(encrypted));
            byte[] changed = Convert.FromBase64String(encrypted);
            // Flipping every bit of one ciphertext byte must make decryption fail rather than
            // return changed plain text.
            changed[20] ^= 0xFF;
            Assert.Equal("failed", Decrypt(Convert.ToBase64String(changed)).status);
        }

        [Theory]
        [InlineData("pkinetworkencsign", "EN SG")]
        [InlineData("pkinetworksignencsign", "SG EN SG")]
        [InlineData("pkinetworkfileencsign", "SG EN")]
        [InlineData("pkinetworkfilesignencsign", "SG EN SG")]
        public void ChainedCommandsRoundTrip(string command, string steps)
        {
            string input = "<doc>chained</doc>";
            string file = Path.Combine(Dir, command + ".xml");
            File.WriteAllText(file, input);
            Tool("zenity", "echo '" + file + "'");
            // EN steps choose the Encryptor and all other steps the Signer, so "SG EN SG" becomes
            // Signer, Encryptor, Signer, each with its TC.
            var choices = steps.Split(' ').Select(tc => (tc == "EN" ? Encryptor : Signer, tc)).ToArray();
            var chooser = ChooseInTurn(choices);
            var answer = Send(Request(command, "SG", "xml", Base64(input)));
            // Join waits until the thread has made every choice or one of its 30-second waits has
            // run out.
            chooser.Join();
            Assert.True(answer.status == "ok", answer.error);

            string data = answer.data;
            // The steps are undone from last to first: for "SG EN SG", i = 2 verifies the outer
            // signature as text and keeps the text above the PKCS#7 block, i = 1 decrypts, and i =
            // 0 verifies the XML signature.
            for (int i = choices.Length - 1; i >= 0; i--)
            {
                if (choices[i].Item2 == "EN")
                {
                    var decrypted = Decrypt(data);
                    Assert.Equal("ok", decrypted.status);
                    data = decrypted.data;
                }
                else if (i > 0)
                {
                    // A signing after an encryption signs the encrypted Base64 text as text.
                    Assert.True(Verified("text", data));
                    data = SignedText(data);
                }
                else
                {
                    Assert.True(Verified("xml", data));
                }
            }
            // Only the part before the closing tag is looked for, so the check holds even if the
            // signed XML carries more inside the root.
            Assert.Contains(input.Replace("</doc>", ""), Text(data));
        }

        [Fact]
        public void FileSignSignsTheChosenFile()
        {
            string file = Path.Combine(Dir, "chosen.txt");
            File.WriteAllText(file, "chosen text");
            // The zenity on PATH now prints this file's path, and the command is expected to sign
            // that file's text.
            Tool("zenity", "echo '" + file + "'");
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworkfilesign", "SG", "", "", "Stand-in Signer"));
            Assert.True(answer.status == "ok", answer.error);
            Assert.Equal("chosen text", SignedText(answer.data));
            Assert.True(Verified("text", answer.data));
        }

        [Fact]
        public void FileEncEncryptsTheChosenFile()
        {
            string file = Path.Combine(Dir, "secret.txt");
            File.WriteAllText(file, "file secret");
            Tool("zenity", "echo '" + file + "'");
            Choose(Encryptor, "EN");
            var answer = Send(Request("pkinetworkfileenc", "EN", "", "", "Stand-in Encryptor"));
            Assert.True(answer.status == "ok", answer.error);
            Assert.Equal(("ok", Base64("file secret")), Decrypt(answer.data));
        }

        [Fact]
        public void EncExtSignsLikeSign()
        {
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworkencext", "SG", "xml", Base64("<doc>ext</doc>"), "Stand-in Signer"));
            Assert.True(answer.status == "ok", answer.error);
            Assert.True(Verified("xml", answer.data));
        }

        [Fact]
        public void CertAuthAnswersASignedXml()
        {
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworkcertauth", "SG", "", "", "Stand-in Signer"));
            Assert.True(answer.status == "ok", answer.error);
            // T-1 is the txn that Request puts in every request, and the answer's XML is expected
            // to start with it.
            Assert.StartsWith("<item><txn>T-1</txn><ts>", Text(answer.data));
            Assert.True(Verified("xml", answer.data));
        }

        [Fact]
        public void SignHashAnswersAPkcs7OverTheDigest()
        {
            byte[] content = Encoding.UTF8.GetBytes("byte ranges of a prepared PDF");
            Choose(Signer, "SG");
            // The request carries the 32-byte SHA-256 digest of content, not the content itself,
            // and the answer is a detached CMS, so the content is supplied to verify it.
            var answer = Send(Request("pkinetworksignhash", "SG", "pdf", Convert.ToBase64String(SHA256.Create().ComputeHash(content)), "Stand-in Signer"));
            Assert.True(answer.status == "ok", answer.error);
            var cms = new CmsSignedData(new CmsProcessableByteArray(content), Convert.FromBase64String(answer.data));
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(Signer)));

            // The choice is made again for the second request; "not a digest" is 12 bytes rather
            // than the 32 of a digest and is expected to give PE-02.
            Choose(Signer, "SG");
            Assert.Equal("PE-02", Send(Request("pkinetworksignhash", "SG", "pdf", Base64("not a digest"), "Stand-in Signer")).code);
        }

        [Fact]
        public void OutputFileReceivesTheSignedBytes()
        {
            // The test does not create the out folder, and the file must hold exactly the bytes
            // returned in data.
            string output = Path.Combine(Dir, "out", "signed.xml");
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworksign", "SG", "xml", Base64("<doc/>"), "Stand-in Signer", "", "<attribute name='outputfile'>" + output + "</attribute>"));
            Assert.Equal(Convert.FromBase64String(answer.data), File.ReadAllBytes(output));
        }
    }
}
