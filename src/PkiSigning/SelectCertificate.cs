/*
 * Picks one certificate from a collection. GetSelectedCertificate returns the certificate directly
 * when there is exactly one; otherwise it shows this form, which lists each certificate by subject
 * and expiry. Every certificate is wrapped in a CertificateItem, so the list box displays its
 * ToString while keeping the certificate object, and SubmitSelection copies the chosen one into
 * SelectedCertificate. Failures are reported by filling error fields on the caller's
 * SignProperties.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing;
using pkiCommand;

namespace PKISigning
{
    public class SelectCertificate : Form
    {
        private ListBox listBox;
        private Button okButton;

        public X509Certificate2 SelectedCertificate { get; private set; }

        public SelectCertificate(X509Certificate2Collection certificates)
        {
            InitializeComponent();
            PopulateCertificateList(certificates);
        }

        private void InitializeComponent()
        {

            this.Text = "Select Certificate";
            this.Size = new Size(500, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            listBox = new ListBox
            {
                Width = 450,
                Height = 180,
                Location = new Point(20, 20),
                Font = new Font("Arial", 10) // Consistent font
            };

            okButton = new Button
            {
                Text = "OK",
                Width = 80,
                Location = new Point(200, 220),
                Font = new Font("Arial", 10) // Consistent font
            };

            okButton.Click += (sender, e) => SubmitSelection(); // Use OK button logic for selection

            this.Controls.Add(listBox);
            this.Controls.Add(okButton);
        }

        private void PopulateCertificateList(X509Certificate2Collection certificates)
        {
            listBox.Items.Clear();
            // Certificates are listed in collection order, and duplicates appear as separate
            // entries.
            foreach (var cert in certificates)
            {
                listBox.Items.Add(new CertificateItem(cert));
            }
        }

        private void SubmitSelection()
        {
            // With nothing selected the form stays open and only a warning is shown.
            if (listBox.SelectedIndex != -1)
            {
                SelectedCertificate = ((CertificateItem)listBox.SelectedItem).Certificate;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                CustomMessageBox.Show("Please select a certificate.", "Warning");
            }
        }

        /// <summary>
        /// pro is passed by ref and written only on the two failure paths, so on success it is left
        /// as it was.
        /// </summary>
        public static X509Certificate2 GetSelectedCertificate(X509Certificate2Collection certificates, ref SignProperties pro)
        {
            if (certificates == null || certificates.Count == 0)
            {
                pro.Error_Message = "Error: Certificate not found!";
                pro.Error_code = "CR-06";
                pro.status = "failed";
                return null;
            }

            if (certificates.Count == 1)
            {
                // A single certificate is returned without showing any dialog.
                return certificates[0];
            }

            using (SelectCertificate form = new SelectCertificate(certificates))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    return form.SelectedCertificate;
                }
                else
                {
                    // Closing the window without choosing ends here, because only SubmitSelection
                    // sets the result to OK.
                    pro.Error_Message = "User canceled the request.";
                    pro.Error_code = "OT-02";
                    pro.status = "failed";
                    return null;
                }
            }
        }
    }

    // Helper class for list items
    public class CertificateItem
    {
        public X509Certificate2 Certificate { get; }

        public CertificateItem(X509Certificate2 cert)
        {
            Certificate = cert;
        }

        public override string ToString()
        {
            // GetExpirationDateString gives the NotAfter date as a local time string formatted
            // with the current culture.
            return $"{Certificate.Subject} (Expires: {Certificate.GetExpirationDateString()})";
        }
    }

}
