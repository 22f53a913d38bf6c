/*
 * Exercises the main window started once on its own STA thread and kept in a static field, so
 * every test in the class reuses the same running form and its HTTP listener. Before the form is
 * built, the listener address is written to the cache's app-info file; tests then reach the form
 * over HTTP or, for control and open-form access, through form.Invoke on the window's thread.
 * Further tests cover the already-running check against app-info, the progress form around a
 * request, the string encrypt/decrypt round trip and the licence check when infra.xml is absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using API.Utility;
using CertLicense;
using PKISigning.Controls;
using PKISigning.Views;
using Xunit;
using static PKISigning.Tests.StandIn;

namespace PKISigning.Tests
{
    /// <summary>The main window as the program starts it.</summary>
    public class StartTests
    {
        /// <summary>
        /// Assigned only in the Shown handler, so once non-null the form has been displayed and its
        /// message loop is running.
        /// </summary>
        static frmStart window;
        static string url;

        /// <summary>Starts the window once, on its own UI thread, with the port that app-info sets.</summary>
        static frmStart Window()
        {
            // No lock is taken; xUnit runs the tests of one class one after another, so only the
            // first call starts a window.
            if (window != null)
                return window;
            url = "http://127.0.0.1:" + FreePort() + "/";
            File.WriteAllText(Cache + "app-info", url.Substring(7).TrimEnd('/'));
            // Set either when the form is shown or when starting it throws, so the wait below ends
            // on both paths.
            var shown = new ManualResetEventSlim();
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var form = new frmStart();
                    form.Shown += (s, e) => { window = form; shown.Set(); };
                    // Blocks this thread for the form's lifetime, making it the form's UI thread.
                    Application.Run(form);
                }
                catch (Exception e)
                {
                    failure = e;
                    // Without this Set a failing constructor would leave the caller waiting the
                    // full 60 seconds.
                    shown.Set();
                }
            });
            // Windows Forms needs a single-threaded apartment thread for its message loop.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread lets the test host exit while the message loop is still running.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(60)));
            // The Set/Wait pair makes the failure written on the other thread visible here.
            Assert.Null(failure);
            return window;
        }

        [Fact]
        public void RunningWindowAnswersOnTheConfiguredPort()
        {
            Window();
            using (var client = new WebClient())
                Assert.Equal("PKI Solution. : Service is running", client.DownloadString(url + "isrunning"));
            Detected();
            // Passing url sends the request to the window's listener and expects the same answer
            // as the direct request in TokenTests.
            var answer = Send(Request("pkinetworksign", "SG", "xml", Base64("<a/>")), url);
            Assert.Equal(("CR-06", "Signing certificate not found!"), (answer.code, answer.error));
        }

        [Fact]
        public void SecondStartSeesTheListenerThatAppInfoNames()
        {
            // Reflection is needed because the check is a non-public static method of Program.
            var running = typeof(frmStart).Assembly.GetType("PKISigning.Program").GetMethod("IsApplicationAlreadyRunning", BindingFlags.NonPublic | BindingFlags.Static);
            Window();
            Assert.True((bool)running.Invoke(null, null));
            // Points app-info at a fresh free port with no listener; later Window calls return the
            // cached form and never rewrite the file.
            File.WriteAllText(Cache + "app-info", "127.0.0.1:" + FreePort());
            Assert.False((bool)running.Invoke(null, null));
        }

        [Fact]
        public void ButtonListsTheTokensCertificates()
        {
            var form = Window();
            Detected();
            // Controls may only be touched on their owning thread, so the click and read run
            // through Invoke; Single throws if the form has more than one button or panel.
            var rows = (ListControlItem[])form.Invoke(new Func<ListControlItem[]>(() =>
            {
                form.Controls.OfType<Button>().Single().PerformClick();
                return form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<ListControlItem>().ToArray();
            }));
            // Both sides are sorted, so the order in which rows are added does not matter.
            Assert.Equal(new[] { "Stand-in Encryptor EN", "Stand-in OCSP Signer SG", "Stand-in Revoked SG", "Stand-in Signer SG" },
                rows.Select(r => r.CertName + " " + r.Certtype).OrderBy(r => r));
            Assert.All(rows, r => Assert.False(r.licenseAvailable));
        }

        [Fact]
        public async Task ProgressStaysOpenUntilTheVendorRequestAnswers()
        {
            var form = Window();
            var answer = new TaskCompletionSource<string>();
            // Reads Application.OpenForms, so it is run through form.Invoke both times.
            Func<bool> progress = () => Application.OpenForms.OfType<frmProgress>().Any(f => f.Visible);
            Assert.True((bool)form.Invoke(new Func<bool>(() =>
            {
                var bgw = new BGW { Message = "Verify Key In progress, please wait...", CommandName = "licence", xmldata = "<validatekey><licensekey>K</licensekey></validatekey>" };
                bgw.ReturnCall += answer.SetResult;
                bgw.Start();
                // Checked inside the same Invoke call as Start, right after it returns.
                return progress();
            })));
            // Racing against a 30-second delay bounds the wait; Assert.Same fails if the delay
            // wins.
            Assert.Same(answer.Task, await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.StartsWith("failed:", await answer.Task);
            Assert.False((bool)form.Invoke(progress));
        }

        [Fact]
        public void VendorLinkValuesDecryptToThemselves()
        {
            Assert.Equal("pki-signing-solution", _Security.DecryptString(_Security.EncryptString("pki-signing-solution")));
        }

        [Fact]
        public void LicenceSyncRefusesWithoutTheIssuerList()
        {
            // File.Delete does not throw when the file is already absent.
            File.Delete(Cache + "infra.xml");
            Assert.StartsWith("skip:", Registration.IsLicenseAvailable(Signer, false));
            // Passes when the license directory is missing or holds no files.
            Assert.False(Directory.Exists(Cache + "license") && Directory.GetFiles(Cache + "license").Any());
        }
    }
}
