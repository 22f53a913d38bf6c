using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using pkiCommand;
using PKISigning.SigningSolution;
using SigningSolution;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PKISigning.Tests
{
    /// <summary>
    /// The stand-in token and PKI of stubs/pki.sh, a temporary cache folder, and a listener on a
    /// free port, shared by all tests.
    /// </summary>
    public static class StandIn
    {
        // Not constants: reading them sets the stand-ins up before anything loads the library.
        public static readonly string Pin = "1234";
        public static readonly string Library = "/usr/lib/softhsm/libsofthsm2.so";
        public static readonly string Stubs, Dir, Cache, Bin;
        public static readonly X509Certificate2 Signer, Encryptor, Revoked, OcspSigner;
        public static readonly List<GetCertificateByToken.CertificateKeyPair> Pairs;

        static StandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            Stubs = Path.Combine(dir, "stubs");
            Dir = Path.Combine(Path.GetTempPath(), "pkisigning-tests-" + Guid.NewGuid().ToString("N"));
            Cache = Path.Combine(Dir, "cache") + "/";
            Bin = Path.Combine(Dir, "bin");
            Directory.CreateDirectory(Bin);
            SystemInfo.CacheDir = Cache;
            int port;
            do
                port = FreePort();
            while (!IsFree(port + 1));
            Environment.SetEnvironmentVariable("PKI_PORT", port.ToString());
            Environment.SetEnvironmentVariable("PKI_OWNER_PID", Process.GetCurrentProcess().Id.ToString());
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Dir, "pki", "softhsm2.conf"));
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Script("start");
            Signer = Certificate("signer");
            Encryptor = Certificate("encryptor");
            Revoked = Certificate("revoked");
            OcspSigner = Certificate("ocsponly");
            var factories = new Pkcs11InteropFactories();
            Pairs = GetCertificateByToken.EnumerateCertificatesAndKeys(factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.SingleThreaded), Pin);
            ListenerUrl = "http://127.0.0.1:" + FreePort() + "/";
            new XListener(ListenerUrl).StartListen();
        }

        public static readonly string ListenerUrl;

        public static X509Certificate2 Certificate(string name) => new X509Certificate2(Path.Combine(Dir, "pki", "ca", name + ".crt"));

        /// <summary>Runs stubs/pki.sh (start, serve or stop) on the test PKI.</summary>
        public static void Script(string command)
        {
            var process = Process.Start(new ProcessStartInfo("bash", $"\"{Stubs}/pki.sh\" {command} \"{Dir}/pki\" \"{Cache}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>Stops one of the PKI's services (http or ocsp); Script("serve") starts them again.</summary>
        public static void Down(string service)
        {
            var process = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Dir, "pki", service + ".pid")).Trim()));
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>Puts a program on PATH ahead of everything else, e.g. a chooser that prints a path.</summary>
        public static void Tool(string name, string script)
        {
            string path = Path.Combine(Bin, name);
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        static bool IsFree(int candidate)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, candidate);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        /// <summary>Ends the login that the token shares among all sessions of the process.</summary>
        public static void LogOut()
        {
            var factories = new Pkcs11InteropFactories();
            var slot = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.SingleThreaded).GetSlotList(SlotsType.WithTokenPresent)[0];
            using (var session = slot.OpenSession(SessionType.ReadOnly))
                session.Logout();
        }

        /// <summary>The state that detection and the PIN dialog leave: the token's library and PIN.</summary>
        public static void Detected(string pin = null)
        {
            pkisupport.pin = pin ?? Pin;
            pkisupport.sofilepath = Library;
            pkisupport.cert = null;
            SetStatic("LastcheckedSN", "");
        }

        /// <summary>
        /// Leaves pkisupport's selection as a licensed choice of cert for a request with CN (by
        /// default the certificate's) and TC leaves it, so that the next GetCertificate of such a
        /// request returns cert.
        /// </summary>
        public static DateTime Choose(X509Certificate2 cert, string tc, string cn = null)
        {
            Detected();
            pkisupport.certKeyPairs = Pairs;
            foreach (var field in new[] { "_O", "_OU", "_T", "_E", "_SN", "_CA", "_AP" })
                SetStatic(field, "");
            SetStatic("_CN", cn ?? cert.GetNameInfo(X509NameType.SimpleName, false));
            SetStatic("_TC", tc);
            pkisupport.cert = cert;
            return pkisupport.LastTime = DateTime.Now;
        }

        /// <summary>
        /// For the chained commands of a request that names no CN: makes each choice in turn, the
        /// next one as soon as the previous one has been used.
        /// </summary>
        public static Thread ChooseInTurn(params (X509Certificate2 cert, string tc)[] choices)
        {
            DateTime chosen = Choose(choices[0].cert, choices[0].tc, "");
            var thread = new Thread(() =>
            {
                foreach (var choice in choices.Skip(1))
                {
                    // GetCertificate moves LastTime on when it uses the choice; the next command
                    // of the chain can follow within a few milliseconds, so this spins.
                    var deadline = DateTime.Now.AddSeconds(30);
                    while (pkisupport.LastTime == chosen && DateTime.Now < deadline)
                        Thread.Yield();
                    chosen = Choose(choice.cert, choice.tc, "");
                }
            });
            thread.Start();
            return thread;
        }

        public static void SetStatic(string name, object value) =>
            typeof(pkisupport).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        public static string Text(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        /// <summary>A request as a web page posts it.</summary>
        public static string Request(string command, string tc, string type, string data, string cn = "", string extra = "", string fileAttributes = "")
        {
            return "<request><command>" + command + "</command><ts>" + DateTimeOffset.Now.ToString("O") + "</ts><txn>T-1</txn>" +
                "<certificate><attribute name='CN'>" + cn + "</attribute><attribute name='TC'>" + tc + "</attribute></certificate>" +
                "<file><attribute name='type'>" + type + "</attribute>" + fileAttributes + "</file>" + extra +
                "<data>" + data + "</data></request>";
        }

        public static string Post(string body, string url = null)
        {
            using (var client = new WebClient())
                return client.UploadString(url ?? ListenerUrl, body);
        }

        /// <summary>Posts a request and gives the answer as (status, error code, error text, data).</summary>
        public static (string status, string code, string error, string data) Send(string request, string url = null)
        {
            XElement response = XElement.Parse(Post(request, url));
            XElement error = response.Element("error");
            return (response.Element("status").Value, error?.Attribute("code").Value, error?.Value, response.Element("data")?.Value);
        }

        /// <summary>Signs data of a type with the signer and checks that the answer is ok.</summary>
        public static string Sign(string type, string data, string extra = "")
        {
            Choose(Signer, "SG");
            var answer = Send(Request("pkinetworksign", "SG", type, data, "Stand-in Signer", extra));
            Assert.True(answer.status == "ok", answer.error);
            return answer.data;
        }

        /// <summary>The verification report of pkinetworkversign for signed data of a type.</summary>
        public static string Verify(string type, string signed)
        {
            var answer = Send(Request("pkinetworkversign", "SG", type, signed));
            Assert.True(answer.status == "ok", answer.error);
            return Text(answer.data);
        }
    }
}
