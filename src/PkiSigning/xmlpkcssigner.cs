/*
 * Signs XML documents with an RSA private key on a PKCS#11 token and checks such signatures
 * against a public key on the token. Most signing entry points take a base64 XML payload from
 * pro.data and write the base64 signed document, a status and any error text back into pro. They
 * differ in how they build the Signature element: through SignedXml, through string templates, or
 * as a bare element with no namespace. The nested Pkcs11Rsa lets SignedXml-style code use the
 * token key as an RSA object, and Pkcs11SignedXml exposes the canonical SignedInfo bytes to be
 * signed. Each signing or verifying method gets its own session and releases it when done, so no
 * session state is shared between calls.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using static PKISigning.SigningSolution.GetCertificateByToken;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace PkiSigning
{
    /// <summary>
    /// Holds only static methods and two nested helper types; it keeps no fields, so calls do not
    /// depend on one another's order.
    /// </summary>
    public class xmlpkcssigner
    {
        /// <summary>
        /// Returns the label of the first certificate object on the token whose parsed DER value
        /// has the same Thumbprint as cert; if none matches, it throws, so callers never get a null
        /// or empty label.
        /// </summary>
        public static string FindCertificateLabel(ISession session, X509Certificate2 cert)
        {
            // Filters by object class alone, so every certificate object the session can see is
            // returned and compared below.
            var certSearchAttr = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
            };

            // When two token certificates share a thumbprint, the one that FindAllObjects returns
            // first decides the label.
            var certs = session.FindAllObjects(certSearchAttr);
            foreach (var certHandle in certs)
            {
                // The attribute list comes back in request order, which is why index 0 is read as
                // the label and index 1 as the DER value.
                var attrs = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_VALUE });

                string label = attrs[0].GetValueAsString();
                byte[] certDer = attrs[1].GetValueAsByteArray();

                // A certificate object whose value does not parse makes this constructor throw,
                // which ends the whole search instead of skipping that object.
                var x509 = new X509Certificate2(certDer);

                // Both sides come from the same Thumbprint property, so they have the same hex
                // letter case and plain string equality is enough.
                if (x509.Thumbprint == cert.Thumbprint)
                {
                    return label;
                }
            }

            throw new Exception("Matching certificate label not found in HSM!");
        }
        /// <summary>
        /// Recomputes DigestValue for every reference in SignedInfo by running the whole document
        /// through that reference's transform chain and hashing the final output. It always starts
        /// from document and always uses SHA-256, whatever Uri or DigestMethod the reference
        /// carries.
        /// </summary>
        public static void BuildDigestedReferences(System.Security.Cryptography.Xml.SignedXml signedXml, XmlDocument document)
        {
            // Loop through each reference
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                // Retrieve the reference's transforms
                object input = document;
                // Execute each transform
                foreach (Transform transform in reference.TransformChain)
                {
                    // The output of each transform becomes the input of the next, so each
                    // transform must accept the type that the one before it produces.
                    transform.LoadInput(input);
                    // GetOutput() returns the transform's default output type, which is handled
                    // below as Stream, XmlDocument or XmlNodeList.
                    input = transform.GetOutput();
                }

                // Retrieve the reference's digest output
                Stream output;
                // Stream output, such as canonical C14N bytes, is hashed exactly as produced.
                if (input is Stream)
                {
                    output = (Stream)input;
                }
                else if (input is XmlDocument)
                {
                    // A document result is hashed as UTF-8 of OuterXml, which is serialized text
                    // and not a canonical form.
                    output = new MemoryStream(Encoding.UTF8.GetBytes(((XmlDocument)input).OuterXml));
                }
                else if (input is XmlNodeList)
                {
                    // Convert the XmlNodeList to a string
                    StringWriter stringWriter = new StringWriter();
                    // With OmitXmlDeclaration set, the hashed bytes are only the concatenated
                    // nodes, with no XML declaration in front.
                    XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings()
                    {
                        OmitXmlDeclaration = true,
                    });
                    // Nodes are written in list order, so the digest depends on the order the
                    // transform produced them in.
                    foreach (XmlNode node in (XmlNodeList)input)
                    {
                        // WriteTo writes each node with its whole subtree.
                        node.WriteTo(xmlWriter);
                    }
                    // Without this flush, text still buffered in the XmlWriter would be missing
                    // from stringWriter.ToString().
                    xmlWriter.Flush();

                    // The node list is hashed as UTF-8 of the text the XmlWriter produced.
                    output = new MemoryStream(Encoding.UTF8.GetBytes(stringWriter.ToString()));
                }
                else
                {
                    // Throwing here leaves DigestValue already replaced on the references handled
                    // earlier in the loop.
                    throw new Exception("Unsupported transform input type.");
                }

                // Update the reference's digest value
                if (output.CanSeek) output.Position = 0;

                // The hash covers the stream from its current position to the end, and the value
                // stored here is what SignedInfo then serializes.
                reference.DigestValue = SHA256.Create().ComputeHash(output);
            }
        }
        /// <summary>
        /// Builds a standard enveloped XML-DSig signature by hand. It sets the reference digest
        /// from ComputeDigest, canonicalizes SignedInfo, hashes it and signs it on the token
        /// through Pkcs11Rsa. It then writes the signature value into SignedXml and appends the
        /// resulting Signature to the root element.
        /// </summary>
        public static void SignXmltest(X509Certificate2 x509, ref pkiCommand.SignProperties pro)
        {
            // The document is filled inside the try, so a decoding or parsing failure ends in the
            // catch below.
            XmlDocument xmlDoc = new XmlDocument();
            // Declared outside the try so that finally can release the session; it stays null if
            // the helper throws before returning one.
            ISession session = null;

            // Every failure in the steps below is turned into fields on pro rather than rethrown.
            try
            {
                // These URIs are written into SignedInfo; the hashing and padding that
                // ComputeDigest and Pkcs11Rsa.SignHash actually perform must agree with them.
                const string signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                const string digestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

                // pro.data holds the document bytes in base64; bad base64 throws FormatException,
                // which the catch reports.
                using (var ms = new MemoryStream(Convert.FromBase64String(pro.data)))
                {
                    // Must be set before Load, so that whitespace text nodes are kept in both the
                    // digest and the returned document.
                    xmlDoc.PreserveWhitespace = true;
                    xmlDoc.Load(ms);
                }

                // The helper returns a tuple; the session and private key handle are kept and the
                // third element is discarded.
                IObjectHandle privateKey;
                (session, privateKey, _) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(
                    pkiCommand.pkisupport.sofilepath,
                    pkiCommand.pkisupport.pin,
                    x509);

                // No ComputeSignature call follows; SigningKey is read back and used directly, and
                // the subclass supplies the canonical SignedInfo bytes.
                var signedXml = new Pkcs11SignedXml(xmlDoc)
                {
                    SigningKey = new Pkcs11Rsa(session, privateKey),
                    SignedInfo = { SignatureMethod = signatureMethod, CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl }
                };

                // An empty URI makes the reference cover the whole document that the signature
                // will be placed in.
                var reference = new Reference("")
                {
                    DigestMethod = digestMethod
                };
                // The enveloped transform comes first so that a Signature element is left out
                // before exclusive C14N; ComputeDigest repeats the same two steps in the same
                // order.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                // Exclusive C14N produces the canonical bytes that the reference digest is
                // computed over.
                reference.AddTransform(new XmlDsigExcC14NTransform());
                // ComputeDigest's result is later written into this reference, reached as
                // SignedInfo.References[0]; that works because it is the only reference added.
                signedXml.AddReference(reference);

                // KeyInfo tells a verifier which certificate to check the signature against.
                var keyInfo = new KeyInfo();
                // Passing the certificate to the constructor places it in X509Data.
                var x509Data = new KeyInfoX509Data(x509);
                // X509SubjectName is added next to the certificate.
                x509Data.AddSubjectName(x509.Subject);
                // The X509Data clause is the only clause in KeyInfo.
                keyInfo.AddClause(x509Data);
                // Must be set before GetXml, so the emitted Signature includes the certificate
                // data.
                signedXml.KeyInfo = keyInfo;

                // Compute the digest of the document (excluding the Signature element)
                byte[] digestValue = ComputeDigest(xmlDoc, digestMethod);
                ((Reference)signedXml.SignedInfo.References[0]).DigestValue = digestValue;

                // Now compute the canonicalized SignedInfo bytes
                byte[] signedInfoBytes = signedXml.GetCanonicalizedSignedInfoBytes();

                // Hash them
                byte[] hashToSign = SHA256.Create().ComputeHash(signedInfoBytes);

                // Sign the hash
                var signature = ((Pkcs11Rsa)signedXml.SigningKey).SignHash(hashToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                // GetXml serializes the current SignedInfo, including the DigestValue set above,
                // so the emitted SignedInfo matches the bytes that were signed as long as nothing
                // changes in between.
                signedXml.Signature.SignatureValue = signature;
                // Get the XML representation of the signature and append it to the document
                XmlElement signatureXml = signedXml.GetXml();
                // ImportNode copies the signature into xmlDoc's owner document so AppendChild
                // accepts it; it becomes the root's last child, which the enveloped transform
                // removes on verification.
                xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signatureXml, true));

                // The result is UTF-8 of OuterXml in base64, the same wrapping as the input.
                pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.OuterXml));
                // Set only once the signed document is in pro.SignedData.
                pro.status = "ok";
            }

            catch (Exception ex) {
                // Only the message is written to the console; the stack trace is not kept.
                Console.WriteLine("SignXml Error: " + ex.Message);

                // Every failure in this method gets the same OT-02 code; only Error_Message tells
                // failures apart.
                pro.Error_code = "OT-02";
                pro.status = "failed";
                pro.Error_Message = ex.Message;
            }
            finally
            {
                // Runs on success and on failure; with a null session, both this call and Dispose
                // are skipped.
                session?.Logout();
                session?.Dispose();
            }
        }
        /// <summary>
        /// Works on a clone so the caller's document keeps any Signature it has. It removes the
        /// first ds:Signature, applies the enveloped transform and then exclusive C14N, and hashes
        /// the canonical stream. Only the SHA-256 URI is accepted, and that check runs after
        /// canonicalization.
        /// </summary>
        private static byte[] ComputeDigest(XmlDocument xmlDoc, string digestMethod)
        {
            // Clone the document to avoid modifying the original
            XmlDocument clonedDoc = (XmlDocument)xmlDoc.Clone();

            // Remove the Signature element if it exists (optional)
            var ns = new XmlNamespaceManager(clonedDoc.NameTable);
            // The XPath matches by namespace, so a Signature element outside the XML-DSig
            // namespace is not removed here.
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            // Only the first match in document order is removed; any further ones are left for the
            // enveloped transform.
            var sigNode = clonedDoc.SelectSingleNode("//ds:Signature", ns);
            if (sigNode != null)
                sigNode.ParentNode.RemoveChild(sigNode);

            // Apply Enveloped Signature Transform
            var envelopedTransform = new XmlDsigEnvelopedSignatureTransform();
            // The output of the enveloped transform is passed straight on as input to the C14N
            // transform.
            envelopedTransform.LoadInput(clonedDoc);
            var doc = envelopedTransform.GetOutput();

            // Apply exclusive C14N Transform to canonicalize
            var c14nTransform = new XmlDsigExcC14NTransform();
            c14nTransform.LoadInput(doc);
            // Asking for typeof(Stream) gets the canonical octets rather than a node set.
            Stream stream = (Stream)c14nTransform.GetOutput(typeof(Stream));

            // Compute the digest
            if (digestMethod == "http://www.w3.org/2001/04/xmlenc#sha256")
            {
                // ComputeHash reads the stream to its end; with SignXmltest's constant URI this
                // branch is always taken.
                return SHA256.Create().ComputeHash(stream);
            }
            else
                throw new NotSupportedException("Unsupported digest method: " + digestMethod);
        }
        /// <summary>
        /// Same hashing rule as the document overload, but applied to the single element given,
        /// with exclusive C14N and without the enveloped transform.
        /// </summary>
        private static byte[] ComputeDigest(XmlElement element, string digestMethod)
        {
            var c14nTransform = new XmlDsigExcC14NTransform();
            c14nTransform.LoadInput(element);
            // The using block disposes the canonical stream after hashing, including when the
            // digest method is rejected.
            using (Stream stream = (Stream)c14nTransform.GetOutput(typeof(Stream)))
            {
                if (digestMethod == "http://www.w3.org/2001/04/xmlenc#sha256")
                {
                    return SHA256.Create().ComputeHash(stream);
                }
                else
                    throw new NotSupportedException("Unsupported digest method: " + digestMethod);
            }
        }
        /// <summary>
        /// Adapts a token private key to the RSA API: signing and the raw private operation go to
        /// the token through the session and key handle, and no key material is held in the
        /// process. It does not own the session: disposing this object leaves the session open, and
        /// the caller must keep the session logged in while the key is used.
        /// </summary>
        public class Pkcs11Rsa : RSA
        {
            /// <summary>
            /// Used for every token call this class makes.
            /// </summary>
            private readonly ISession session;
            /// <summary>
            /// Valid only within the session it was found in.
            /// </summary>
            private readonly IObjectHandle privateKey;

            public Pkcs11Rsa(ISession session, IObjectHandle privateKey)
            {
                this.session = session;
                this.privateKey = privateKey;
            }

            /// <summary>
            /// Expects a hash that is already computed. It wraps the hash in a DigestInfo and signs
            /// it with CKM_RSA_PKCS, which applies PKCS#1 v1.5 padding but does no hashing. For
            /// example, the 32-byte SHA-256 hash from SignXmltest gets the prefix added and comes
            /// back as a signature as long as the key's modulus.
            /// </summary>
            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                // PSS and any padding other than PKCS#1 are rejected before any token call.
                if (padding != RSASignaturePadding.Pkcs1)
                    throw new NotSupportedException("Only PKCS1 padding is supported");

                // Constructing the DigestInfo for PKCS#1: SEQUENCE(DigestAlgorithmIdentifier, OCTET STRING)
                byte[] digestInfo = BuildDigestInfo(hash, hashAlgorithm);

                // Because this mechanism does not hash, the DigestInfo has to be built on the
                // host; otherwise verifiers expecting RSA-SHA256 would reject the signature.
                IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                // The hash length is not checked here, so the caller must pass a hash of the size
                // the algorithm implies.
                return session.Sign(mechanism, privateKey, digestInfo); // digestInfo is manually prepared
            }

            // SHA256 DigestInfo with manually computed hash
            private byte[] BuildDigestInfo(byte[] hash, HashAlgorithmName hashAlgorithm)
            {
                // Only SHA-256 has a prefix here; any other algorithm throws before the token is
                // called.
                if (hashAlgorithm == HashAlgorithmName.SHA256)
                {
                    // Fixed prefix bytes for the SHA-256 branch, kept as given.
                    byte[] sha256OID = new byte[]
                    {
                        0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
                    };
                    // Concat puts the prefix directly before the hash, so the result length is the
                    // prefix length plus the hash length.
                    return sha256OID.Concat(hash).ToArray();
                }
                throw new NotSupportedException("Only SHA256 is implemented.");
            }

            // Mono's PKCS#1 signature formatter pads the DigestInfo itself to the key's size and
            // asks the key for the raw RSA operation, which CKM_RSA_X_509 does on the token.
            public override int KeySize => session.GetAttributeValue(privateKey, new List<CKA> { CKA.CKA_MODULUS })[0].GetValueAsByteArray().Length * 8;

            /// <summary>
            /// Applies the private key to rgb exactly as given; CKM_RSA_X_509 adds no padding, so
            /// any padding must already be in rgb.
            /// </summary>
            public override byte[] DecryptValue(byte[] rgb) => session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_X_509), privateKey, rgb);

            /// <summary>
            /// Key parameters cannot be read through this class, so code that needs the public key,
            /// as SignXmlold does, must take it from the certificate.
            /// </summary>
            public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new NotSupportedException();
            public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
        }
        /// <summary>
        /// SignedXml subclass that exposes the exact SignedInfo bytes to be signed, so a caller can
        /// sign them on the token without calling ComputeSignature.
        /// </summary>
        public class Pkcs11SignedXml : SignedXml
        {
            public Pkcs11SignedXml(XmlDocument doc) : base(doc) { }

            /// <summary>
            /// Serializes SignedInfo, reloads it as a standalone document and returns its exclusive
            /// C14N form as bytes. CanonicalizationMethod is only checked for being set; exclusive
            /// C14N is used whatever it names.
            /// </summary>
            public byte[] GetCanonicalizedSignedInfoBytes()
            {
                if (string.IsNullOrEmpty(this.SignedInfo.CanonicalizationMethod))
                    throw new CryptographicException("Canonicalization method not set or invalid");

                // Exclusive canonicalization leaves out the namespaces that SignedInfo inherits
                // where it is appended, so canonicalizing it on its own gives the same bytes as a
                // verifier canonicalizing it in place. SignXmltest names this method in SignedInfo.
                XmlDsigExcC14NTransform c14nTransform = new XmlDsigExcC14NTransform();
                // Whitespace is preserved so the reloaded SignedInfo keeps exactly the text GetXml
                // produced.
                XmlDocument signedInfoDoc = new XmlDocument() { PreserveWhitespace = true };
                // Going through OuterXml makes SignedInfo the root of its own document, so
                // canonicalization sees only the namespaces declared on it.
                signedInfoDoc.LoadXml(this.SignedInfo.GetXml().OuterXml);
                c14nTransform.LoadInput(signedInfoDoc);

                using (Stream output = (Stream)c14nTransform.GetOutput(typeof(Stream)))
                using (MemoryStream ms = new MemoryStream())
                {
                    // The canonical stream is copied out in full before the using blocks dispose
                    // it.
                    output.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Signs the inclusive C14N form of the whole document with CKM_SHA256_RSA_PKCS, so the
        /// token does both the hashing and the padding. It then appends a Signature element with no
        /// namespace that holds the signature value and the certificate. The signature covers the
        /// document as it was before that element was added; VerifyXmlWithPkcs removes the element
        /// first for that reason.
        /// </summary>
        public static void SignXmlt6(X509Certificate2 x509, ref pkiCommand.SignProperties pro)
        {
            // Kept outside the try so that finally can log out and dispose.
            ISession session = null;
            try
            {
                // pro.data holds the XML bytes in base64; bad base64 is reported through the
                // catch.
                byte[] data = Convert.FromBase64String(pro.data);
                string dataxml = Encoding.UTF8.GetString(data);

                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                // LoadXml parses from the decoded text, and whitespace nodes are kept because
                // PreserveWhitespace is set.
                doc.LoadXml(dataxml);

                string canonicalXml;

                using (var stream = new MemoryStream())
                {
                    // Inclusive C14N, the same transform the verify methods apply.
                    XmlDsigC14NTransform canonTransform = new XmlDsigC14NTransform();
                    canonTransform.LoadInput(doc);
                    Stream canonical = (Stream)canonTransform.GetOutput(typeof(Stream));
                    // StreamReader decodes UTF-8 by default, which is the encoding C14N produces,
                    // so the string turns back into the canonical bytes below.
                    canonicalXml = new StreamReader(canonical).ReadToEnd();
                }

                // These bytes are what the token hashes and signs.
                byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonicalXml);

                IObjectHandle privateKey;
                (session, privateKey, _) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(
                    pkiCommand.pkisupport.sofilepath,
                    pkiCommand.pkisupport.pin,
                    x509);

                // Sign it using HSM
                IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                // The token hashes canonicalBytes with SHA-256 and signs the result; no hash is
                // computed on the host.
                byte[] signature = session.Sign(mechanism, privateKey, canonicalBytes);

                // Base64 text of the raw signature bytes, as stored in SignatureValue.
                string signatureBase64 = Convert.ToBase64String(signature);

                // CreateElement with a plain name gives elements in no namespace; the verify
                // methods find Signature by that name.
                XmlElement signatureElement = doc.CreateElement("Signature");
                XmlElement signatureValue = doc.CreateElement("SignatureValue");
                signatureValue.InnerText = signatureBase64;
                signatureElement.AppendChild(signatureValue);

                // KeyInfo holds only the certificate, with no subject name.
                XmlElement keyInfo = doc.CreateElement("KeyInfo");
                XmlElement x509Data = doc.CreateElement("X509Data");
                XmlElement x509CertElement = doc.CreateElement("X509Certificate");
                // RawData is the certificate's DER encoding, stored as base64 text.
                x509CertElement.InnerText = Convert.ToBase64String(x509.RawData);
                x509Data.AppendChild(x509CertElement);
                keyInfo.AppendChild(x509Data);
                signatureElement.AppendChild(keyInfo);

                // Appended after signing, so the signed bytes do not include it.
                doc.DocumentElement.AppendChild(signatureElement);

                // The signed document is returned as base64 of its UTF-8 text, the same wrapping
                // as the input.
                pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                // Known messages are matched by substring in this order and the first match wins;
                // any other message is passed through unchanged.
                if (ex.Message.Contains("Keyset does not exist"))
                {
                    pro.Error_Message = "Please re-install certificate in Personal tab";
                }
                else if (ex.Message.Contains("An internal error occurred."))
                {
                    pro.Error_Message = "User canceled the request";
                }
                else if (ex.Message.Contains("Signing key is not loaded"))
                {
                    pro.Error_Message = "Private key not found";
                }
                else
                {
                    pro.Error_Message = ex.Message;
                }
                // All failures share the OT-02 code.
                pro.Error_code = "OT-02";
                pro.status = "failed";
            }
            finally
            {
                // Runs on success and on failure; both calls are skipped when no session was
                // obtained.
                session?.Logout();
                session?.Dispose();
            }
        }
        /// <summary>
        /// Signs with the certificate's key on the token. KeyInfo carries both the certificate and
        /// its public key's RSAKeyValue.
        /// </summary>
        public static void SignXmlold(X509Certificate2 x509, ref pkiCommand.SignProperties pro)
        {
            // PreserveWhitespace is left at its default of false, so whitespace-only text nodes
            // are dropped before digesting and in the output.
            XmlDocument xmlDoc = new XmlDocument();

            // Every failure, including session setup, is reported through pro in the catch below.
            try
            {
                // These URIs are passed to SignedXml, which picks the digest and signature
                // algorithms from them.
                const string signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                const string digestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(pro.data)))
                {
                    // Load reads the bytes directly, so the document's own encoding declaration
                    // applies.
                    xmlDoc.Load(ms);
                }
                // Returns the session and key handle; the third tuple element is discarded.
                var (session, privateKey, _) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(
                    pkiCommand.pkisupport.sofilepath,
                    pkiCommand.pkisupport.pin,
                    x509);
                // The session is disposed when the block ends, on success or failure; the inner
                // rsaKey is disposed first.
                using (session)
                using (RSA rsaKey = new Pkcs11Rsa(session, privateKey))
                {
                    // CanonicalizationMethod is left at SignedXml's default; ComputeSignature
                    // below does the digesting and the signing, which reaches the token through
                    // the Pkcs11Rsa overrides.
                    var signedXml = new SignedXml(xmlDoc) { SigningKey = rsaKey, SignedInfo = { SignatureMethod = signatureMethod } };
                    // The Id is "pki-solution" followed by six digits from the local date, so
                    // signatures made on the same day share the same Id.
                    signedXml.Signature.Id = "pki-solution" + DateTime.Now.ToString("ddMMyy");
                    // Transformations
                    var transform = new XmlDsigEnvelopedSignatureTransform();
                    // Exclusive C14N is added to the reference after the enveloped transform.
                    var transformExc = new XmlDsigExcC14NTransform();


                    // An empty URI makes the reference cover the whole document.
                    var reference = new Reference { Uri = "" };
                    // Transforms run in the order they are added: enveloped first, then exclusive
                    // C14N.
                    reference.AddTransform(transform);
                    reference.AddTransform(transformExc);
                    // The digest algorithm is set as a URI on the reference.
                    reference.DigestMethod = digestMethod;
                    // This is the only reference, so the signature covers exactly the whole
                    // document.
                    signedXml.AddReference(reference);

                    // Key Info
                    var keyInfo = new KeyInfo();
                    // Holds both the subject name and the certificate.
                    var x509Data = new KeyInfoX509Data();
                    // Adds X509SubjectName taken from the certificate's subject.
                    x509Data.AddSubjectName(x509.Subject);
                    // Adds X509Certificate with the certificate itself.
                    x509Data.AddCertificate(x509);
                    // X509Data is the first KeyInfo clause; RSAKeyValue follows it.
                    keyInfo.AddClause(x509Data);

                    // Convert MicrosoftRSA to .NET RSA
                    RSAParameters rsaParams = x509.GetRSAPublicKey().ExportParameters(false);
                    // The public parameters are copied into a software RSA because Pkcs11Rsa
                    // cannot export them, and RSAKeyValue needs them to serialize.
                    var standardRsa = RSA.Create();
                    // Only public parameters are imported, since ExportParameters(false) was used.
                    standardRsa.ImportParameters(rsaParams);

                    // Add RSAKeyValue alongside the certificate data
                    keyInfo.AddClause(new RSAKeyValue(standardRsa));
                    // Must be set before ComputeSignature so that KeyInfo is part of the Signature
                    // that GetXml returns.
                    signedXml.KeyInfo = keyInfo;
                    // Computes the reference digest, canonicalizes SignedInfo and signs it using
                    // SigningKey.
                    signedXml.ComputeSignature();

                    var signature = signedXml.GetXml();
                    // ImportNode copies the signature into xmlDoc before it is appended as the
                    // root's last child.
                    xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signature, true));
                    // The result is base64 of the signed document's UTF-8 text.
                    pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.OuterXml));
                    pro.status = "ok";
                }
            }

            catch (Exception ex)
            {
                // Same message mapping as SignXmlt6, with slightly different user text; there is
                // no finally, because the using block has already released the session.
                if (ex.Message.Contains("Keyset does not exist"))
                {
                    pro.Error_Message = "Please re-install certificate in Personal tab";
                }
                else if (ex.Message.Contains("An internal error occurred."))
                {
                    pro.Error_Message = "User cancel the request";
                }
                else if (ex.Message.Contains("Signing key is not loaded"))
                {
                    pro.Error_Message = "Private key not found";
                }
                else
                {
                    pro.Error_Message = ex.Message;
                }
                // Failures share the OT-02 code, as in the other signing methods.
                pro.Error_code = "OT-02";
                pro.status = "failed";
            }
        }

        /// <summary>
        /// Builds the SignedInfo as a string template with inclusive C14N on the reference and
        /// exclusive C14N on SignedInfo, which leaves out the namespaces SignedInfo inherits where
        /// it is appended, so its standalone canonical form is the one verifiers see. The token hashes and signs the canonical SignedInfo, and the Signature is
        /// assembled as text. Any failure is reported only in pro.status as "error: " plus the
        /// message.
        /// </summary>
        public static void SignXmlWithHSM(X509Certificate2 x509, ref pkiCommand.SignProperties pro)
        {
            // Stays null if the helper throws, so finally then skips Logout and Dispose.
            ISession session = null;
            try
            {
                IObjectHandle privateKey;
                (session, privateKey, _) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(
                    pkiCommand.pkisupport.sofilepath,
                    pkiCommand.pkisupport.pin,
                    x509);

                byte[] data = Convert.FromBase64String(pro.data);
                string rawXml = Encoding.UTF8.GetString(data);
                // Resolved before signing; the certificate placed in KeyInfo is later looked up
                // again by this label.
                string label = FindCertificateLabel(session, x509);

                // === Build document
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                // Whitespace nodes are kept because the digest below is computed over this
                // document.
                doc.LoadXml(rawXml);

                // === Create SignedInfo XML template
                string signedInfoXml =
                    "<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\">" +
                    "<CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                    "<SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\" />" +
                    "<Reference URI=\"\">" +
                    "<Transforms>" +
                    "<Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" />" +
                    "<Transform Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                    "</Transforms>" +
                    "<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\" />" +
                    "<DigestValue>#DIGESTVALUE#</DigestValue>" +
                    "</Reference>" +
                    "</SignedInfo>";

                // === Apply transform BEFORE digest
                XmlDocument docToCanonicalize = new XmlDocument();
                // A second copy of the document, reparsed from doc's text.
                docToCanonicalize.PreserveWhitespace = true;
                docToCanonicalize.LoadXml(doc.OuterXml); // Clean copy

                XmlNamespaceManager nsManager = new XmlNamespaceManager(docToCanonicalize.NameTable);
                nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");


                // The transform is loaded with doc, the document that the Signature is finally
                // appended to.
                var envelopedTransform = new XmlDsigEnvelopedSignatureTransform();
                envelopedTransform.LoadInput(doc);

                // Inclusive C14N here matches the second Transform URI in the template; the two
                // must agree or verifiers compute a different digest.
                var c14nTransform = new XmlDsigC14NTransform();
                // The enveloped transform's output feeds the C14N transform directly.
                c14nTransform.LoadInput(envelopedTransform.GetOutput());

                Stream chain = (Stream)c14nTransform.GetOutput(typeof(Stream));
                // The digest is base64 text, because it is placed straight into the template
                // string.
                string digestValue = Convert.ToBase64String(SHA256.Create().ComputeHash(chain));
                // Replace fills every placeholder occurrence; the template has exactly one.
                string signedInfoCanon = signedInfoXml.Replace("#DIGESTVALUE#", digestValue);

                // === Canonicalize SignedInfo
                XmlDocument signedInfoDoc = new XmlDocument();
                signedInfoDoc.PreserveWhitespace = true;
                // Parsing the filled template gives a standalone SignedInfo whose only namespace
                // is the one it declares.
                signedInfoDoc.LoadXml(signedInfoCanon);

                // Exclusive C14N here matches the CanonicalizationMethod named in the template.
                XmlDsigExcC14NTransform signedInfoC14n = new XmlDsigExcC14NTransform();
                signedInfoC14n.LoadInput(signedInfoDoc);

                // The canonical SignedInfo octets are read into memory to pass to the token.
                byte[] finalBytes = ReadStream((Stream)signedInfoC14n.GetOutput(typeof(Stream)));

                // === Sign
                var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                // The token hashes finalBytes with SHA-256 and signs with PKCS#1 v1.5, which
                // matches rsa-sha256 in the template.
                byte[] signature = session.Sign(mechanism, privateKey, finalBytes);

                // === Look up certificate on token
                List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                };

                // Certificates are matched by both label and class; if several share the label,
                // the first one returned is used.
                List<IObjectHandle> certObjects = session.FindAllObjects(searchTemplate);

                // An empty result stops signing before any output is written.
                if (certObjects.Count == 0)
                    throw new Exception("Certificate not found on token.");

                // Only the DER value is read; it supplies both the subject name and the
                // certificate text.
                List<IObjectAttribute> certAttributes = session.GetAttributeValue(certObjects[0], new List<CKA> { CKA.CKA_VALUE });
                byte[] certBytes = certAttributes[0].GetValueAsByteArray();
                // Parsed only to read the subject name.
                var keyCert = new X509Certificate2(certBytes);

                // === Output signed XML
                string fullSignedXml = "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">" +
                                       signedInfoCanon +
                                       "<SignatureValue>" + Convert.ToBase64String(signature) + "</SignatureValue>" +
                                       "<KeyInfo><X509Data><X509SubjectName>" + System.Security.SecurityElement.Escape(keyCert.Subject) + "</X509SubjectName>" +
                                       "<X509Certificate>" + Convert.ToBase64String(certBytes) + "</X509Certificate></X509Data></KeyInfo>" +
                                       "</Signature>";

                // The fragment turns the text into nodes in doc's context.
                XmlDocumentFragment fragment = doc.CreateDocumentFragment();
                fragment.InnerXml = fullSignedXml;
                // The imported copy becomes the root's last child, which is where the enveloped
                // transform expects it.
                doc.DocumentElement.AppendChild(doc.ImportNode(fragment, true));

                // The result is base64 of the signed document's UTF-8 text.
                pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                // On failure only status is set, as "error: " plus the message; Error_code and
                // Error_Message are left untouched.
                pro.status = "error: " + ex.Message;
            }
            finally
            {
                // Runs on success and on failure; skipped when no session was obtained.
                session?.Logout();
                session?.Dispose();
            }
        }



        /// <summary>
        /// Copies everything from the current position to the end of input into an array; input
        /// itself is left open.
        /// </summary>
        private static byte[] ReadStream(Stream input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Loads a file, signs its inclusive C14N form on the token with the private key whose
        /// label matches keyLabel, and appends a bare Signature element holding only
        /// SignatureValue. It returns the changed document and does not save it; errors propagate
        /// as exceptions.
        /// </summary>
        public static XmlDocument SignXmlWithPkcs( string xmlPath, string pkcs11LibraryPath, string pin, string keyLabel)
        {

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            // Whitespace nodes are kept because they are part of the canonical bytes that get
            // signed.
            doc.Load(xmlPath);

            // Canonicalize the XML
            string canonicalXml;
            using (var stream = new MemoryStream())
            {
                // Inclusive C14N, the same transform VerifyXmlWithPkcs applies.
                XmlDsigC14NTransform canonTransform = new XmlDsigC14NTransform();
                canonTransform.LoadInput(doc);
                Stream canonical = (Stream)canonTransform.GetOutput(typeof(Stream));
                // StreamReader decodes UTF-8 by default, which is the encoding C14N produces.
                canonicalXml = new StreamReader(canonical).ReadToEnd();
            }

            // Get the canonicalized bytes
            byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonicalXml);

            // Load HSM library
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            byte[] signature;

            // The library is loaded for this call only and unloaded when the using block ends.
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded))
            {
                // Uses the first slot that has a token; with several tokens, the slot list order
                // decides which one is used.
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null) throw new Exception("No slot with token found");

                // The session is disposed before the library, in reverse order of the using
                // blocks.
                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    // Logout before Login clears any login state left on the token from another
                    // session of this application. It fails when no one is logged in.
                    try
                    {
                        session.Logout();
                    }
                    catch
                    {
                    }
                    // A wrong PIN throws here; the using blocks still dispose the session and
                    // unload the library.
                    session.Login(CKU.CKU_USER, pin);

                    // Find the private key by label
                    var privateKeyTemplate = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
                };

                    // Private keys are matched by both label and class; if several match, the
                    // first one is used.
                    var foundKeys = session.FindAllObjects(privateKeyTemplate);
                    if (foundKeys.Count == 0)
                        throw new Exception("Private key not found in HSM");

                    IMechanism signMechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                    // The token hashes canonicalBytes with SHA-256 and applies PKCS#1 v1.5.
                    signature = session.Sign(signMechanism, foundKeys[0], canonicalBytes);
                    // Skipped if Sign throws; in that case only Dispose runs.
                    session.Logout();
                }
            }

            // Convert and insert signature into XML (basic signature element only)
            string signatureBase64 = Convert.ToBase64String(signature);

            // CreateElement with a plain name gives elements in no namespace, which is what the
            // verify methods look up.
            XmlElement signatureElement = doc.CreateElement("Signature");
            XmlElement signatureValue = doc.CreateElement("SignatureValue");
            signatureValue.InnerText = signatureBase64;
            signatureElement.AppendChild(signatureValue);
            // Appended after signing, so the signature does not cover it; the verify methods
            // remove it before recomputing.
            doc.DocumentElement.AppendChild(signatureElement);

            return doc;
        }
        /// <summary>
        /// Changes the caller's document: the first Signature element is removed for good. The rest
        /// is canonicalized with inclusive C14N and checked on the token with the public key whose
        /// label matches keyLabel. Missing elements or keys throw; a signature that does not match
        /// returns false.
        /// </summary>
        public static bool VerifyXmlWithPkcs(XmlDocument xmlDoc, string pkcs11LibraryPath, string keyLabel, string pin)
        {
            // Set on the already loaded document before its Signature is removed.
            xmlDoc.PreserveWhitespace = true;

            // Extract the <Signature> node
            XmlNode signatureNode = xmlDoc.GetElementsByTagName("Signature").Cast<XmlNode>().FirstOrDefault();
            if (signatureNode == null)
                throw new Exception("<Signature> element not found in XML");

            // The indexer returns the first child element with this name, or null when there is
            // none.
            XmlElement sigValueElem = signatureNode["SignatureValue"];
            if (sigValueElem == null)
                throw new Exception("<SignatureValue> element not found in Signature");

            // A SignatureValue that is not base64 throws FormatException before the token is used.
            byte[] signatureBytes = Convert.FromBase64String(sigValueElem.InnerText);

            // Remove the <Signature> node before canonicalization
            signatureNode.ParentNode.RemoveChild(signatureNode);

            // Canonicalize the rest of the XML (same as used in HSM signing)
            string canonicalXml;
            using (var stream = new MemoryStream())
            {
                // Must match the transform used when signing; SignXmlWithPkcs and SignXmlt6 both
                // use inclusive C14N.
                XmlDsigC14NTransform canonTransform = new XmlDsigC14NTransform();
                canonTransform.LoadInput(xmlDoc);
                Stream canonical = (Stream)canonTransform.GetOutput(typeof(Stream));
                canonicalXml = new StreamReader(canonical).ReadToEnd();
            }

            // These bytes are what the token hashes and checks against signatureBytes.
            byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonicalXml);

            // Load HSM library and find public key
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            // The library is loaded for this call and unloaded when the using block ends.
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded))
            {
                // The first slot with a token is used, as in SignXmlWithPkcs.
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                    throw new Exception("No slot with token found");

                // Verifying needs only a read-only session.
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    // Logs in directly, without clearing an existing login first.
                    session.Login(CKU.CKU_USER, pin);

                    var pubKeyTemplate = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY)
                };

                    // Public keys are matched by both label and class; if several match, the first
                    // one is used.
                    var foundKeys = session.FindAllObjects(pubKeyTemplate);
                    if (foundKeys.Count == 0)
                        throw new Exception("Public key not found in HSM");

                    IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                    bool isValid = false;
                    // The token hashes canonicalBytes with SHA-256 and reports the outcome through
                    // isValid.
                    session.Verify(mechanism, foundKeys[0], canonicalBytes, signatureBytes, out isValid);

                    // Skipped if Verify throws; in that case only Dispose runs.
                    session.Logout();
                    return isValid;
                }
            }
        }
        /// <summary>
        /// Same check as the XmlDocument overload, but it loads the file itself, so no caller-held
        /// document is changed, and it clears any login before logging in.
        /// </summary>
        public static bool VerifyXmlWithPkcs( string signedXmlPath, string pkcs11LibraryPath, string keyLabel, string pin)
        {
            // Load the signed XML
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true;
            // Whitespace nodes are kept so the canonical bytes match the ones that were signed.
            xmlDoc.Load(signedXmlPath);

            // Extract <SignatureValue>
            XmlNode signatureNode = xmlDoc.GetElementsByTagName("Signature").Cast<XmlNode>().FirstOrDefault();
            if (signatureNode == null)
                throw new Exception("<Signature> element not found in XML");

            XmlElement sigValueElem = signatureNode["SignatureValue"];
            if (sigValueElem == null)
                throw new Exception("<SignatureValue> element not found in Signature");

            // The signature bytes are read before the element is removed.
            byte[] signatureBytes = Convert.FromBase64String(sigValueElem.InnerText);

            // Remove <Signature> node before canonicalization
            signatureNode.ParentNode.RemoveChild(signatureNode);

            // Canonicalize (same as HSM signing)
            string canonicalXml;
            using (var stream = new MemoryStream())
            {
                // Inclusive C14N, the same transform the signing methods use.
                XmlDsigC14NTransform canonTransform = new XmlDsigC14NTransform();
                canonTransform.LoadInput(xmlDoc);
                Stream canonical = (Stream)canonTransform.GetOutput(typeof(Stream));
                canonicalXml = new StreamReader(canonical).ReadToEnd();
            }

            byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonicalXml);

            // Load HSM and find public key
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            // The library is loaded for this call and unloaded when the using block ends.
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded))
            {
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                    throw new Exception("No slot with token found");

                // A read-only session is enough for verifying.
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    // Clears any existing login state before logging in with the PIN. It fails
                    // when no one is logged in.
                    try
                    {
                        session.Logout();
                    }
                    catch
                    {
                    }
                    // Logs in with the user PIN after clearing any existing login.
                    session.Login(CKU.CKU_USER, pin);

                    var pubKeyTemplate = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY)
                };

                    // If several public keys share the label, the first one returned is used.
                    var foundKeys = session.FindAllObjects(pubKeyTemplate);
                    if (foundKeys.Count == 0)
                        throw new Exception("Public key not found in HSM");

                    IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                    bool isValid = false;
                    // The outcome comes back through isValid, and that value is what the method
                    // returns.
                    session.Verify(mechanism, foundKeys[0], canonicalBytes, signatureBytes, out isValid);

                    // Skipped if Verify throws; in that case only Dispose runs.
                    session.Logout();
                    return isValid;
                }
            }
        }

    }
}
