/*
 * Runs license activation for a certificate. The user's key is first sent as a "licence" command
 * for validation, and a "Key is valid" reply calls ApplyKey, which sends the key again with
 * details read from the cert property and the machine value. Both requests go through a new BGW
 * whose ReturnCall is GetResponcebgw, so one handler deals with validation replies, apply replies
 * and failures. An apply reply that carries licdata is saved under the license cache folder.
 * Callers must set cert before the form loads, because Load and ApplyKey both read it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using API.Utility;
using _m;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static SystemInfo;
using Debug = System.Diagnostics.Debug;

namespace PKISigning.Views
{
    public partial class frmKey : Form
    {
        /// <summary>
        /// Replaced by a new instance for each request, so each instance has GetResponcebgw
        /// attached only once.
        /// </summary>
        private BGW _bgw = new BGW();

        /// <summary>
        /// Field initializers run before the constructor body, so this path is ready when
        /// InitializeComponent uses it to look up the window icon.
        /// </summary>
        private string ApplicationRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Supplied by the caller. Load uses it to decide on the trial offer, and ApplyKey turns it
        /// into the XML payload.
        /// </summary>
        public X509Certificate2 cert { set; get; }

        public frmKey()
        {
            InitializeComponent();
        }

        private void btnsubmit_Click(object sender, EventArgs e)
        {
            // Only an empty string is rejected here; a key made of spaces is still sent for
            // validation.
            if (txtkey.Text == "")
            {
                CustomMessageBox.Show("Key not found", PkiWinApi.API.AppName);
                return;
            }
            _bgw = new BGW();
            _bgw.Message = "Verify Key In progress, please wait...";
            _bgw.ReturnCall += GetResponcebgw;
            _bgw.CommandName = "licence";
            _bgw.xmldata = "<validatekey><licensekey>" + txtkey.Text + "</licensekey></validatekey>";
            _bgw.Start();
        }
        /// <summary>
        /// An empty licensekey means the textbox value is used. The trial button passes its own key
        /// instead.
        /// </summary>
        private void ApplyKey(string licensekey = "")
        {
            if (cert == null)
            {
                CustomMessageBox.Show("Certificate Details not found.", PkiWinApi.API.AppName);
                return;
            }
            var certname = cert.Issuer;
            var issuedt = cert.NotBefore.ToString("dd-MMM-yyyy");
            var expdt = cert.NotAfter.ToString("dd-MMM-yyyy");
            var serialno = cert.SerialNumber;
            var rawdata = Convert.ToBase64String(cert.RawData);
            string emailid = "", pincode = "";
            string type = GetCertType(cert);
            var x509 = new X509Certificate2(cert);
            // Takes the value after '=' in the first subject part whose name contains postalcode.
            // For example, " PostalCode=560001" gives "560001". If no such part exists, pincode
            // stays empty.
            foreach (var item in cert.Subject.Split(','))
            {
                if (item.ToLower().Contains("postalcode"))
                {
                    pincode = item.Split('=')[1];
                    break;
                }
            }
            var enumerator = x509.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var ext = enumerator.Current;
                var data = new AsnEncodedData(ext.Oid, ext.RawData);
                // For the Subject Alternative Name extension, the text between the first and
                // second '=' of its formatted output is kept, with line breaks removed. If the
                // extension is missing, emailid stays empty.
                if (ext.Oid.FriendlyName == "Subject Alternative Name")
                {
                    emailid = data.Format(true).Split('=')[1].Replace("\r\n", "");
                    break;
                }
            }

            var key = licensekey == "" ? txtkey.Text : licensekey;
            // This can still be empty when both the argument and the textbox are empty, so the
            // check runs again before anything is sent.
            if (key == "")
            {
                CustomMessageBox.Show("Key not found", PkiWinApi.API.AppName);
                return;
            }
            var mac = SystemInfo.Get();
            var input = $@"<applykey>
                            <licensekey>{_Xml.CDDATA(key)}</licensekey>
                            <cert><name>{_Xml.CDDATA(certname)}</name>
                                <issuedate>{ _Xml.CDDATA(issuedt)}</issuedate>
                                <expirydate>{_Xml.CDDATA(expdt)}</expirydate>
                                <serialnumber>{_Xml.CDDATA(serialno)}</serialnumber>
                                <rawdata>{_Xml.CDDATA(rawdata)}</rawdata>
                                <emailid>{_Xml.CDDATA(emailid)}</emailid>
                                <pincode>{_Xml.CDDATA(pincode)}</pincode>
                                <type>{_Xml.CDDATA(type)}</type>
                              </cert>
                              <mac>{_Xml.CDDATA(mac)}</mac>
                        </applykey>";
            // The reply comes back to the same GetResponcebgw that handled validation. There it
            // goes to the licdata branch instead of calling ApplyKey again.
            _bgw = new BGW();
            _bgw.Message = "Applying Key In progress, please wait...";
            _bgw.ReturnCall += GetResponcebgw;
            _bgw.CommandName = "licence";
            _bgw.xmldata = input;
            _bgw.Start();
        }

        /// <summary>
        /// Returns "SG" if the key usage flags include DigitalSignature, otherwise "EN" if they
        /// include KeyEncipherment, otherwise an empty string. A certificate flagged
        /// "KeyEncipherment, DigitalSignature" gives "SG", because the signature check comes first.
        /// </summary>
        string GetCertType(X509Certificate2 x509)
        {
            var keyuse = "";
            var enumerator2 = x509.Extensions.GetEnumerator();
            while (enumerator2.MoveNext())
            {
                var ext = enumerator2.Current;
                var name = ext.Oid.FriendlyName;

                // The first extension whose friendly name, passed through frmStart.getResource,
                // equals "Key Usage" is cast to X509KeyUsageExtension, and its flag names are
                // read.
                if (frmStart.getResource(name) == "Key Usage")
                {
                    keyuse = (((X509KeyUsageExtension)ext).KeyUsages.ToString());
                    break;
                }
            }
            if (keyuse.Trim().Contains("DigitalSignature"))
            {
                return "SG";
            }
            else if (keyuse.Trim().Contains("KeyEncipherment"))
            {
                return "EN";
            }
            return "";
        }

        private void btnpurchasekey_Click(object sender, EventArgs e)
        {
            string cc = "india";
            string url = $"https://www.licensing.example/{cc}/buy-now/";

            try
            {
                // On Linux the address is opened with xdg-open through bash. On Windows it is
                // handed to the shell. On any other OS only a console message is written.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Execute with 'bash -c' for explicit shell invocation on Linux
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "bash",
                        Arguments = $"-c \"xdg-open '{url}'\"",
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Process.Start with UseShellExecute for Windows
                    Process.Start(new ProcessStartInfo(url)
                    {
                        UseShellExecute = true // This allows the OS to handle the URL opening
                    });
                }
                else
                {
                    Console.WriteLine("Unsupported OS.");
                }
            }
            catch (Exception ex)
            {
                // Handle potential exceptions (e.g., no suitable browser)
                logs.PrintLog(ex.Message);
                Console.WriteLine("Error launching URL: " + ex.Message);
            }
        }



        /// <summary>
        /// Handles every BGW reply. On failure, the message is shown and the key box is cleared. On
        /// success, either the apply step starts, the license data is saved, or the server message
        /// is shown.
        /// </summary>
        public void GetResponcebgw(string resp)
        {
            try
            {
                if (resp.StartsWith("failed:"))
                {
                    string message = "";
                    if (resp.Contains("status"))
                    {
                        // Only the text between the first and second colon is wrapped and parsed.
                        // For example, "failed:<status>0</status><message>Bad key</message>"
                        // yields the message "Bad key", and anything after a later colon is
                        // dropped.
                        resp = "<item>" + resp.Split(':')[1] + "</item>";
                        var xlm = XElement.Parse(resp);
                        var status = xlm.Descendants("status").First().Value;
                        message = xlm.Descendants("message").First().Value;

                    }
                    else
                    {
                        message = resp.Split(':')[1];
                    }
                    if (CustomMessageBox.Show(message, PkiWinApi.API.AppName) == DialogResult.OK)
                    {
                        txtkey.Text = "";
                    }
                }
                else
                {
                    var xmldoc = XElement.Parse(resp);
                    var message = xmldoc.Element("message").Value;
                    if (string.IsNullOrEmpty(message))
                    {
                        CustomMessageBox.Show("Some error occured", PkiWinApi.API.AppName);
                        return;
                    }
                    else
                    {
                        // The comparison ignores case. Execution then continues to the licdata
                        // check, so a validation reply without licdata also shows its message.
                        if (message.ToLower() == "Key is valid".ToLower())
                        {
                            ApplyKey();
                        }
                        if (xmldoc.Element("licdata") != null)
                        {
                            var licdata = xmldoc.Element("licdata").Value;
                            var resp2 = _Security.DecryptString(licdata);
                            if (resp2.Contains("licenses"))
                            {
                                var result = XElement.Parse(resp2);

                                if (result.Descendants("certificate") != null && result.Descendants("certificate").Count() > 0)
                                {
                                    var certifiacte = result.Descendants("certificate").First().Value;

                                    // GetFullPath resolves parts such as "..", so a certificate
                                    // name that leads outside the license folder fails the prefix
                                    // check. The exception is caught below, and the form stays
                                    // open.
                                    var licenseDir = Path.GetFullPath(CacheDir + "license/");
                                    var licensePath = Path.GetFullPath(Path.Combine(licenseDir, certifiacte));
                                    if (!licensePath.StartsWith(licenseDir, StringComparison.OrdinalIgnoreCase))
                                    {
                                        throw new InvalidDataException("Invalid certificate name in license data.");
                                    }

                                    // The file holds licdata as it was received, not the decrypted
                                    // text, and is named by the certificate value.
                                    File.WriteAllText(licensePath, licdata);
                                    CustomMessageBox.Show("License is downloaded", PkiWinApi.API.AppName);
                                }
                            }
                        }
                        else
                            CustomMessageBox.Show(message, PkiWinApi.API.AppName);
                    }


                }
                // Reached after every branch except the empty-message return. An exception skips
                // it, so the form is not closed.
                Close();
            }
            catch (Exception ex)
            {

                CustomMessageBox.Show(ex.Message, PkiWinApi.API.AppName);
            }
        }
        private void frmKey_Load(object sender, EventArgs e)
        {
            // Overwrites the version text set in the designer.
            lblver.Text = "v" + PkiWinApi.API.ExeVer;

            // Makes the trial button visible only for certificates whose issuer name contains this
            // fixed text.
            if (cert.IssuerName.Name.Contains("Capricorn"))
            {
                if (cert.NotBefore > DateTime.Now.AddMonths(-30))
                {
                    TimeSpan span = (DateTime.Now - cert.NotBefore);
                    // Days remaining in a 30-day window from the certificate start date. For
                    // example, a start date 12.5 days ago gives 30 - 12 = 18, and the button reads
                    // "Enable Trial for 18 Days". At 30 days or more, the button stays hidden, as
                    // set in the designer.
                    var days = 30 - (int)span.TotalDays;
                    if (days > 0)
                    {
                        btntrial.Visible = true;

                        btntrial.Text = "Enable Trial for " + days + " Days";
                    }

                }
            }
        }

        private void btntrial_Click(object sender, EventArgs e)
        {
            // Sends a fixed trial key through ApplyKey, which skips the textbox check because the
            // argument is not empty.
            ApplyKey("YOUR_TRIAL_LICENSE_KEY");


        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {

        }
    }
}
