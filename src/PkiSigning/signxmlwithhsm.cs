/*
 * Signs an XML file with an enveloped XML digital signature whose RSA private key stays on a
 * PKCS#11 token, and checks such signatures. SignXmlWithPkcs11 loads the library and logs into the
 * first slot that has a token. It finds the private key and the certificate that share one label,
 * then gives SignedXml an RSA object whose SignHash forwards to the token through a callback. The
 * callback uses the open session, so the signature must be computed before that session is
 * disposed. VerifyXmlSignature checks the first Signature element against the certificate embedded
 * in its KeyInfo.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;

namespace PkiSigning
{
    public class signxmlwithhsm
    {
        public class Pkcs11Rsa : RSA // RSA wrapper that delegates signing to a PKCS#11 token
        {
            /// <summary>
            /// Callback that takes the prefixed digest and returns the raw signature bytes from the
            /// token; this object holds no key material itself.
            /// </summary>
            private readonly Func<byte[], byte[]> _signer;

            public Pkcs11Rsa(Func<byte[], byte[]> signer)
            {
                _signer = signer;
            }

            public override byte[] SignHash(byte[] hash,HashAlgorithmName hashAlgorithm,RSASignaturePadding padding)
            {
                // Only PKCS#1 v1.5 is accepted because the signer callback uses the raw
                // CKM_RSA_PKCS mechanism, which pads the bytes it is given as they are.
                if (padding != RSASignaturePadding.Pkcs1)
                    throw new NotSupportedException("Only PKCS#1 v1.5 padding is supported");

                // A fixed 19-byte prefix goes in front of the hash, so a 32-byte hash, for
                // example, gives a 51-byte buffer for the token to sign.
                byte[] digestInfo =
                {
            0x30,0x31,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,
            0x01,0x65,0x03,0x04,0x02,0x01,0x05,0x00,0x04,0x20
        };

                byte[] buffer = new byte[digestInfo.Length + hash.Length];
                Buffer.BlockCopy(digestInfo, 0, buffer, 0, digestInfo.Length);
                Buffer.BlockCopy(hash, 0, buffer, digestInfo.Length, hash.Length);

                // The signature bytes come back from the token unchanged and are not checked here.
                return _signer(buffer);
            }

            // Not used for PKCS#11 signing
            public override bool VerifyHash(byte[] hash, byte[] signature,HashAlgorithmName hashAlgorithm,RSASignaturePadding padding)
            {
                throw new NotSupportedException();
            }

            // Mandatory abstract methods

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                // No key parameters are held in this object, so exporting either the public or the
                // private part throws.
                throw new NotSupportedException();
            }

            public override void ImportParameters(RSAParameters parameters)
            {
                throw new NotSupportedException();
            }
        }

public static System.Xml.XmlDocument SignXmlWithPkcs11(
    string xmlPath,
    string pkcs11LibraryPath,
    string pin,
    string keyLabel)
        {
            // Whitespace is kept exactly as loaded, because any change to it after signing would
            // alter the digest.
            var xml = new XmlDocument { PreserveWhitespace = true };
            xml.Load(xmlPath);

            byte[] certDer;

            var factories = new Pkcs11InteropFactories();

            using (var pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories,pkcs11LibraryPath,AppType.MultiThreaded))
            {

            // Takes the first slot with a token, so when there are several tokens the library's
            // slot order decides which one is used.
            ISlot slot = pkcs11.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();

            if (slot == null)
                throw new Exception("No slot with token found");


            using (ISession session = slot.OpenSession(SessionType.ReadWrite))
            {
            // Login must come before the searches, since private objects are visible only to a
            // logged-in user.
            session.Login(CKU.CKU_USER, pin);

            // -------------------------------
            // Find PRIVATE KEY (non-exportable)
            // -------------------------------
            var keyAttrs = new List<IObjectAttribute>
            {
            session.Factories.ObjectAttributeFactory.Create(
                CKA.CKA_LABEL,
                keyLabel),
            session.Factories.ObjectAttributeFactory.Create(
                CKA.CKA_CLASS,
                CKO.CKO_PRIVATE_KEY)
            };

            // If several private keys share the label, the signer uses the first one found.
            var privateKeys = session.FindAllObjects(keyAttrs);
            if (privateKeys.Count == 0)
                throw new Exception("Private key not found");

            // -------------------------------
            // Find CERTIFICATE (same label)
            // -------------------------------
            var certAttrs = new List<IObjectAttribute>
            {
            session.Factories.ObjectAttributeFactory.Create(
                CKA.CKA_LABEL,
                keyLabel),
            session.Factories.ObjectAttributeFactory.Create(
                CKA.CKA_CLASS,
                CKO.CKO_CERTIFICATE)
            };

            var certs = session.FindAllObjects(certAttrs);
            if (certs.Count == 0)
                throw new Exception("Certificate not found");

            // Reads the DER-encoded bytes of the first certificate that matches the label.
            certDer = session.GetAttributeValue(
                certs[0],
                new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();

            // -------------------------------
            // Setup signer callback
            // -------------------------------
            Func<byte[], byte[]> signer = digestInfo =>
            {
                // The mechanism carries no hash parameter, so the token signs exactly the bytes
                // that SignHash built.
                var mechanism = session.Factories.MechanismFactory.Create(
                    CKM.CKM_RSA_PKCS);

                return session.Sign(
                    mechanism,
                    privateKeys[0],
                    digestInfo);
            };

            // -------------------------------
            // XML SIGNATURE (VERY IMPORTANT)
            // -------------------------------
            var signedXml = new SignedXml(xml)
            {
                SigningKey = new Pkcs11Rsa(signer)
            };

            // An empty URI refers to the whole document. The enveloped transform removes the
            // Signature element before digesting, so the signature can sit inside the root it
            // signs.
            var reference = new Reference
            {
                Uri = ""
            };

            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            signedXml.AddReference(reference);

            signedXml.KeyInfo = new KeyInfo();
            var cert = new X509Certificate2(certDer);
            // Embedding the certificate lets VerifyXmlSignature find the public key with no other
            // input.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));

            // Hashes SignedInfo and calls Pkcs11Rsa.SignHash, which reaches the token through the
            // session that is still open.
            signedXml.ComputeSignature();

            // Insert signature into ROOT element
            var sigElement = signedXml.GetXml();
            // The signature goes under the root element, which is where the enveloped transform
            // expects to find it.
            xml.DocumentElement.AppendChild(
                xml.ImportNode(sigElement, true));

            // Logout runs only on success; if an earlier step throws, the using blocks still
            // dispose the session and the library.
            session.Logout();
            }
            }
            // The signed document is returned only in memory, and the file at xmlPath is left as
            // it was.
            return xml;
        }
        public static bool VerifyXmlSignature(string xml)
        {
            var doc = new XmlDocument
            {
                PreserveWhitespace = true
            };
            doc.LoadXml(xml);

            // Only the first Signature element in the XML DSig namespace is checked; if there is
            // none, the indexer yields null, which the next check catches.
            var sigNode = doc.GetElementsByTagName(
                "Signature",
                "http://www.w3.org/2000/09/xmldsig#")[0];

            if (sigNode == null)
                throw new Exception("Signature node not found");

            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)sigNode);

            // Extract embedded certificate
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                if (clause is KeyInfoX509Data x509Data)
                {
                    // Returns on the first certificate of the first X509Data clause, so any later
                    // certificates are never tried.
                    foreach (X509Certificate2 cert in x509Data.Certificates)
                    {
                        Console.WriteLine(cert.Issuer);
                        // Verify the signature and validate the certificate chain and key usage
                        return signedXml.CheckSignature(cert, verifySignatureOnly: false);
                    }
                }
            }

            // Reached only when KeyInfo holds no X509 certificate at all.
            return false;
        }
    }
}
