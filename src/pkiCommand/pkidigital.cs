/*
 * Adapts a PKCS#11 hardware token to iText's external signature interface and defines plain data
 * classes for signer options and verification results. Sign hashes the bytes iText passes in and
 * wraps the digest in a DigestInfo. It then looks up a session and private-key handle for the
 * certificate, using the library path and PIN held in pkisupport, and has the token produce a raw
 * RSA signature over that structure.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.HighLevelAPI;
using PKISigning.SigningSolution;
using PKISigning.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using System.Security.Cryptography;
using Debug = System.Diagnostics.Debug;
using Environment = System.Environment;
using static PKISigning.SigningSolution.GetCertificateByToken;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509.Store;
using System.Security.Cryptography.Pkcs;

namespace pkiCommand
{
    public class Pkcs11ExternalSignature : IExternalSignature
    {
        /// <summary>
        /// The certificate is used only to find the matching private key on the token; it is never
        /// read for signing here.
        /// </summary>
        private readonly X509Certificate2 _cert;
        private readonly string _hashAlgorithm;

        public Pkcs11ExternalSignature(X509Certificate2 cert, string hashAlgorithm)
        {
            _cert = cert;
            _hashAlgorithm = hashAlgorithm;
        }

        public string GetHashAlgorithm() => _hashAlgorithm;

        /// <summary>
        /// Fixed as RSA because the mechanism used in Sign works only with RSA keys.
        /// </summary>
        public string GetEncryptionAlgorithm() => "RSA";

        public byte[] Sign(byte[] message)
        {
            // Compute SHA-256 hash of the input message
            byte[] hash;
            using (var sha256 = new SHA256CryptoServiceProvider())
            {
                hash = sha256.ComputeHash(message);
            }

            // Wrap hash in DigestInfo ASN.1 structure
            byte[] digestInfo = WrapInDigestInfo(hash);

            // Get PKCS#11 session and key handles
            var (session, privateKey, _) = PKISigning.SigningSolution.GetCertificateByToken.Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(pkisupport.sofilepath, pkisupport.pin, _cert);

            // Define the signature mechanism (CKM_RSA_PKCS for RSA)
            var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);

            // Perform the signature operation
            return session.Sign(mechanism, privateKey, digestInfo);
        }

        /// <summary>
        /// Accepts only a 32-byte digest and returns the fixed prefix followed by it, 19 + 32 = 51
        /// bytes in all.
        /// </summary>
        private static byte[] WrapInDigestInfo(byte[] hash)
        {
            if (hash == null || hash.Length != 32)
                throw new System.ArgumentException("Invalid SHA-256 hash. Expected 32 bytes.");

            // ASN.1 DigestInfo prefix for SHA-256 (from RFC 8017)
            byte[] digestInfoPrefix = new byte[]
            {
            0x30, 0x31,             // SEQUENCE
            0x30, 0x0D,             // SEQUENCE
            0x06, 0x09,             // OID (id-sha256)
            0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01,
            0x05, 0x00,             // NULL
            0x04, 0x20              // OCTET STRING
            };

            // Combine prefix and hash
            byte[] digestInfo = new byte[digestInfoPrefix.Length + hash.Length];
            Buffer.BlockCopy(digestInfoPrefix, 0, digestInfo, 0, digestInfoPrefix.Length);
            Buffer.BlockCopy(hash, 0, digestInfo, digestInfoPrefix.Length, hash.Length);

            return digestInfo;
        }
    }

    /// <summary>
    /// Signer details with no behaviour; IncludeFile is the only property with a default, true.
    /// </summary>
    public class Option
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
        public string Pan { get; set; }
        public bool IncludeFile { get; set; } = true;
        public string DscSn { get; set; }
        public string PublicKey { get; set; }
    }

    /// <summary>
    /// Verification result holding an overall status string and one Signature entry per signature.
    /// </summary>
    public class VerificationData
    {
        public string Status { get; set; }
        public List<Signature> Signature { get; set; }
    }

    /// <summary>
    /// Per-signature verification details stored as flags and strings; the date, validity and
    /// serial values are kept as text.
    /// </summary>
    public class Signature
    {
        public bool Valid { get; set; }
        public bool Matched { get; set; }
        public string Subject { get; set; }
        public string Name { get; set; }
        public string SignTime { get; set; }
        public string Validity { get; set; }
        public string Issuer { get; set; }
        public bool Revoked { get; set; }
        public bool LtvEnabled { get; set; }
        public string Oid { get; set; }
        public string RootCa { get; set; }
        public string RootCaThumb { get; set; }
        public string Email { get; set; }
        public string Organisation { get; set; }
        public string ValidFrom { get; set; }
        public string PostalCode { get; set; }
        public string DscSerial { get; set; }
    }




}
