/*
 * Sends one command to the signing service over HTTP: Post encrypts the parameter XML, wraps it
 * with the token and command in a request envelope, posts it and extracts the response payload.
 * Encryption uses a fresh AES-256 key per call, and that key is encrypted with the RSA public key
 * of enc.cer under SystemInfo.CacheDir. Each stage passes failures along as strings beginning with
 * "failed:", and later stages return such strings unchanged. Init must run with IsBeta set to
 * "true" or "false" for a token and URL to be chosen.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PkiWinApi
{
    public class API
    {
        public static string AppName { get; internal set; }
        string Token = "";
        public string Key = "";
        public string IsBeta = "";
        string PostXmlUrl = "";
        string PostImageUrl = "";
        string PostFileUrl = "";
        string PostAudioUrl = "";
        public static string ExeVer = "1.0.3";
        public static string CacheDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Browser Signing Solution/";
        public API()
        {
            Init();
        }
        public API(string isbeta, string _key)
        {
            IsBeta = isbeta;
            Key = _key;
            Init();
        }
        /// <summary>
        /// Any other IsBeta value, including the empty default, leaves Token and PostXmlUrl as they
        /// were, so the parameterless constructor sets nothing. Post calls Init again, so an IsBeta
        /// assigned after construction still takes effect.
        /// </summary>
        void Init()
        {
            switch (IsBeta)
            {
                case "true":
                    Token = "YOUR_API_TOKEN";
                    PostXmlUrl = "https://beta.signing-service.example/op/api/v2.0/postxml";
                    break;
                case "false":
                    Token = "YOUR_API_TOKEN";
                    PostXmlUrl = "https://www.signing-service.example/op/api/v2.0/postxml";
                    break;
            }
        }
        public string Post(XElement XEparameter, string command)
        {
            string resp = "";
            try
            {
                Init();
                string requestxml = GetRequestXml(XEparameter, command);
                // A failure text from encryption skips the network call and goes to Resolve, which
                // returns it unchanged.
                resp = requestxml.StartsWith("failed:") ? requestxml : PostXml(requestxml);
                resp = Resolve(resp);
            }
            catch (Exception ex)
            {
                resp = "failed:" + ex.Message;
            }
            return resp;
        }
        string GetRequestXml(XElement XEparameter, string command)
        {
            string enctext = EncryptText(XEparameter.ToString());
            if (enctext.StartsWith("failed:"))
            {
                return enctext;
            }

            // The token sits inside a CDATA section; the command and the Base64 ciphertext are
            // inserted as text between their tags.
            string data = @"<request>
                    <auth>
                    <token><![CDATA["+ Token +@"]]></token>
                    <command>"+command+@"</command>
                    </auth>
                    <parameter>
                    " + enctext + @"
                    </parameter>
                </request>
                        ";
            return data;
        }

        string Resolve(string RespXml)
        {
            try
            {
                if (RespXml.StartsWith("failed:"))
                {
                    return RespXml;
                }
                XElement xEresponse = XElement.Parse(RespXml);
                if (xEresponse.Element("error") != null)
                {
                    return "failed:" + xEresponse.Element("error").Value;
                }
                // Only the first child element of responsedata is returned, as XML text; a missing
                // responsedata, or one with no children, throws, and the catch turns that into
                // "failed:" plus the message.
                return xEresponse.Element("responsedata").Elements().First().ToString();
            }
            catch (Exception ex)
            {

                return "failed:" + ex.Message;
            }
        }
        string PostXml(string xmlData)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(PostXmlUrl);
                webRequest.Headers.Add("SOAPAction", PostXmlUrl);

                XmlDocument soapEnvelopeXml = new XmlDocument();
                // With no resolver, loading does not fetch external resources the XML refers to.
                // LoadXml throws on malformed XML, so a bad envelope becomes a "failed:" result
                // before any body is written; the raw string, not the document, is what gets sent.
                soapEnvelopeXml.XmlResolver = null;
                soapEnvelopeXml.LoadXml(xmlData);

                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";

                using (Stream stream = webRequest.GetRequestStream())
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(xmlData);
                    }
                }
                using (var response = webRequest.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }

        /// <summary>
        /// Layout before Base64: the encrypted-key length, then the IV length, each 4 bytes from
        /// BitConverter in machine byte order; then the RSA-encrypted AES key, the IV and the
        /// AES-CBC ciphertext with default PKCS7 padding. Example: a 2048-bit RSA key gives a
        /// 256-byte encrypted key, so the header is 4 + 4 + 256 + 16 = 280 bytes. A 20-byte text
        /// pads to 32 bytes, giving 312 bytes in all, which is 416 Base64 characters.
        /// </summary>
        string EncryptText(string text)
        {
            String loc = SystemInfo.CacheDir + "enc.cer";

            if (System.IO.File.Exists(loc))
            {
                System.Console.WriteLine(loc);

                X509Certificate2 certificate = new X509Certificate2(loc);
                // The cast throws if the certificate key is not of this provider type; the
                // exception reaches Post's catch and becomes a "failed:" result.
                System.Security.Cryptography.RSACryptoServiceProvider cryptoServiceProvider =
                    (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PublicKey.Key;
                byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);
                string respon = "";
                // A new AesManaged generates its own random key and IV, so each call encrypts
                // under a different key.
                using (var aesm = new System.Security.Cryptography.AesManaged())
                {
                    aesm.KeySize = 256;
                    aesm.BlockSize = 128;
                    aesm.Mode = System.Security.Cryptography.CipherMode.CBC;

                    using (var tr = aesm.CreateEncryptor())
                    {
                        var RSAformatter = new System.Security.Cryptography.RSAPKCS1KeyExchangeFormatter(cryptoServiceProvider);
                        var encryptedKey = RSAformatter.CreateKeyExchange(aesm.Key, aesm.GetType());
                        byte[] EncryptedKeyLength = new byte[4];
                        byte[] IVLength = new byte[4];
                        var encryptedkeyLenInt = encryptedKey.Length;
                        EncryptedKeyLength = BitConverter.GetBytes(encryptedkeyLenInt);
                        var ivLenInt = aesm.IV.Length;
                        IVLength = BitConverter.GetBytes(ivLenInt);

                        using (var result1 = new System.IO.MemoryStream())
                        {
                            result1.Write(EncryptedKeyLength, 0, 4);
                            result1.Write(IVLength, 0, 4);
                            result1.Write(encryptedKey, 0, encryptedkeyLenInt);
                            result1.Write(aesm.IV, 0, ivLenInt);

                            using (var cs = new System.Security.Cryptography.CryptoStream(result1, tr, System.Security.Cryptography.CryptoStreamMode.Write))
                            {
                                int numOfByteRead = 0;
                                int totalNumOfByteRead = 0;
                                var blockSize = aesm.BlockSize / 8;
                                var tempRead = new byte[blockSize];
                                var index = 0;
                                using (var msEncrypt = new System.IO.MemoryStream(textBytes))
                                {

                                    // Reads the text 16 bytes at a time; the last read returns 0,
                                    // whose zero-length write changes nothing, and the loop ends.
                                    do
                                    {
                                        numOfByteRead = msEncrypt.Read(tempRead, 0, blockSize);
                                        totalNumOfByteRead = totalNumOfByteRead + numOfByteRead;
                                        cs.Write(tempRead, 0, numOfByteRead);
                                        index = index + blockSize;
                                    } while (numOfByteRead > 0);
                                    msEncrypt.Close();
                                }
                                cs.FlushFinalBlock();
                                cs.Close();

                            }
                            // cs.Close also closed result1, but ToArray still returns its bytes
                            // after closing.
                            respon = System.Convert.ToBase64String(result1.ToArray());
                            result1.Close();
                        }
                    }
                }
                return respon;
            }
            // Without the certificate file nothing is encrypted, and Post returns this text
            // without contacting the server.
            return "failed:Encryption certificate not found. Please sync the application";
        }
    }
}
