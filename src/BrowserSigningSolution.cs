/*
 * Builds the request messages, hashes and machine details used to talk to a licensing and logging
 * service, and adapts a PKCS#11 token key to BouncyCastle's signer interfaces. SystemInfo supplies
 * a cache folder and a machine description. RequestXml wraps each command's inner XML in an auth
 * envelope that carries _LoginApi._Service.Token, so a token must be in place before any request
 * is built. Before wrapping, the inner XML is passed through EncryptDecrypt.EncryptText with a
 * certificate, which most builders read from that folder. _Utility provides formatting, hashing,
 * validation and IP lookups, and two of these go out over the network. For signing,
 * Pkcs11SignatureFactory gives BouncyCastle a calculator that buffers the bytes to sign and then
 * feeds them to Pkcs11RsaDigestSigner, which hashes with SHA-256 in software and has the token
 * perform the RSA operation on a DigestInfo.
 */
using System;
using System.Text;
using System.Net;
using pkiCommand;
using _LoginApi = _a._LoginApi;
using System.Net.NetworkInformation;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Text.RegularExpressions;

public class SystemInfo
{
    /// <summary>
    /// Per-user folder under the Personal special folder. Most RequestXml builders load enc.cer
    /// from here on every call, so the file must exist there or the X509Certificate2 constructor
    /// throws.
    /// </summary>
    public static string CacheDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/" + "Browser Signing Solution" + "/";

    /// <summary>
    /// Returns text in the form MAC=...,PC=...,OSVer=... and swallows any exception, returning
    /// whatever was built so far. If the MAC lookup itself throws, the assignment never happens and
    /// the result is an empty string.
    /// </summary>
    public static string Get()
    {
        string p = "";
        try
        {

            p = "MAC=" + GetMacAddress();
            p += ",PC=" + Environment.UserName;
            p += ",OSVer=" + Environment.OSVersion?.ToString();
        }
        catch { }
        return p;
    }

    /// <summary>
    /// Takes the physical address of the first adapter reported as Up, in the framework's hex form
    /// without separators, and stops there. Returns an empty string when no adapter is up.
    /// </summary>
    private static string GetMacAddress()
    {
        string strMacAddress = string.Empty;
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface adapter in nics)
        {
            if (adapter.OperationalStatus == OperationalStatus.Up)
            {
                strMacAddress = strMacAddress + adapter.GetPhysicalAddress().ToString();
                break;
            }
        }
        return strMacAddress;
    }
}
/// <summary>
/// Every builder produces the same envelope: an auth block with the session token in CDATA and a
/// command name, then a parameter element holding the inner XML after EncryptDecrypt.EncryptText.
/// Field values are concatenated into the XML exactly as given.
/// </summary>
public class RequestXml
{

    /// <summary>
    /// Sends the licence command with a register payload built from the certificate details and row
    /// data in pro.
    /// </summary>
    public static string GetXml_Registration(CertLicense.Registration pro)
    {

        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(SystemInfo.CacheDir + "enc" + ".cer");
        return "<request>\n" +
            "    <auth>\n" +
            "    <token><![CDATA[" + _LoginApi._Service.Token + "]]></token>\n" +
            "    <command>licence</command>\n" +
            "  </auth>\n" +
            "  <parameter>\n   " + EncryptDecrypt.EncryptText("<register>\n" +
                "      <name>" + pro.CertName + "</name>\n" +
                "      <issuer>" + pro.Certissuername + "</issuer>\n" +
                "      <issuedate>" + pro.Certissuedate + "</issuedate>\n" +
                "      <expirydate>" + pro.Certexpirydate + "</expirydate>\n" +
                "      <rowdata>" + pro.data + "</rowdata>\n" +
                "    </register>", cert) + "</parameter>\n</request>";
    }

    /// <summary>
    /// Licence command with a get payload, in which filename becomes the key element.
    /// </summary>
    public static string GetXml_GetLicenses(string filename, string rowdata)
    {
        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(SystemInfo.CacheDir + "enc" + ".cer");
        return "<request>\n" +
            "  <auth>\n" +
            "    <token><![CDATA[" + _LoginApi._Service.Token + "]]></token>\n" +
            "    <command>licence</command>\n" +
            "  </auth>\n" +
            "  <parameter>\n   " + EncryptDecrypt.EncryptText("<get>\n" +
                "      <key>" + filename + "</key>\n" +
                "      <rowdata>" + rowdata + "</rowdata>  \n" +
                "    </get>", cert) + "</parameter>\n</request>";
    }

