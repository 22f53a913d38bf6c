using System.Windows.Forms;

namespace PKISigning.Views
{
    public static class frmSelectCertificate
    {
        /// <summary>
        /// Asks the user for the token's PKCS#11 library; null when cancelled.
        /// </summary>
        public static string SelectPkcs11LibPath()
        {
            using (var dialog = new OpenFileDialog { Title = "Select the PKCS#11 library of your token", Filter = "PKCS#11 library (*.so)|*.so*|All files (*.*)|*.*" })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }
    }
}
