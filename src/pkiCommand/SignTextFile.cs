/*
 * Turns base64 UTF-8 text into a base64 bundle that holds the text and then a CMS signature made
 * with an RSA key on a PKCS#11 token, set between "--BEGIN PKCS7--" and "--END PKCS7--" lines. The
 * two SignTextData_Cms overloads let Bouncy Castle's CmsSignedDataGenerator drive signing through
 * Pkcs11RsaDigestSigner and Pkcs11SignatureFactory. Signtextdata hashes on the host, signs a
 * DigestInfo with raw CKM_RSA_PKCS and lets iTextSharp's PdfPkcs7 assemble the CMS. Each entry
 * point reads every certificate object on the token and passes them to
 * GetCertificateByToken.ValidateCertificateChain to get the issuers placed after the signer.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using PKISigning.SigningSolution;
using PkiSigning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using static PKISigning.SigningSolution.GetCertificateByToken;

namespace pkiCommand
{
    /// <summary>
    /// Has no fields, so calls share no state; each method works only from its arguments and from
    /// the session it opens or is given.
    /// </summary>
    public class SignTextFile
    {
        /// <summary>
        /// Signs base64 UTF-8 text with the token key that belongs to the given certificate.
        /// Returns base64 of the text plus a CMS block, or a string starting with "ERROR: " on any
        /// failure instead of throwing. x509IncludeOption (wholechain, excluderoot, endcertonly)
        /// chooses the certificates that the CMS block carries.
        /// </summary>
        public static string SignTextData_Cms(string textBase64, string pkcs11LibraryPath, string pin, X509Certificate2 x509, string x509IncludeOption = "wholechain")
        {
            // These two calls sit outside the try, so an exception thrown by either reaches the
            // caller instead of becoming an "ERROR: " string.
            var (session, privateKeyHandle, certificateHandle) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(pkcs11LibraryPath, pin, x509);
            string certificateselectedcn = xmlpkcssigner.FindCertificateLabel(session, x509);

            try
            {

                // Convert.FromBase64String throws FormatException on malformed input, and the
                // catch below turns that into an "ERROR: " result.
                string decodedTextToSign = Encoding.UTF8.GetString(Convert.FromBase64String(textBase64));
                // Build dataToBeSigned with trailing whitespace trimmed
                byte[] dataToBeSigned = System.Text.Encoding.UTF8.GetBytes(decodedTextToSign.TrimEnd());



                // Create Bouncy Castle certificate from X509Certificate2
                var bouncyCastleCertificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(x509.RawData);

                // Find all certificates on the token
                var keys = session.FindAllObjects(new List<IObjectAttribute>()
                {
                   session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                });
                // Collects every certificate object on the token, not only the signer's, so that
                // the chain search can pick issuers from among them.
                var object_certificates = new List<CertificateKeyPair>();

                foreach (var key in keys)
                {
                    // Asks only for CKA_VALUE, which PKCS#11 defines as the DER encoding of the
                    // certificate, so [0] is that single requested attribute.
                    var certificateBase64 = Convert.ToBase64String(session.GetAttributeValue(key, new List<CKA>()
            {
                CKA.CKA_VALUE,

            })[0].GetValueAsByteArray());

                    // Each entry carries only the "CKA_VALUE" key, holding base64 DER; that is the
                    // shape ValidateCertificateChain receives here.
                    object_certificates.Add(new CertificateKeyPair
                    {
                        Certificate = new Dictionary<string, string>()
            {
                { "CKA_VALUE", certificateBase64 },
            }                       
                    });
                }
                // chain supplies the certificates that are placed after the leaf in the CMS
                // certificate set below.
                var (isValidChain, chain,parentcert) = GetCertificateByToken.ValidateCertificateChain(x509, object_certificates);


                // Create SignerInfoGenerator
                var rsaDigestSigner = new Pkcs11RsaDigestSigner(session, privateKeyHandle);

                // Create ISignatureFactory
                var signatureFactory = new Pkcs11SignatureFactory("SHA256withRSA", rsaDigestSigner);


                // The signer info identifies the signer by the leaf certificate, and its
                // SHA256withRSA signature is computed through signatureFactory using the token key
                // handle.
                var signerInfoGenerator = new SignerInfoGeneratorBuilder()
            .Build(signatureFactory, bouncyCastleCertificate);

                // Create CMS signed data generator
                Org.BouncyCastle.Cms.CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                generator.AddSignerInfoGenerator(signerInfoGenerator);

                // Add certificate chain
                var bouncyCastleCertificates = chain.Select(c => new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(c.RawData)).ToList();
                // The leaf is parsed anew instead of reusing bouncyCastleCertificate, and the
                // filter below tests this exact object to keep the leaf.
                var leafCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(x509.RawData);
                // The leaf goes first and then its issuers, so the CMS certificate set carries the
                // part of the path that x509IncludeOption keeps.
                var fullChain = new List<Org.BouncyCastle.X509.X509Certificate>() { leafCert };
                fullChain.AddRange(bouncyCastleCertificates);
                foreach (var cert in fullChain)
                {
                    // The leaf is always kept. With endcertonly every other entry is skipped. With
                    // excluderoot only self-issued entries, whose subject equals their issuer, are
                    // skipped. wholechain or any other string keeps everything. For leaf,
                    // intermediate and root this gives leaf only, or leaf and intermediate, or all
                    // three. The != test compares references, and chain entries come from separate
                    // parsing, so only leafCert itself is exempt.
                    if (cert != leafCert && (x509IncludeOption == "endcertonly" || (x509IncludeOption == "excluderoot" && cert.SubjectDN.Equivalent(cert.IssuerDN))))
                    {
                        continue;
                    }
                    generator.AddCertificate(cert);
                }


                // Sign the data
                var bouncyCastleData = new CmsProcessableByteArray(dataToBeSigned);
                // Passing true encapsulates the trimmed bytes inside the CMS, so the block carries
                // its own copy of the signed content; GetEncoded returns its ASN.1 encoding.
                byte[] signedData = generator.Generate(bouncyCastleData, true).GetEncoded();

                // Combine original data with signature in PKCS7 format
                string signedContent = decodedTextToSign + Environment.NewLine + "--BEGIN PKCS7--" + Environment.NewLine + Convert.ToBase64String(signedData) + Environment.NewLine + "--END PKCS7--";
                // The text before the marker is the untrimmed decoded text, while the CMS covers
                // the trimmed bytes. For "abc \n" the block signs "abc", so a verifier comparing
                // the two parts must trim first.
                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(signedContent));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Finds the key and the certificate by CKA_LABEL rather than by a given certificate, and
        /// it loads the PKCS#11 library itself. Every chain certificate is added, with no include
        /// option. The return inside the slot loop means only the first slot holding a token is
        /// ever used.
        /// </summary>
        public static string SignTextData_Cms(string textBase64, string pkcs11LibraryPath, string pin, string keyLabel)
        {
            var signTextData = "";

            try
            {
               
                var decodedTextToSign = Encoding.UTF8.GetString(Convert.FromBase64String(textBase64));
                var dataToBeSigned = Encoding.UTF8.GetBytes(decodedTextToSign.TrimEnd());

                var factories = new Pkcs11InteropFactories();
                // The library is loaded for this call and unloaded when the using block ends, so
                // no token state carries over between calls.
                using (var pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded))
                {
                    // WithTokenPresent leaves out slots with no token. If the list is empty, the
                    // loop never runs and the method falls through to the final return.
                    var slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);

                    foreach (var slot in slots)
                    {
                        using (var session = slot.OpenSession(SessionType.ReadWrite))
                        {
                            // Clears any earlier login on the token so the user login starts from
                            // a known state. It fails when no one is logged in.
                            try
                            {
                                session.Logout();
                            }
                            catch
                            {
                            }
                            // A wrong or locked PIN makes Login throw, and the outer catch returns
                            // that as an "ERROR: " string.
                            session.Login(CKU.CKU_USER, pin);

                            // Find private key and associated certificate
                            var privateKeyHandle = session.FindAllObjects(new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
                    }).FirstOrDefault();

                            // FirstOrDefault keeps only the first object the token returns when
                            // several private keys share keyLabel.
                            if (privateKeyHandle == null)
                            {
                                throw new Exception("Private key not found");
                            }

                            // The certificate is matched by the same label as the key, so the two
                            // are paired only through equal CKA_LABEL values.
                            var certificateHandle = session.FindAllObjects(new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
                    }).FirstOrDefault();

                            if (certificateHandle == null)
                            {
                                throw new Exception("Certificate not found");
                            }

                            // Built from the certificate's DER CKA_VALUE. It serves both as the
                            // CMS leaf and as the starting point for the chain search.
                            var x509 = new X509Certificate2(session.GetAttributeValue(certificateHandle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());

                            // Create Bouncy Castle certificate from X509Certificate2
                            var bouncyCastleCertificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(x509.RawData);


                            var keys = session.FindAllObjects(new List<IObjectAttribute>()
                    {
                       session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    });
                            var object_certificates = new List<CertificateKeyPair>();

                            foreach (var key in keys)
                            {
                                var certificateBase64 = Convert.ToBase64String(session.GetAttributeValue(key, new List<CKA>()
                        {
                            CKA.CKA_VALUE,

                        })[0].GetValueAsByteArray());

                                object_certificates.Add(new CertificateKeyPair
                                {
                                    Certificate = new Dictionary<string, string>()
                        {
                            { "CKA_VALUE", certificateBase64 },
                        }
                                });
                            }
                            // chain provides the issuer certificates appended after the leaf
                            // below.
                            var (isValidChain, chain, parentcert) = GetCertificateByToken.ValidateCertificateChain(x509, object_certificates);


                            // Create SignerInfoGenerator
                            var rsaDigestSigner = new Pkcs11RsaDigestSigner(session, privateKeyHandle);

                            var signatureFactory = new Pkcs11SignatureFactory("SHA256withRSA", rsaDigestSigner);

                            var signerInfoGenerator = new SignerInfoGeneratorBuilder()
                        .Build(signatureFactory, bouncyCastleCertificate);

                            // Create CMS signed data generator
                            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                            generator.AddSignerInfoGenerator(signerInfoGenerator);

                            // Add certificate chain
                            var bouncyCastleCertificates = chain.Select(cert => new X509CertificateParser().ReadCertificate(cert.RawData)).ToList();
                            var leafCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(x509.RawData);
                            var fullChain = new List<Org.BouncyCastle.X509.X509Certificate>() { leafCert };
                            fullChain.AddRange(bouncyCastleCertificates);
                            // Adds the leaf first and then every chain entry, unfiltered, unlike
                            // the certificate overload with its x509IncludeOption.
                            foreach (var cert in fullChain)
                            {
                                generator.AddCertificate(cert);
                            }

                           
                            // Sign the data
                            var bouncyCastleData = new CmsProcessableByteArray(dataToBeSigned);
                            // Encapsulating (true) embeds the trimmed bytes in the CMS, as in the
                            // other overload.
                            byte[] signedData = generator.Generate(bouncyCastleData, true).GetEncoded();

                            // Combine original data with signature in PKCS7 format
                            string signedContent = decodedTextToSign + Environment.NewLine + "--BEGIN PKCS7--" + Environment.NewLine + Convert.ToBase64String(signedData) + Environment.NewLine + "--END PKCS7--";
                            string base64signedData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(signedContent));
                                                        

                            return base64signedData;
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "ERROR: " + ex.Message;
            }
            // Reached only when no slot has a token present, which gives an empty string rather
            // than an "ERROR: " result.
            return signTextData;
        }

        /// <summary>
        /// Hashes the trimmed text with SHA-256 on the host and signs a DigestInfo built from that
        /// hash with raw CKM_RSA_PKCS, so the token does no hashing. PdfPkcs7 then combines that
        /// signature, the same hash and the certificates into CMS bytes. The key and certificate
        /// are found by keyLabel.
        /// </summary>
        public static string Signtextdata(string textbase64, string pkcs11LibraryPath, string pin, string keyLabel)
        {
            try
            {

                var decodedTextToSign = Encoding.UTF8.GetString(Convert.FromBase64String(textbase64));
                var dataToBeSigned = Encoding.UTF8.GetBytes(decodedTextToSign.TrimEnd());

                byte[] dataToBeSignedhash;
                using (SHA256 sha256 = SHA256.Create())
                {
                    // SHA-256 always gives 32 bytes. CreateDigestInfo prefixes its fixed 19-byte
                    // header to them, giving 51 bytes to sign.
                    dataToBeSignedhash = sha256.ComputeHash(dataToBeSigned);
                }

                var digestInfo = CreateDigestInfo(dataToBeSignedhash);

                string signTextData = "";

                var factories = new Pkcs11InteropFactories();
                using (var pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded))
                {
                    var slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
                    // With no token present this throws, so this method returns "ERROR: HSM slot
                    // not found!" where the label overload of SignTextData_Cms returns an empty
                    // string.
                    if (slots.Count == 0)
                        throw new Exception("HSM slot not found!");

                    foreach (var slot in slots)
                    {
                        using (var session = slot.OpenSession(SessionType.ReadWrite))
                        {
                            try
                            {
                                session.Logout();
                            }
                            catch
                            {
                            }
                            session.Login(CKU.CKU_USER, pin);

                            // Find private key by label
                            var privateKeyAttributes = new List<IObjectAttribute>
                            {
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
                            };

                            var privateKeyHandles = session.FindAllObjects(privateKeyAttributes);
                            if (privateKeyHandles.Count == 0)
                                throw new Exception("Private key not found!");

                            // When several keys share the label, the first handle the token
                            // returns is the one used.
                            var privateKeyHandle = privateKeyHandles[0];

                            // CKM_RSA_PKCS applies only PKCS#1 v1.5 padding and the RSA private
                            // operation to the bytes given, so the input must already be the full
                            // DigestInfo.
                            var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                            // The signature is made before the certificate lookup, so a missing
                            // certificate throws only after the key has already signed.
                            var signature = session.Sign(mechanism, privateKeyHandle, digestInfo);

                            // Find certificate by label
                            var certificateAttributes = new List<IObjectAttribute>
                            {
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
                            };

                            var certificateHandles = session.FindAllObjects(certificateAttributes);
                            if (certificateHandles.Count == 0)
                                throw new Exception("Certificate not found!");

                            var x509 = new X509Certificate2(session.GetAttributeValue(certificateHandles[0], new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());

                            // Convert to Bouncy Castle certificate
                            var bouncyCastleCertificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(x509.RawData);


                            var keys = session.FindAllObjects(new List<IObjectAttribute>
                            {
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                            });

                            var object_certificates = new List<CertificateKeyPair>();
                            foreach (var key in keys)
                            {
                                var certificateBase64 = Convert.ToBase64String(session.GetAttributeValue(key, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());

                                object_certificates.Add(new CertificateKeyPair
                                {
                                    Certificate = new Dictionary<string, string>
                                    {
                                        { "CKA_VALUE", certificateBase64 }
                                    }
                                });
                            }

                            // chain supplies the issuers placed after the leaf in the certificates
                            // list below.
                            var (isValidChain, chain, parentcert) = GetCertificateByToken.ValidateCertificateChain(x509, object_certificates);

                            string hashAlgorithm = "SHA-256";
                            // Only GetEncryptionAlgorithm is read from this object below, and it
                            // gives "RSA" to SetExternalDigest.
                            var pkcs11Signature = new Pkcs11Signature(session, privateKeyHandle, hashAlgorithm, "RSA");

                            var bouncyCastleCertificates = chain.Select(c => new X509CertificateParser().ReadCertificate(c.RawData)).ToList();
                            // The leaf comes first and then the chain entries, with no filtering.
                            // PdfPkcs7 treats the first certificate in the list as the signer.
                            var certificates = new List<Org.BouncyCastle.X509.X509Certificate>();
                            certificates.Add(bouncyCastleCertificate);
                            certificates.AddRange(bouncyCastleCertificates);


                            // "SHA-256" is the digest name PdfPkcs7 records, so it has to match
                            // the hash computed above. false leaves out the RSA-data field.
                            var signature_main = new PdfPkcs7(certificates, hashAlgorithm, false);
                            // Hands over the token signature, the 32-byte hash and "RSA", so
                            // PdfPkcs7 only assembles the structure and signs nothing itself.
                            signature_main.SetExternalDigest(signature, dataToBeSignedhash, pkcs11Signature.GetEncryptionAlgorithm());
                            // Nulls for the second digest, timestamp client, OCSP and CRL inputs
                            // add none of those. CryptoStandard.Cms selects plain CMS encoding.
                            var signedData = signature_main.GetEncodedPkcs7(null, null, null, null, CryptoStandard.Cms);
                            string signedContent = decodedTextToSign + Environment.NewLine + "--BEGIN PKCS7--" + Environment.NewLine + Convert.ToBase64String(signedData) + Environment.NewLine + "--END PKCS7--";
                            signTextData = Convert.ToBase64String(Encoding.UTF8.GetBytes(signedContent));
                            // Stops after the first slot, so later slots are never tried, even if
                            // their tokens hold a key with this label.
                            break;
                        }
                    }
                            // A normal exit from the loop comes only through the break, so on
                            // success this returns the built bundle. Any exception goes to the
                            // catch instead.
                            return signTextData;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other two entry points, the message is not written to the console.
                return "ERROR: " + ex.Message;
            }
        }


        /// <summary>
        /// Builds the chain with the .NET X509Chain and returns ChainElements in their given order,
        /// starting at the certificate passed in and moving toward the root. With NoFlag, no
        /// validation error is ignored, so an untrusted root or an expired certificate makes Build
        /// return false and the method throw.
        /// </summary>
        public static List<X509Certificate2> GetCertificateChain(X509Certificate2 certificate)
        {
            List<X509Certificate2> certificateList = new List<X509Certificate2>();

            try
            {
                using (X509Chain chain = new X509Chain())
                {
                    // Turn off all revocation checking 
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // RevocationFlag only says which certificates a revocation check would cover,
                    // so with NoCheck it has no effect.
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                    if (chain.Build(certificate))
                    {
                        X509ChainElementEnumerator enumerator = chain.ChainElements.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509ChainElement element = enumerator.Current;
                            certificateList.Add(element.Certificate);
                        }
                    }
                    else
                    {
                        // The "failed:" prefix stays part of the message the caller receives after
                        // the catch below wraps it.
                        throw new Exception("failed:Failed to build the certificate chain.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Rewraps every exception, including the one thrown above, as a plain Exception
                // that keeps only the message. Callers cannot catch by the original exception
                // type.
                throw new Exception(ex.Message);
            }

            return certificateList;
        }

        /// <summary>
        /// Returns a new array holding the fixed header bytes and then the hash, which is the block
        /// CKM_RSA_PKCS signs in Signtextdata. Any hash length is copied without a check.
        /// Signtextdata always passes the 32-byte SHA-256 result, giving 19 + 32 = 51 bytes.
        /// </summary>
        private static byte[] CreateDigestInfo(byte[] hash)
        {
            byte[] sha256DigestInfoPrefix = new byte[]
            {
        0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
            };
            byte[] digestInfo = new byte[sha256DigestInfoPrefix.Length + hash.Length];
            Buffer.BlockCopy(sha256DigestInfoPrefix, 0, digestInfo, 0, sha256DigestInfoPrefix.Length);
            Buffer.BlockCopy(hash, 0, digestInfo, sha256DigestInfoPrefix.Length, hash.Length);
            return digestInfo;
        }

        /// <summary>
        /// Adapts a token session to iTextSharp's IExternalSignature by storing the session, the
        /// key handle and two algorithm names and returning those names unchanged. It keeps a
        /// reference to the session, so Sign works only while that session is still open and logged
        /// in.
        /// </summary>
        public class Pkcs11Signature : IExternalSignature
        {
            private readonly ISession _session;
            private readonly IObjectHandle _privateKeyHandle;
            private readonly string _hashAlgorithm;
            private readonly string _EncryptionAlgorithm;

            public Pkcs11Signature(ISession session, IObjectHandle privateKeyHandle, string hashAlgorithm, string EncryptionAlgo)
            {
                _session = session;
                _privateKeyHandle = privateKeyHandle;
                _hashAlgorithm = hashAlgorithm;
                _EncryptionAlgorithm = EncryptionAlgo;
            }

            public string GetEncryptionAlgorithm()
            {
                return _EncryptionAlgorithm;
            }

            public string GetHashAlgorithm()
            {
                return _hashAlgorithm;
            }

            /// <summary>
            /// CKM_SHA256_RSA_PKCS makes the token hash message itself, so message must be the raw
            /// data, not a digest. The mechanism stays the same whatever hash name was given to the
            /// constructor.
            /// </summary>
            public byte[] Sign(byte[] message)
            {
                // Pkcs11 RSA HSM sha256 algorithm
                var mechanism = _session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                return _session.Sign(mechanism, _privateKeyHandle, message);
            }
        }
    }
}