    /// <summary>
    /// Unlike the other builders, the certificate comes from the caller rather than from CacheDir,
    /// and the command is infra.
    /// </summary>
    public static string GetXml_infra(string version, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        return "<request>\n" +
            "  <auth>\n" +
            "    <token><![CDATA[" + _LoginApi._Service.Token + "]]></token>\n" +
            "    <command>infra</command>\n" +
            "  </auth>\n" +
            "  <parameter>\n   " + EncryptDecrypt.EncryptText("<get>\n" +
                "      <version>" + version + "</version>  \n" +
                "    </get>", cert) + "</parameter>\n</request>";
    }

    /// <summary>
    /// Sends the dsc command, asking for the named repository.
    /// </summary>
    public static string GetXml_repository(string repository_name)
    {
        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(SystemInfo.CacheDir + "enc.cer");
        return "<request>\n" +
            "  <auth>\n" +
            "    <token><![CDATA[" + _LoginApi._Service.Token + "]]></token>\n" +
            "    <command>dsc</command>\n" +
            "  </auth>\n" +
            "  <parameter>\n   " + EncryptDecrypt.EncryptText("<get>\n" +
                "      <repository>" + repository_name + "</repository>   \n" +
                "    </get>", cert) + "</parameter>\n</request>";
    }
    /// <summary>
    /// Older form of the bsslogs request, with no token or version in the payload. It also writes
    /// certpublickey to the console.
    /// </summary>
    public static string GetXml_BSSLogs_old(string companyid, string pdfhash, string certpublickey)
    {
        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(SystemInfo.CacheDir + "enc" + ".cer");
        Console.WriteLine("publix//" + certpublickey + "//key");
        StringBuilder _xml = new StringBuilder();
        _xml.AppendLine("<request>");
        _xml.AppendLine("<auth>");
        // AppendFormat adds no line break, so the command element follows the token on the same
        // line.
        _xml.AppendFormat("<token><![CDATA[" + _LoginApi._Service.Token + "]]></token>");
        _xml.AppendLine("<command>bsslogs</command>");
        _xml.AppendLine("</auth>");
        _xml.AppendLine("<parameter>");

        // Building the payload calls GetPublicIP, which makes an HTTP request, and GetPrivateIP.
        // When a lookup fails, its message text is logged in place of an address.
        var xml = string.Format(@"<logs>  <companyid>{0}</companyid>  <pdfhash>{1}</pdfhash>  <publicip>{2}</publicip>  <privateip>{3}</privateip>  <publickey>{4}</publickey></logs>", companyid, pdfhash, _Utility.GetPublicIP(), _Utility.GetPrivateIP(), certpublickey);
        _xml.Append(EncryptDecrypt.EncryptText(xml, cert));
        _xml.AppendLine("</parameter>");
        _xml.AppendLine("</request>");

        return _xml.ToString();
    }
    /// <summary>
    /// Same as the older form, plus token and version inside the payload; these sit alongside the
    /// session token already in the auth block.
    /// </summary>
    public static string GetXml_BSSLogs(string companyid, string pdfhash, string certpublickey, string token, string version)
    {
        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(SystemInfo.CacheDir + "enc" + ".cer");

        StringBuilder _xml = new StringBuilder();
        _xml.AppendLine("<request>");
        _xml.AppendLine("<auth>");
        _xml.AppendFormat("<token><![CDATA[" + _LoginApi._Service.Token + "]]></token>");
        _xml.AppendLine("<command>bsslogs</command>");
        _xml.AppendLine("</auth>");
        _xml.AppendLine("<parameter>");

        var xml = string.Format(@"<logs>  <companyid>{0}</companyid>  <pdfhash>{1}</pdfhash>  <publicip>{2}</publicip>  <privateip>{3}</privateip>  <publickey>{4}</publickey>  <token>{5}</token>  <version>{6}</version></logs>", companyid, pdfhash, _Utility.GetPublicIP(), _Utility.GetPrivateIP(), certpublickey, token, version);
        _xml.Append(EncryptDecrypt.EncryptText(xml, cert));
        _xml.AppendLine("</parameter>");
        _xml.AppendLine("</request>");

        return _xml.ToString();
    }
}

