/*
 * Signs an XML document with XAdES qualifying properties. signEracun loads the text and builds
 * QualifyingProperties holding the signing time, the certificate's SHA-1 digest and its issuer and
 * serial, then embeds them as an Object in the signature. Two references are signed, the element
 * with Id "data" and the SignedProperties block, using the certificate's private key. The
 * Signature element is appended to the root and verified, and the whole document is returned as
 * text.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

using TestProject1;
namespace pkiCommand
{
    class xmlsigning
    {
        /// <summary>
        /// The certificate must hold its private key, and the document must contain an element with
        /// Id "data".
        /// </summary>
        public string signEracun(string xml, X509Certificate2 certificate)
        {
           XmlDocument myxml = new XmlDocument();

           // Whitespace-only nodes are dropped on load, so the returned text is not laid out as
           // the input was.
           myxml.PreserveWhitespace = false;
           myxml.LoadXml(xml);
            XAdESSignedXml XAdES = new XAdESSignedXml(myxml);
            XAdES.Signature.Id = "SignatureId";
            XmlElement QualifyingProperties, SignedProperties;
            var xadesNamespace = "http://uri.etsi.org/01903/v1.1.1#";
            QualifyingProperties = myxml.CreateElement("xds", "QualifyingProperties", xadesNamespace);
            // Target points back at the Signature Id set above, tying these properties to that
            // signature.
            QualifyingProperties.SetAttribute("Target", "#SignatureId");



            SignedProperties = myxml.CreateElement("xds", "SignedProperties", xadesNamespace);
            // This Id is the one reference3 targets, so this block's content is covered by the
            // signature.
            SignedProperties.SetAttribute("Id", "SignedPropertiesId");

            XmlElement SignedSignatureProperties = myxml.CreateElement("xds", "SignedSignatureProperties", xadesNamespace);

            XmlElement SigningTime = myxml.CreateElement("xds", "SigningTime", xadesNamespace);

            // UTC with invariant culture gives the same layout on any locale: milliseconds and a
            // trailing Z.
            SigningTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            SignedSignatureProperties.AppendChild(SigningTime);

            XmlElement SigningCertificate = myxml.CreateElement("xds", "SigningCertificate", xadesNamespace);

            XmlElement Cert = myxml.CreateElement("xds", "Cert", xadesNamespace);

            XmlElement CertDigest = myxml.CreateElement("xds", "CertDigest", xadesNamespace);

            SHA1CryptoServiceProvider SHA1 = new SHA1CryptoServiceProvider();
            // The digest covers the certificate's DER bytes and is written as base64 in
            // DigestValue.
            byte[] hash = SHA1.ComputeHash(certificate.RawData);

            XmlElement DigestMethod = myxml.CreateElement("xds", "DigestMethod", xadesNamespace);
            DigestMethod.SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1");

            XmlElement DigestValue = myxml.CreateElement("xds", "DigestValue", xadesNamespace);
            DigestValue.InnerText = Convert.ToBase64String(hash);
            CertDigest.AppendChild(DigestMethod);
            CertDigest.AppendChild(DigestValue);
            Cert.AppendChild(CertDigest);

            XmlElement IssuerSerial = myxml.CreateElement("xds", "IssuerSerial", xadesNamespace);

            XmlElement X509IssuerName = myxml.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");

            X509IssuerName.InnerText = certificate.IssuerName.Name;
            XmlElement X509SerialNumber = myxml.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // SerialNumber is a hex string and is written in decimal. For example "0A1F" becomes
            // 2591.
            X509SerialNumber.InnerText = new Org.BouncyCastle.Math.BigInteger(certificate.SerialNumber, 16).ToString();

            IssuerSerial.AppendChild(X509IssuerName);
            IssuerSerial.AppendChild(X509SerialNumber);
            Cert.AppendChild(IssuerSerial);
            SigningCertificate.AppendChild(Cert);
            SignedSignatureProperties.AppendChild(SigningCertificate);

            SignedProperties.AppendChild(SignedSignatureProperties);

            QualifyingProperties.AppendChild(SignedProperties);

            var dataObject = new System.Security.Cryptography.Xml.DataObject();
            // SelectNodes(".") returns a list holding just the element itself, so the Object wraps
            // QualifyingProperties directly.
            dataObject.Data = QualifyingProperties.SelectNodes(".");

            XAdES.AddObject(dataObject);

            XAdES.SigningKey = certificate.PrivateKey;

            KeyInfo keyInfo2 = new KeyInfo();
            // ExcludeRoot puts the certificate and its chain, minus the root, into KeyInfo.
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(certificate, X509IncludeOption.ExcludeRoot);
            keyInfo2.AddClause(keyInfoData);
            XAdES.KeyInfo = keyInfo2;
            System.Security.Cryptography.Xml.Reference reference2 = new System.Security.Cryptography.Xml.Reference();
            reference2.Type = "http://www.gzs.si/shemas/eslog/racun/1.5#Racun";

                // No transforms are added, so this reference digests the element with Id "data" as
                // found.
                reference2.Uri = "#data";

            XAdES.AddReference(reference2);

            // The signing time and certificate digest are signed through SignedProperties.
            System.Security.Cryptography.Xml.Reference reference3 = new System.Security.Cryptography.Xml.Reference("#SignedPropertiesId");
            reference3.Type = "http://uri.etsi.org/01903/v1.1.1#SignedProperties";
            XAdES.AddReference(reference3);

            // Compute the signature.
            XAdES.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = XAdES.GetXml();
            


            // Append the element to the XML document.
            myxml.DocumentElement.AppendChild(myxml.ImportNode(xmlDigitalSignature, true));
            // The check runs after the signature is inserted, so it covers the document in the
            // form that is returned. A failure throws rather than returning unsigned text.
            if (!XAdES.CheckSignature())
            {
                throw new CryptographicException("The computed signature does not verify.");
            }

            // The Signature element is now the root's last child.
            return myxml.OuterXml;
        }
    }
}
