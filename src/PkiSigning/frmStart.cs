/*
 * The main window. On load it starts the XListener at the address from pkisupport and runs the
 * start-up configuration in the background, and it stops the listener when the form closes. The
 * button lists the token's signing certificates. It first checks that the token is present, then
 * asks for a PIN when pkisupport holds none, and then loads the PKCS#11 library from
 * pkisupport.sofilepath. The PIN stays cached in pkisupport.pin between clicks and is cleared when
 * the certificates can't be read.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using CertLicense;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using pkiCommand;
using PKISigning.Controls;
using PKISigning.SigningSolution;
using SigningSolution;

namespace PKISigning
{
    /// <summary>
    /// The main window: it runs the request listener and lists the token's certificates.
    /// </summary>
    public class frmStart : Form
    {
        /// <summary>
        /// The address is read from pkisupport once, when the form is created, so a changed IP or
        /// port only takes effect in a new form.
        /// </summary>
        private readonly XListener listener = new XListener("http://" + pkisupport.GetIpAndPort() + "/");
        private readonly Button btnCertificates = new Button { Text = "Show token certificates", Dock = DockStyle.Top, Height = 32 };
        private readonly FlowLayoutPanel pnlCertificates = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };

        public frmStart()
        {
            // AppName is set before Text reads it. The message boxes below also use it as their
            // caption.
            PkiWinApi.API.AppName = "PKI Solution.";
            Text = PkiWinApi.API.AppName;
            ClientSize = new Size(530, 400);
            // The Fill panel is added before the Top button because WinForms docks in reverse
            // z-order. This way the button takes the top strip first and the panel fills the rest;
            // the other order would put the panel under the button.
            Controls.Add(pnlCertificates);
            Controls.Add(btnCertificates);
            btnCertificates.Click += (sender, e) => ShowCertificates();
            Load += (sender, e) => Start();
            FormClosing += (sender, e) => listener.StopListen();
        }

        /// <summary>
        /// No resource holds other text, so a name stands for itself.
        /// </summary>
        public static string getResource(string name)
        {
            return name;
        }

        private void Start()
        {
            // The listener starts on Load, after the form is built, and runs until FormClosing
            // calls StopListen.
            listener.StartListen();
            // Task.Run keeps the start-up configuration off the UI thread. The outcome is only
            // logged: as normal when it starts with "success:", otherwise as an error.
            Task.Run(() =>
            {
                string result = startup.StartUpConfiguration();
                if (result.StartsWith("success:"))
                    logs.PrintLog("Start-up configuration: " + result);
                else
                    logs.Printerrorlog("Start-up configuration: " + result);
            });
        }

        private void ShowCertificates()
        {
            // The device is checked before any PIN prompt or library load, so the user gets no PIN
            // dialog without a token.
            if (global::UsbTokenDetector.GetUsbDeviceInfo(true) == null)
            {
                CustomMessageBox.Show("Token device not found.", PkiWinApi.API.AppName);
                return;
            }
            // The PIN dialog only appears when no PIN is cached. Cancelling leaves the state as it
            // was and shows nothing.
            if (string.IsNullOrEmpty(pkisupport.pin))
            {
                using (var pinForm = new PinEntryForm())
                {
                    if (pinForm.ShowDialog() != DialogResult.OK)
                        return;
                    pkisupport.pin = pinForm.Pin;
                }
            }
            var factories = new Pkcs11InteropFactories();
            // The library is loaded again on each click, in single-threaded mode, from the path
            // held in pkisupport.
            var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkisupport.sofilepath, AppType.SingleThreaded);
            var pairs = GetCertificateByToken.EnumerateCertificatesAndKeys(library, pkisupport.pin);
            if (pairs == null)
            {
                // The PIN is cleared so that the next click asks for it again instead of retrying
                // a wrong one.
                pkisupport.pin = null;
                CustomMessageBox.Show("PIN is incorrect or no certificates found.", PkiWinApi.API.AppName);
                return;
            }
            // The old list is only cleared after the certificates were read, so a failed attempt
            // leaves the earlier rows in place.
            pnlCertificates.Controls.Clear();
            foreach (var pair in pairs)
            {
                // A certificate without its key on the token (a CA's) is no signer's.
                if (pair.PrivateKey == null)
                    continue;
                // CKA_VALUE arrives as Base64 of the DER certificate.
                var cert = new X509Certificate2(Convert.FromBase64String(pair.Certificate["CKA_VALUE"]));
                pnlCertificates.Controls.Add(new ListControlItem
                {
                    Cert = cert,
                    CertName = cert.GetNameInfo(X509NameType.SimpleName, false),
                    Issuer = cert.GetNameInfo(X509NameType.SimpleName, true),
                    ValidFrom = "Expiry: " + cert.NotAfter.ToString("dd-MMM-yyyy"),
                    SN = cert.SerialNumber,
                    Org = CertificateInfo.GetSubjectFields(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert)).GetField("O"),
                    Certtype = pkisupport.IsEncryptionCertificate(cert) ? "EN" : "SG",
                    licenseAvailable = Registration.IsLicenseAvailable(cert, true).StartsWith("success:"),
                    Showbtn = true
                });
            }
        }
    }
}