public class _Utility
{

    /// <summary>
    /// Produces day-month-year without zero padding, so day 5 of month 3 gives "5-3-" followed by
    /// the year.
    /// </summary>
    public static string GetDateFormat(DateTime dt)
    {
        return dt.Day.ToString() + "-" + dt.Month.ToString() + "-" + dt.Year.ToString();
    }

    /// <summary>
    /// MD5 yields 16 bytes, so the result is always a 24-character Base64 string ending in "==".
    /// </summary>
    public static string ComputeHash(string plainText)
    {

        // Convert plain text into a byte array.
        byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

        // Compute hash value of the plain text.
        byte[] hashBytes = System.Security.Cryptography.MD5.Create().ComputeHash(plainTextBytes);
        return Convert.ToBase64String(hashBytes);
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 digest as 64 uppercase hex characters, two per byte.
    /// </summary>
    public static string GetSHA256Hash(byte[] bytes)
    {
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {

            var hash = sha256.ComputeHash(bytes);
            string dsc = "";
            foreach (byte b in hash)
            {
                dsc += b.ToString("X2");
            }
            return dsc;
        }
    }

    /// <summary>
    /// Uses the same hex form as the byte overload, after encoding str as UTF-8. An empty string
    /// still gives 64 characters.
    /// </summary>
    public static string GetSHA256Hash(string str)
    {
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
            string dsc = "";
            foreach (byte b in hash)
            {
                dsc += b.ToString("X2");
            }
            return dsc;
        }
    }
    /// <summary>
    /// Walks interfaces in the order the OS reports them and returns the first IPv4, non-loopback
    /// unicast address found on an interface that is Up. IPv6 addresses are skipped. If nothing
    /// qualifies, the returned text is a message rather than an address, so callers must not parse
    /// it.
    /// </summary>
    public static string GetPrivateIP()
    {
        foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (netInterface.OperationalStatus == OperationalStatus.Up)
            {
                foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                    {
                        return ip.Address.ToString();
                    }
                }
            }
        }
        return "No private IP found";
    }

    /// <summary>
    /// Returns the lookup service's response body unchanged and blocks until the download ends. Any
    /// failure, including having no network, returns a message string instead of throwing.
    /// </summary>
    public static string GetPublicIP()
    {
        try
        {

            using (WebClient webClient = new WebClient())
            {
                string url = "https://api64.ipify.org";
                return webClient.DownloadString(url);
            }
        }
        catch
        {
            return "Unable to retrieve public IP";
        }
    }
    /// <summary>
    /// Keeps only ASCII digits, letters, dot and underscore, then uppercases the result, so "ab-c
    /// 1.x" becomes "ABC1.X". Null input throws.
    /// </summary>
    public static string RemoveSpecialCharacters(string str)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < str.Length; i++)
        {
            if ((str[i] >= '0' && str[i] <= '9')
                || (str[i] >= 'A' && str[i] <= 'Z' || str[i] >= 'a' && str[i] <= 'z'
                    || (str[i] == '.' || str[i] == '_')))
            {
                sb.Append(str[i]);
            }
        }

        return sb.ToString().ToUpper();
    }
    /// <summary>
    /// Removes spaces, then accepts only if exactly 12 characters remain and all of them are
    /// digits. "1234 5678 9012" passes. "1234-5678-9012" fails because GetNumeric drops the hyphens
    /// and its result is then shorter. Null reaches .Length and the resulting exception is caught,
    /// giving false.
    /// </summary>
    public static bool IsValidAadhar(string aadharno)
    {
        bool isvalid = false;
        try
        {
            aadharno = RemoveSpace(aadharno);
            if (GetNumeric(aadharno).Length == aadharno.Length && aadharno.Length == 12)
                isvalid = true;
        }
        catch
        {
            isvalid = false;
        }
        return isvalid;
    }
    /// <summary>
    /// Removes only plain spaces; tabs and other whitespace stay. Null passes through unchanged.
    /// </summary>
    public static string RemoveSpace(string phone)
    {
        if (phone != null)
            return phone.Replace(" ", "");
        else return phone;
    }
    /// <summary>
    /// Strips every character other than 0-9. Null passes through unchanged.
    /// </summary>
    public static string GetNumeric(string str)
    {
        if (str != null)
            return Regex.Replace(str, @"[^0-9]", "");
        else
            return str;
    }
    /// <summary>
    /// True when int.Parse succeeds under the current culture. Null, non-numeric text, or a value
    /// beyond the Int32 range such as "3000000000" throws inside and gives false.
    /// </summary>
    public static bool Int(string strnumber)
    {
        try
        {
            int number = int.Parse(strnumber);
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Builds a query with an app name and a version string, each passed through
    /// API.Utility._Security.EncryptString. It then downloads the response synchronously and trims
    /// surrounding whitespace. Network errors are not caught and reach the caller.
    /// </summary>
    public static string GetGoogleJson()
    {
        string str = string.Format("http://signing-portal.example/developer/gapi.aspx?app={0}&ver={1}", API.Utility._Security.EncryptString("pki-signing-solution"),
            API.Utility._Security.EncryptString("1.0.0.7"));
        using (WebClient wc = new WebClient())
            return wc.DownloadString(str).Trim();
    }

}


/// <summary>
/// BouncyCastle signer that computes SHA-256 locally and uses the private key only through the
/// PKCS#11 session. Only signing is supported.
/// </summary>
public class Pkcs11RsaDigestSigner : Org.BouncyCastle.Crypto.ISigner
{
    private readonly ISession session;
    private readonly IObjectHandle privateKey;
    private readonly Org.BouncyCastle.Crypto.IDigest digest;

    public Pkcs11RsaDigestSigner(ISession session, IObjectHandle privateKey)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.privateKey = privateKey ?? throw new ArgumentNullException(nameof(privateKey));
        // One digest instance lives for the signer's lifetime. Reset and DoFinal both return it to
        // its empty state, so the signer can sign again, but it cannot serve two signings at once.
        this.digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest("SHA-256");
    }

    public string AlgorithmName => "SHA256withRSA";

    /// <summary>
    /// Parameters are ignored because the key comes from the session; the only effect is to clear
    /// any data already hashed.
    /// </summary>
    public void Init(bool forSigning, Org.BouncyCastle.Crypto.ICipherParameters parameters)
    {
        if (!forSigning)
        {
            throw new InvalidOperationException("Verification not supported.");
        }
        this.Reset();
    }

    public void Update(byte input)
    {
        digest.Update(input);
    }

    public void BlockUpdate(byte[] input, int inOff, int length)
    {
        digest.BlockUpdate(input, inOff, length);
    }

    /// <summary>
    /// CKM_RSA_PKCS pads and signs but does not hash, which is why the hash is wrapped in
    /// DigestInfo first. DoFinal also clears the digest for the next signature.
    /// </summary>
    public byte[] GenerateSignature()
    {
        // Hash the data
        byte[] hash = new byte[digest.GetDigestSize()];
        digest.DoFinal(hash, 0);

        // Prepare DigestInfo structure
        byte[] digestInfo = CreateDigestInfo(hash);

        // Sign using PKCS#11 (CKM_RSA_PKCS = 1)
        return session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), privateKey, digestInfo);
    }

    /// <summary>
    /// Init with forSigning false already throws, so this is reached only by a direct call.
    /// </summary>
    public bool VerifySignature(byte[] signature)
    {
        throw new NotSupportedException("Signature verification is not supported in this signer.");
    }

    public void Reset()
    {
        digest.Reset();
    }

    /// <summary>
    /// Produces the DER sequence of an algorithm identifier with NULL parameters and the 32-byte
    /// hash, the form PKCS#1 v1.5 signing expects.
    /// </summary>
    private byte[] CreateDigestInfo(byte[] hash)
    {
        // ASN.1 encoding of the Digest algorithm and hash value
        return new Org.BouncyCastle.Asn1.X509.DigestInfo(
            new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(
                new Org.BouncyCastle.Asn1.DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), // OID for SHA-256
                Org.BouncyCastle.Asn1.DerNull.Instance),
            hash).GetDerEncoded();
    }

    /// <summary>
    /// Copies the span into an array because the digest is fed through its array overload.
    /// </summary>
    public void BlockUpdate(ReadOnlySpan<byte> input)
    {
        digest.BlockUpdate(input.ToArray(), 0, input.Length);
    }

    /// <summary>
    /// Fixed at 256 bytes, the signature length for a 2048-bit RSA key.
    /// </summary>
    public int GetMaxSignatureSize()
    {
        return 256;
    }
}
/// <summary>
/// Wraps an ISigner so BouncyCastle generators can request signatures. The algorithm string only
/// selects the identifier written into the output, so it must name what the signer actually does,
/// such as SHA256withRSA.
/// </summary>
public class Pkcs11SignatureFactory : Org.BouncyCastle.Crypto.ISignatureFactory
{
    private readonly Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier algId;
    private readonly Org.BouncyCastle.Crypto.ISigner signer;

