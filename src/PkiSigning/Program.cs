/*
 * Starts the Windows Forms application with frmStart unless another instance appears to be
 * running, in which case it only shows a message box.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace PKISigning
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (IsApplicationAlreadyRunning())
            {
                MessageBox.Show("The application is already running", "PKI Solution.");
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frmStart());
            }
            
        }

        static bool IsApplicationAlreadyRunning()
        {
            // GetProcessesByName includes the current process, so a count above 1 means another
            // process has the same name.
            Process[] processes= Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (processes.Length > 1)
            {
                return true;
            }
            // The "host:port" string from GetIpAndPort is split on ':', and a server already
            // listening at that address also counts as a running instance.
            string[] address = pkiCommand.pkisupport.GetIpAndPort().Split(':');
            return pkiCommand.pkisupport.IsServerListening(address[0], address[1]);
        }
    }
}
