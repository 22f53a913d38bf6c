/*
 * Prepares the local cache at startup and provides small environment checks. StartUpConfiguration
 * clears the cached encryption certificate and infra.xml and recreates the cache and license
 * directories. It then downloads the encryption certificate through GetEncCertificate and calls
 * GetInfra, which posts the cached infra version with that certificate and lets GetResponce store
 * any new infra data. If the server reports a new encryption key, the whole sequence runs again.
 * The remaining methods test a date cutoff, compare the running version with the server's, pick a
 * local IPv4 address and ping for connectivity.
 */
using System;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;
using System.Drawing.Imaging;
using API;
using pkiCommand;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace SigningSolution
{
    public class startup
    {
        /// <summary>
        /// Returns false once the current time is past midnight of the given date, and true before
        /// that. An invalid date makes the constructor throw, which also yields true.
        /// </summary>
        public bool LockApp(int yy, int mm, int dd)
        {
            try
            {
                DateTime dateTime = new DateTime(yy, mm, dd);
                if (DateTime.Now > Convert.ToDateTime(dateTime))
                {
                    return false;
                }
            }
            catch (Exception) { }
            return true;
        }
        /// <summary>
        /// Returns a "success:" or "failed:" string, or whatever GetResponce passes back.
        /// Exceptions become "failed:" plus the message.
        /// </summary>
        public static string StartUpConfiguration()
        {
            string result = "";
            try
            {
                // Both cached files are removed first, so each run downloads the encryption
                // certificate again and GetInfra sends an empty version.
                if (System.IO.File.Exists(SystemInfo.CacheDir + "enc.cer"))
                {
                    System.IO.File.Delete(SystemInfo.CacheDir + "enc.cer");
                }
                if (System.IO.File.Exists(SystemInfo.CacheDir + "infra.xml"))
                {
                    System.IO.File.Delete(SystemInfo.CacheDir + "infra.xml");
                }
                if (!System.IO.Directory.Exists(SystemInfo.CacheDir))
                {
                    System.IO.Directory.CreateDirectory(SystemInfo.CacheDir);
                }
                if (!System.IO.Directory.Exists(SystemInfo.CacheDir + "license"))
                {
                    System.IO.Directory.CreateDirectory(SystemInfo.CacheDir + "license");
                }
                X509Certificate2 cert = null;
                if (System.IO.File.Exists(SystemInfo.CacheDir + "enc.cer"))
                {
                    cert = new X509Certificate2(SystemInfo.CacheDir + "enc.cer");
                }
                else
                {
                    // If GetEncCertificate got a success response with an empty certificate part,
                    // it returns "". The result then lacks the "success:" prefix and this method
                    // fails with nothing appended to the message.
                    result = GetEncCertificate();
                    if (result.StartsWith("success:"))
                    {
                        cert = new X509Certificate2(SystemInfo.CacheDir + "enc.cer");
                    }
                    else
                    {
                        return "failed:Encryption certificate not found" + result;
                    }
                }

                result = GetInfra(cert);
                // The prefix test is case-insensitive. On this answer the cached certificate is
                // deleted and the method calls itself to fetch the new one and ask again.
                if (result.ToLower().StartsWith("failed:new encryption key available"))
                {
                    //Encriptaion certificate changed
                    if (System.IO.File.Exists(SystemInfo.CacheDir + "enc.cer"))
                    {
                        System.IO.File.Delete(SystemInfo.CacheDir + "enc.cer");
                    }
                    result = StartUpConfiguration();
                }
                return result;
            }
            catch (Exception e)
            {
                return "failed:" + e.Message;
            }
        }
        /// <summary>
        /// Posts the infra request on a separate thread and blocks on Join until it finishes. If
        /// the post throws, the exception is only written to the console, resp stays "", and
        /// GetResponce turns the parse error into "failed:" plus the message.
        /// </summary>
        public static string GetInfra(X509Certificate2 cert)
        {
            try
            {
                string version = "";
                if (System.IO.File.Exists(SystemInfo.CacheDir + "infra.xml"))
                {
                    version = GetInfraVersion();
                }
                string xmldata = RequestXml.GetXml_infra(version, cert);
                string resp = "";
                Thread thr = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        Task<string> task = Task.Run(() =>
                        {
                            return _a._LoginApi._Service.PostXmlAsync(xmldata);
                        }
                        );
                        resp = task.Result;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception: " + ex.Message);
                    }
                }));
                thr.Start(); thr.Join();
                return GetResponce(resp);
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }
        /// <summary>
        /// Maps a server reply to a result string. A Message element gives "success:" plus its
        /// text. An infra element replaces infra.xml with rowdata and gives "success:update infra".
        /// An error element gives "failed:" plus its text. A reply with neither success nor error
        /// is returned unchanged.
        /// </summary>
        public static string GetResponce(string resp)
        {
            try
            {
                XElement xml = XElement.Parse(resp);
                if (xml.Element("success") != null)
                {
                    if (xml.Descendants("Message").Count() > 0)
                    {
                        return "success:" + xml.Descendants("Message").First().Value;
                    }
                    else if (xml.Descendants("infra").Count() > 0)
                    {
                        string version = xml.Descendants("infra").Attributes("version").First().Value;
                        string rowdata = xml.Descendants("rowdata").First().Value;

                        // The old file is deleted first so that AppendAllText writes a fresh file
                        // rather than extending the old contents.
                        if (System.IO.File.Exists(SystemInfo.CacheDir + "infra.xml"))
                        {
                            System.IO.File.Delete(SystemInfo.CacheDir + "infra.xml");
                        }
                        System.IO.File.AppendAllText(SystemInfo.CacheDir + "infra.xml", rowdata);
                        return "success:update infra";
                    }
                }
                else if (xml.Element("error") != null)
                {
                    return "failed:" + xml.Descendants("error").First().Value;
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return resp;
        }
        /// <summary>
        /// Reads the version attribute from the root of the decrypted infra data. Any failure, such
        /// as a missing file, bad Base64 or a missing attribute, gives "".
        /// </summary>
        public static string GetInfraVersion()
        {
            string version = "";
            try
            {
                string fileContents = System.IO.File.ReadAllText(SystemInfo.CacheDir + "infra.xml");
                string decFileContents = API.Utility._Security.DecryptString(fileContents);
                byte[] data = Convert.FromBase64String(decFileContents);
                string xmlsting = System.Text.Encoding.UTF8.GetString(data);
                version = XElement.Parse(xmlsting).Attributes("version").First().Value;
            }
            catch (Exception) { }
            return version;
        }
        public static string GetEncCertificate()
        {
            string result = "";
            try
            {
                // A fixed SOAP envelope with an empty GetEncryptionCertificate call. The
                // response's root text is expected to be "success:" followed by a Base64
                // certificate.
                string soap = @"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
   xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
   xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
     <GetEncryptionCertificate xmlns=""http://tempuri.org/"">
           
     </GetEncryptionCertificate>
      </soap:Body>
</soap:Envelope>";
                Task<string> task = Task.Run(() =>
                {
                    return _a._LoginApi._Service.GetEncCertificateUrlAsync(soap);
                }
                );
                // task.Result blocks until the asynchronous call finishes, and failures surface
                // here as exceptions handled by the catch.
                string resp = task.Result;
                XDocument doc1 = XDocument.Parse(resp);
                resp = doc1.Root.Value;

                if (resp.StartsWith("success:"))
                {
                    // Base64 text contains no colon, so cert[1] is the whole certificate payload.
                    string[] cert = resp.Split(':');

                    if (cert.Length > 1 && cert[1] != "")
                    {
                        byte[] cert1 = Convert.FromBase64String(cert[1]);
                        if (System.IO.File.Exists(SystemInfo.CacheDir + "enc.cer"))
                        {
                            System.IO.File.Delete(SystemInfo.CacheDir + "enc.cer");
                        }
                        System.IO.File.WriteAllBytes(SystemInfo.CacheDir + "enc.cer", cert1);
                        result = "success:Save enc certificate";
                    }
                }
                else
                {
                    result = "failed:" + resp;
                }
            }
            catch (Exception e)
            {
                result = "failed:" + e.Message;
            }
            return result;
        }
        /// <summary>
        /// The server reply is split on '|'. The first part is the current version, the second is
        /// returned to the caller, and an optional third part "stop" marks a mandatory change. For
        /// example, "X|Y|stop" with a different local version gives "StopVersionChange|Y", while a
        /// matching version, a reply with no '|', or any exception gives "NoChange:".
        /// </summary>
        public static string GetExeVersion(string exe_version)
        {
            try
            {
                string resp = _a._LoginApi._Service.PostCheckVersion();
                string[] respArray = resp.Split('|');
                if (respArray.Length > 1)
                {
                    if (exe_version.Trim() != respArray[0].Trim())
                    {
                        if (respArray.Length > 2 && respArray[2].ToLower() == "stop")
                        {
                            return "StopVersionChange|" + respArray[1].Trim();
                        }
                        else
                        {
                            return "VersionChange|" + respArray[1].Trim();
                        }
                    }
                }
                return "NoChange:";
            }
            catch (Exception)
            {
                return "NoChange:";
            }
        }
        /// <summary>
        /// Returns the first non-loopback IPv4 address of the host, but prefers any address whose
        /// text starts with "192." (the last such one if there are several). Returns null when
        /// there is none.
        /// </summary>
        public static System.Net.IPAddress GetLocalIPAddress()
        {
            System.Net.IPAddress localIp = null;
            System.Net.IPAddress[] addr = System.Array.FindAll(System.Net.Dns.GetHostEntry(Dns.GetHostName()).AddressList, (System.Net.IPAddress add) =>
            {
                return add.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(add);
            });
            if (addr.Length > 0)
            {
                localIp = addr[0];
                foreach (IPAddress add in addr)
                {
                    if (add.ToString().StartsWith("192."))
                    {
                        localIp = add;
                    }
                }
            }
            return localIp;
        }
        /// <summary>
        /// Sends one ping with a 32-byte buffer and a 1000 ms timeout. The result is true only for
        /// a successful reply, and any exception, such as a failed name lookup, gives false.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                using (Ping myPing = new Ping())
                {
                    String host = "google.com";
                    byte[] buffer = new byte[32];
                    int timeout = 1000;
                    PingOptions pingOptions = new PingOptions();
                    PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                    return (reply.Status == IPStatus.Success);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