    public Pkcs11SignatureFactory(string algorithm, Org.BouncyCastle.Crypto.ISigner signer)
    {
        this.signer = signer;
        this.algId = new Org.BouncyCastle.Cms.DefaultSignatureAlgorithmIdentifierFinder().Find(algorithm);
    }

    /// <summary>
    /// BouncyCastle reads this to record the signature algorithm in whatever it builds.
    /// </summary>
    public object AlgorithmDetails => algId;

    /// <summary>
    /// Every calculator shares the factory's single signer, and creating one calls Init, which
    /// resets the digest. One calculator must therefore finish GetResult before the next is
    /// created.
    /// </summary>
    Org.BouncyCastle.Crypto.IStreamCalculator<Org.BouncyCastle.Crypto.IBlockResult> Org.BouncyCastle.Crypto.ISignatureFactory.CreateCalculator()
    {
        return new DefaultSignatureCalculator(signer);
    }

    /// <summary>
    /// Collects everything written to Stream in memory and signs it all at once in GetResult.
    /// </summary>
    private class DefaultSignatureCalculator : Org.BouncyCastle.Crypto.IStreamCalculator<Org.BouncyCastle.Crypto.IBlockResult>
    {
        private readonly Org.BouncyCastle.Crypto.ISigner signer;
        private readonly System.IO.MemoryStream stream = new System.IO.MemoryStream();

