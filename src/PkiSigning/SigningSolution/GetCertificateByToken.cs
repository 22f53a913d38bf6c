/*
 * Reads certificates and key objects from a PKCS#11 token and checks a certificate's issuer chain.
 * EnumerateCertificatesAndKeys logs in on the first slot with a token. It turns each certificate
 * object into a string dictionary and pairs it with the public and private key handles that
 * FindKey finds by the same CKA_ID and CKA_LABEL. ValidateCertificateChain walks issuers through
 * that list with FindIssuerCertificate, decoding the base64 CKA_VALUE entry, and hands the
 * collected certificates to ValidateChainSignatures. Pkcs11Helper loads a library by path, logs in
 * on a new session and returns it with key handles, found by class, signing flag or a
 * certificate's thumbprint.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using pkiCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static PKISigning.SigningSolution.GetCertificateByToken;

namespace PKISigning.SigningSolution
{
 
    /// <summary>
    /// Fetch all the certificates and related keys present in the token
    /// </summary>
    public class GetCertificateByToken
    {
        /// <summary>
        /// One token certificate with its matching keys, as built by EnumerateCertificatesAndKeys
        /// and read back by FindIssuerCertificate and ValidateCertificateChain.
        /// </summary>
        public class CertificateKeyPair
        {
            /// <summary>
            /// Holds the keys CKA_ID (hex bytes joined by colons), CKA_LABEL, CKA_SUBJECT and
            /// CKA_ISSUER (hex bytes joined by dashes) and CKA_VALUE (base64 of the raw certificate
            /// bytes); the chain methods rely on CKA_VALUE being present and decodable.
            /// </summary>
            public Dictionary<string, string> Certificate { get; set; }
            /// <summary>
            /// Null when FindKey found no public key object with the same id and label.
            /// </summary>
            public IObjectHandle PublicKey { get; set; }
            /// <summary>
            /// Null when FindKey found no private key object with the same id and label.
            /// </summary>
            public IObjectHandle PrivateKey { get; set; }

        }
        /// <summary>
        /// list all certificates and keys present in the token with keyType
        /// </summary>
        /// <param name="pkcs11"></param>
        /// <param name="slotPin"></param>
        /// <returns></returns>
        public static List<CertificateKeyPair> EnumerateCertificatesAndKeys(IPkcs11Library pkcs11, string slotPin)
        {
            // The result has three distinct outcomes: null after a login failure, an empty list
            // when no token is present, and otherwise every certificate read before any unexpected
            // error, since the outer catch returns whatever has been collected so far.
            var certificateKeyPairs = new List<CertificateKeyPair>();
            try
            {
                // Only slots that currently hold a token are listed, and only the first of them is
                // used below.
                var pkcs11Slots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);

                if (pkcs11Slots == null || pkcs11Slots.Count == 0)
                {
                    Console.WriteLine("No slot with a token found.");
                    return certificateKeyPairs;
                }

                // Login state in PKCS#11 is shared by all sessions on a token, so a new session
                // can already be in a user state.
                var session = pkcs11Slots[0].OpenSession(SessionType.ReadOnly);
                try
                {
                    var sessionInfo = session.GetSessionInfo();
                    // Login is skipped when the session is already in a read-only or read-write
                    // user state; calling it again in that state would raise an error instead of
                    // succeeding.
                    if (sessionInfo.State != CKS.CKS_RO_USER_FUNCTIONS && sessionInfo.State != CKS.CKS_RW_USER_FUNCTIONS)
                    {
                        session.Login(CKU.CKU_USER, slotPin);
                    }
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
                {
                    Console.WriteLine("PIN is incorrect.");
                    // Unlike the empty list returned when no token is found, a wrong PIN or any
                    // other login error gives the caller null.
                    return null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error during login: {ex.Message}");
                    return null;
                }

                var objectAttributesCerts = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                };

                // Matches every object whose class is certificate, with no further filter, so all
                // certificates on the token are visited.
                var foundObjects = session.FindAllObjects(objectAttributesCerts);

                foreach (var objectHandle in foundObjects)
                {
                    try
                    {
                        // The returned attributes come back in the order requested, which is why
                        // the indexes 0 to 4 below map to id, label, subject, issuer and value.
                        var attributes1 = session.GetAttributeValue(objectHandle, new List<CKA>
                        {
                            CKA.CKA_ID, CKA.CKA_LABEL, CKA.CKA_SUBJECT, CKA.CKA_ISSUER, CKA.CKA_VALUE
                        });

                        // Example: id bytes 0x0A 0x1B become "0A-1B" and then "0A:1B", the colon
                        // form that ParseHexString splits when FindKey searches for keys.
                        var ckaId = BitConverter.ToString(attributes1[0].GetValueAsByteArray()).Replace("-", ":");
                        var ckaLabel = attributes1[1].GetValueAsString();

                        var certificate = new Dictionary<string, string>
                        {
                            { "CKA_ID", ckaId },
                            { "CKA_LABEL", ckaLabel },
                            { "CKA_SUBJECT", BitConverter.ToString(attributes1[2].GetValueAsByteArray()) },
                            { "CKA_ISSUER", BitConverter.ToString(attributes1[3].GetValueAsByteArray()) },
                            { "CKA_VALUE", Convert.ToBase64String(attributes1[4].GetValueAsByteArray()) }
                        };

                        // Find corresponding public and private keys
                        var publicKeyHandle = FindKey(session, CKO.CKO_PUBLIC_KEY, certificate["CKA_ID"], certificate["CKA_LABEL"]);
                        // Both lookups need id and label to match exactly; a certificate with no
                        // matching key still gets added, with a null handle.
                        var privateKeyHandle = FindKey(session, CKO.CKO_PRIVATE_KEY, certificate["CKA_ID"], certificate["CKA_LABEL"]);

                        // Any exception from the attribute reads, the conversions or FindKey drops
                        // only this certificate; the loop moves on to the next object.
                        certificateKeyPairs.Add(new CertificateKeyPair
                        {
                            Certificate = certificate,
                            PublicKey = publicKeyHandle,
                            PrivateKey = privateKeyHandle
                        });
                    }
                    catch (Exception ex)
                    {
                        // Skip invalid certificates
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // Also reached when an exception escapes the loop setup, in which case the list holds
            // only the certificates added before it.
            return certificateKeyPairs;
        }

        /// <summary>
        /// Find public and private Key for certificate
        /// </summary>
        /// <param name="session"></param>
        /// <param name="keyType"></param>
        /// <param name="ckaId"></param>
        /// <param name="ckaLabel"></param>
        /// <returns></returns>
        public static IObjectHandle FindKey(ISession session, CKO keyType, string ckaId, string ckaLabel)
        {
            // All three attributes must match. The id is passed as bytes rebuilt from the colon
            // hex string, and the label as a string.
            List<IObjectHandle> foundObjects = session.FindAllObjects(new List<IObjectAttribute>
            {
               session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, keyType),
               session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ParseHexString(ckaId)),
               session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, ckaLabel)
            });

            // When several keys match, the first one the token returns is used.
            if (foundObjects.Count > 0)
                return foundObjects[0];
            return null;
        }

        /// <summary>
        /// Get byte array value of the given bytes separated by ":"
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] ParseHexString(string hex)
        {
            // Example: "0A:1B" splits into "0A" and "1B", giving the bytes 0x0A and 0x1B. An empty
            // string gives one empty part, and Convert.ToByte throws on it.
            string[] hexSplit = hex.Split(':');
            byte[] bytes = new byte[hexSplit.Length];
            for (int i = 0; i < hexSplit.Length; i++)
            {
                // Each part is read as base 16, so both upper and lower case hex digits are
                // accepted; a part that is not valid hex, or is too large for a byte, throws.
                bytes[i] = Convert.ToByte(hexSplit[i], 16);
            }
            return bytes;
        }

        /// <summary>
        /// Validate the chain of CA by comparing the issuer and subject
        /// </summary>
        /// <param name="selectedCert"></param>
        /// <param name="allCerts"></param>
        /// <returns></returns>
        public static (bool, List<X509Certificate2>, X509Certificate2) ValidateCertificateChain(X509Certificate2 selectedCert, List<CertificateKeyPair> allCerts)
        {
            // Holds only the issuers found above the starting certificate, not the starting
            // certificate itself.
            var chain = new List<X509Certificate2>();
            // Set to the first issuer above the starting certificate, or left null when the
            // starting certificate is self-issued.
            X509Certificate2 imdCert = null;
            try
            {
                // Unlike chain, this list starts with the certificate being checked, so each
                // entry's next element is its issuer when signatures are verified.
                var certsToVerify = new List<X509Certificate2> { selectedCert };
                var issuerSubject = selectedCert.Issuer;
                // selectedCert is reassigned inside the loop, so the test moves up one level each
                // time and stops at a certificate whose subject equals its issuer. A self-issued
                // starting certificate skips the loop and returns an empty chain.
                while (!selectedCert.Subject.Equals(selectedCert.Issuer, StringComparison.OrdinalIgnoreCase))
                {
                    // Issuers are matched on the subject name string alone, case-insensitively,
                    // not on key identifiers.
                    var issuerCert = FindIssuerCertificate(issuerSubject, allCerts);
                    // A chain longer than the list of certificates repeats one, as two
                    // certificates that name each other as issuer do, and never reaches a root.
                    if (issuerCert == null || chain.Count == allCerts.Count)
                    {
                        return (false, null, null);
                    }

                    // Decodes the issuer's stored base64 value into a new certificate object,
                    // which becomes the subject for the next loop pass.
                    selectedCert = new X509Certificate2(Convert.FromBase64String(issuerCert.Certificate["CKA_VALUE"]));
                    chain.Add(selectedCert);
                    certsToVerify.Add(selectedCert);
                    issuerSubject = selectedCert.Issuer;
                }

                // Example: for leaf, intermediate and root, certsToVerify holds those three, so
                // index 1 is the intermediate; for a self-issued leaf it holds one entry and
                // imdCert stays null.
                if (certsToVerify.Count > 1)
                {
                    imdCert = certsToVerify[1];
                }

                // Only true when the loop ended normally, since every early exit from the loop
                // returns before this point.
                var isRootCert = selectedCert.Subject.Equals(selectedCert.Issuer, StringComparison.OrdinalIgnoreCase);
                // A single certificate checks no signatures, so a self-issued starting certificate
                // counts as valid here without its own signature being verified.
                var isChainValid = ValidateChainSignatures(certsToVerify);

                // Returns the overall result, the issuers found above the starting certificate and
                // the first of them. On success with one intermediate, the chain holds the
                // intermediate and the root.
                return (isRootCert && isChainValid, chain, imdCert);
            }
            catch (Exception ex)
            {
                // Any exception, such as base64 that fails to decode or data that is not a
                // certificate, gives the same result as a broken chain.
                Console.WriteLine("Error validating chain: " + ex.Message);
                return (false, null, null);
            }
        }

        /// <summary>
        /// Find the certificate with the given subject
        /// </summary>
        /// <param name="issuer"></param>
        /// <param name="certKeyPairs"></param>
        /// <returns></returns>
        public static CertificateKeyPair FindIssuerCertificate(string issuer, List<GetCertificateByToken.CertificateKeyPair> certKeyPairs)
        {
            // Each stored certificate is decoded again on every call, and the first subject that
            // matches wins, so duplicate subjects resolve to the earliest entry in the list.
            foreach (var pair in certKeyPairs)
            {
                // An entry whose value does not decode throws out of this method, ending the chain
                // check in ValidateCertificateChain's catch.
                var cert = new X509Certificate2(Convert.FromBase64String(pair.Certificate["CKA_VALUE"]));
                if (string.Equals(cert.Subject, issuer, StringComparison.OrdinalIgnoreCase))
                {
                        return pair;
                }
            }
            return null;
        }

        /// <summary>
        /// verify the chain of certificates
        /// </summary>
        /// <param name="chain"></param>
        /// <returns></returns>
        public static bool ValidateChainSignatures(List<X509Certificate2> chain)
        {
            // Each certificate's signature is checked with the public key of the next one. The loop
            // stops before the last element, so the root's own signature is not checked. A
            // single-certificate list checks nothing and returns true.
            for (int i = 0; i < chain.Count - 1; i++)
            {
                var cert = chain[i];
                var issuerCert = chain[i + 1];

                try
                {
                    // BouncyCastle's Verify throws when the signature does not match the issuer
                    // key; it returns nothing on success, so the catch below is the only way a
                    // failure shows.
                    Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert).Verify(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(issuerCert).GetPublicKey());
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Each method here loads the PKCS#11 library from the given path, opens a new session and
        /// logs in. On success the session comes back still logged in, and the caller owns it and
        /// must log out and close it. On failure the method logs out, ignores any error from that,
        /// closes the session and rethrows the original exception.
        /// </summary>
        public static class Pkcs11Helper
        {
            /// <summary>
            /// Get handle and session token for private RSA key without finding public key
            /// </summary>
            /// <param name="pkcs11LibraryPath"></param>
            /// <param name="pin"></param>
            /// <returns></returns>
            public static(ISession, IObjectHandle, bool) GetSessionAndPrivateKeyHandle(string pkcs11LibraryPath, string pin)
            {
                // Every call creates new factories and loads the library again from the path
                // rather than reusing an earlier instance.
                var factories = new Pkcs11InteropFactories();
                // FirstOrDefault yields null when no slot has a token, which the next check turns
                // into an exception before a session is opened.
                var slot = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded).GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                {
                    throw new Exception("No slot found.");
                }

                // Opened read-only, and logged in without first logging out, so this call fails if
                // the token is already in a user state from another session.
                var session = slot.OpenSession(SessionType.ReadOnly);
                try
                {
                    session.Login(CKU.CKU_USER, pin);

                    // Finds private keys by class only; any private key on the token qualifies,
                    // not just signing keys.
                    var attributes = new List<IObjectAttribute>
                    {
                       session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    };

                    var foundObjects = session.FindAllObjects(attributes);
                    if (foundObjects.Count > 0)
                    {
                        var objectHandle = foundObjects[0];
                        // Reads back the class of the chosen handle; a matching value is required,
                        // otherwise the method throws.
                        var attributes1 = session.GetAttributeValue(objectHandle, new List<CKA> { CKA.CKA_CLASS });

                        var isPrivateKey = attributes1.Any(attr => attr.GetValueAsUlong() == (ulong)CKO.CKO_PRIVATE_KEY);
                        if (!isPrivateKey)
                        {
                            throw new Exception("The found handle is not a private key.");
                        }
                        // The returned flag is true on every return path, since a false value
                        // throws just above.
                        return (session, objectHandle, isPrivateKey);

                    }
                    else
                    {
                        throw new Exception("Private key not found.");
                    }
                }
                catch
                {
                    // Ensure logout and session closure in case of an error
                    try
                    {
                        // Logout runs before the session is disposed so the token is not left
                        // logged in; its own failure is swallowed so the original exception is the
                        // one rethrown.
                        session.Logout();
                    }
                    catch
                    {
                        // Ignore logout exceptions
                    }
                    session.Dispose();
                    // A bare throw keeps the original exception and stack trace for the caller.
                    throw;
                }
            }

            /// <summary>
            /// This method will close the exitstings session and make new sesion, get the private key and then the public key
            /// </summary>
            /// <param name="pkcs11LibraryPath"></param>
            /// <param name="pin"></param>
            /// <returns></returns>
            public static (ISession, IObjectHandle, IObjectHandle, bool) GetSessionAndKeyHandles1(string pkcs11LibraryPath, string pin)
            {
                var factories = new Pkcs11InteropFactories();
                var slot = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded).GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                {
                    throw new Exception("No slot found.");
                }

                // Read-only session, unlike GetSessionAndKeyHandles and
                // GetSessionAndKeyHandlesByCertificate, which open read-write sessions.
                var session = slot.OpenSession(SessionType.ReadOnly);
                try
                {

                    try
                    {
                        // Logging out first clears a user state left by an earlier session on the
                        // token, so the login below does not fail with already logged in; an error
                        // here is only printed.
                        session.Logout(); // Ensure the session is logged out before login
 
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }

                    session.Login(CKU.CKU_USER, pin);

                    var attributes = new List<IObjectAttribute>
                    {
                       session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    };
                    var foundObjects = session.FindAllObjects(attributes);
                    IObjectHandle privateKeyHandle = null;
                    bool isPrivateKey = false;
                    // Takes the first private key the token returns; which key that is depends on
                    // the token's ordering when several exist.
                    if (foundObjects.Count > 0)
                    {
                        privateKeyHandle = foundObjects[0];
                        var attributes1 = session.GetAttributeValue(privateKeyHandle, new List<CKA> { CKA.CKA_CLASS });
                        isPrivateKey = attributes1.Any(attr => attr.GetValueAsUlong() == (ulong)CKO.CKO_PRIVATE_KEY);
                        if (!isPrivateKey)
                        {
                            throw new Exception("The found handle is not a private key.");
                        }

                    }
                    else
                    {
                        throw new Exception("Private key not found.");
                    }

                    // The public key is paired with the private key only by equal CKA_ID, read
                    // again from the private key handle.
                    var publicKeyAttributes = new List<IObjectAttribute>
                    {
                       session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                       session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, session.GetAttributeValue(privateKeyHandle, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray())
                    };
                    foundObjects = session.FindAllObjects(publicKeyAttributes);
                    IObjectHandle publicKeyHandle = null;
                    if (foundObjects.Count > 0)
                    {
                        publicKeyHandle = foundObjects[0]; // Get public key handle
                    }
                    else
                    {
                        throw new Exception("Public key not found.");
                    }

                    // Unlike GetSessionAndPrivateKeyHandle, this fails when the private key has no
                    // public key with the same id, even though the private key was found.
                    return (session, privateKeyHandle, publicKeyHandle, isPrivateKey);
                }
                catch (Exception)
                {
                    // Ensure logout and session closure in case of an error
                    try
                    {
                        session.Logout();
                    }
                    catch (Exception)
                    {
                        // Ignore logout exceptions
                    }
                    session.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Find handle and session token for RSA 
            /// </summary>
            /// <param name="pkcs11LibraryPath"></param>
            /// <param name="pin"></param>
            /// <returns></returns>
            public static (ISession, IObjectHandle, IObjectHandle, bool) GetSessionAndKeyHandles(string pkcs11LibraryPath, string pin)
            {
                var factories = new Pkcs11InteropFactories();
                var slot = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded).GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                {
                    throw new Exception("No slot found.");
                }

                // Read-write session, with the same logout-then-login order as
                // GetSessionAndKeyHandles1.
                var session = slot.OpenSession(SessionType.ReadWrite);
                try
                {

                    try
                    {
                        session.Logout(); // Ensure the session is logged out before login
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Logout failed (may not be logged in): " + ex.Message);
                    }

                    // Login comes after the logout attempt, so it runs from a public state whether
                    // or not another session had logged in.
                    session.Login(CKU.CKU_USER, pin);

                    // Find all private keys with CKA_SIGN = true
                    var privateKeyAttributes = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true)
                    };

                    // Narrows the search to private keys marked for signing, so keys allowed only
                    // to decrypt or unwrap are skipped.
                    var foundPrivateKeys = session.FindAllObjects(privateKeyAttributes);
                    if (foundPrivateKeys.Count == 0)
                    {
                        throw new Exception("Private key not found in HSM!");
                    }

                    var privateKeyHandle = foundPrivateKeys[0];
                    // Attributes come back in request order, so index 2 below is CKA_ID.
                    var privateKeyAttributeValues = session.GetAttributeValue(privateKeyHandle, new List<CKA> { CKA.CKA_CLASS, CKA.CKA_SIGN, CKA.CKA_ID });

                    // Verify the private key is valid
                    var isValidPrivateKey = privateKeyAttributeValues.Any(attr => attr.GetValueAsUlong() == (ulong)CKO.CKO_PRIVATE_KEY);

                    if (!isValidPrivateKey)
                    {
                        throw new Exception("The found handle is not a private key.");
                    }
                    Console.WriteLine("Private key found and verified.");

                    // Find the corresponding public key using the CKA_ID attribute
                    var publicKeyAttributes = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, privateKeyAttributeValues[2].GetValueAsByteArray())
                    };

                    // The public key must carry the same CKA_ID bytes as the chosen signing key;
                    // label is not compared here.
                    var foundPublicKeys = session.FindAllObjects(publicKeyAttributes);
                    if (foundPublicKeys.Count == 0)
                    {
                        throw new Exception("Public key not found in HSM!");
                    }

                    var publicKeyHandle = foundPublicKeys[0];
                    Console.WriteLine("Public key found and verified.");

                    // The flag is always true here, because a false check throws before this
                    // point.
                    return (session, privateKeyHandle, publicKeyHandle, isValidPrivateKey);
                }
                catch (Exception)
                {
                    // Ensure logout and session closure in case of an error
                    try
                    {
                        session.Logout();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error logging out: " + ex.Message);
                    }
                    session.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Find session and handle based on the encoded certificate value. 
            /// Sign cert attribute contains encoded values.
            /// </summary>
            /// <param name="pkcs11LibraryPath"></param>
            /// <param name="pin"></param>
            /// <param name="cert"></param>
            /// <returns></returns>
            /// <exception cref="Exception"></exception>
            public static (ISession, IObjectHandle, IObjectHandle) GetSessionAndKeyHandlesByCertificate(string pkcs11LibraryPath, string pin, X509Certificate2 cert)
            {
                var factories = new Pkcs11InteropFactories();
                var slot = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded)
                                                         .GetSlotList(SlotsType.WithTokenPresent)
                                                         .FirstOrDefault();
                if (slot == null)
                {
                    throw new Exception("No slot with token found.");
                }

                // Read-write session, followed by the same logout-then-login order used by the
                // other helpers.
                var session = slot.OpenSession(SessionType.ReadWrite);
                try
                {
                    try
                    {
                        session.Logout();
                    }
                    catch
                    {
                    }
                    // Logout errors are ignored above, so a session that was not logged in goes
                    // straight to this login.
                    session.Login(CKU.CKU_USER, pin);

                    // Find all certificates in the token
                    var certAttributes = new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
                    var foundCertificates = session.FindAllObjects(certAttributes);

                    if (foundCertificates.Count == 0)
                    {
                        throw new Exception("No certificates found on token.");
                    }

                    byte[] cka_id = null;

                    // Iterate through certificates and find the one that matches the provided certificate
                    foreach (var certHandle in foundCertificates)
                    {
                        // Index 0 is the raw certificate bytes and index 1 the id, following the
                        // order of the request list.
                        var attributes = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                        // A certificate object that does not decode throws here, and the whole
                        // method fails instead of skipping it.
                        var tokenCert = new X509Certificate2(attributes[0].GetValueAsByteArray());

                        // Thumbprint is the SHA-1 hash of the encoded certificate, so the match
                        // needs byte-identical certificates, not just equal names.
                        if (tokenCert.Thumbprint == cert.Thumbprint)
                        {
                            // The first matching certificate's id is the link used for both key
                            // searches below.
                            cka_id = attributes[1].GetValueAsByteArray();
                            break;
                        }
                    }

                    // Stays null when the loop finished without a thumbprint match.
                    if (cka_id == null)
                    {
                        throw new Exception("Matching certificate not found on token.");
                    }

                    // Find the corresponding private key
                    var privateKeyAttributes = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, cka_id)
                    };

                    // Keys are matched by class and the certificate's id only, not by label.
                    var foundPrivateKeys = session.FindAllObjects(privateKeyAttributes);
                    if (foundPrivateKeys.Count == 0)
                    {
                        throw new Exception("Matching private key not found.");
                    }

                    var privateKey = foundPrivateKeys[0];

                    // Find the corresponding public key
                    var publicKeyAttributes = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, cka_id)
                    };

                    var foundPublicKeys = session.FindAllObjects(publicKeyAttributes);
                    if (foundPublicKeys.Count == 0)
                    {
                        throw new Exception("Matching public key not found.");
                    }

                    var publicKey = foundPublicKeys[0];
                    // Returns both handles with the logged-in session; per the class summary, the
                    // caller logs out and closes it.
                    return (session, privateKey, publicKey);
                }
                catch
                {
                    try
                    {
                        session.Logout();
                    }
                    catch
                    {
                    }
                    session.Dispose();
                    throw;
                }
            }
        }
    }
}