        public DefaultSignatureCalculator(Org.BouncyCastle.Crypto.ISigner signer)
        {
            this.signer = signer;
            this.signer.Init(true, null);
        }

        public System.IO.Stream Stream => stream;

        /// <summary>
        /// The buffer is not cleared, so each call signs all bytes written so far.
        /// </summary>
        public Org.BouncyCastle.Crypto.IBlockResult GetResult()
        {
            byte[] data = stream.ToArray();
            this.signer.BlockUpdate(data, 0, data.Length);
            return new DefaultSignatureResult(signer.GenerateSignature());
        }
    }
    /// <summary>
    /// Holds a finished signature; Collect() returns that same array, not a copy.
    /// </summary>
    public class DefaultSignatureResult : Org.BouncyCastle.Crypto.IBlockResult
    {
        private readonly byte[] signature;

        public DefaultSignatureResult(byte[] signature)
        {
            this.signature = signature;
        }

        public byte[] Collect()
        {
            return signature;
        }

        /// <summary>
        /// Relies on Array.Copy to throw when destination lacks room from offset onward, and
        /// returns the number of bytes written.
        /// </summary>
        public int Collect(byte[] destination, int offset)
        {
            Array.Copy(this.signature, 0, destination, offset, this.signature.Length);
            return this.signature.Length;
        }

        public int Collect(Span<byte> output)
        {
            // Unlike the array overload, checks the size explicitly before copying.
            if (output.Length < signature.Length)
            {
                throw new ArgumentException("Output buffer too small.");
            }
            signature.CopyTo(output);
            return signature.Length;
        }

        /// <summary>
        /// Reports the actual signature length, which is exactly what each Collect overload writes.
        /// </summary>
        public int GetMaxResultLength()
        {
            return signature.Length;
        }
    }
}
