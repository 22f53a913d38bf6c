/*
 * Shows a read-only summary of one X509 certificate in a fixed-size window. The constructor
 * formats nine certificate fields into text and puts that text in a scrolling text box with a
 * Close button. It then sets the window chrome. The form keeps only its controls, so showing
 * another certificate means building a new form.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing;
using System.Text;

namespace PKISigning
{
    public class CertificateDetailsForm : Form
    {
        private TextBox detailsTextBox;
        private Button closeButton;

        public CertificateDetailsForm(X509Certificate2 cert)
        {
            StringBuilder details = new StringBuilder();
            details.AppendLine($"Subject: {cert.Subject}");
            details.AppendLine($"Issuer: {cert.Issuer}");
            // NotBefore and NotAfter are local times formatted with the current culture.
            // FriendlyName is often empty, which leaves its label with nothing after it.
            details.AppendLine($"Valid From: {cert.NotBefore}");
            details.AppendLine($"Valid To: {cert.NotAfter}");
            details.AppendLine($"Thumbprint: {cert.Thumbprint}");
            details.AppendLine($"Serial Number: {cert.SerialNumber}");
            details.AppendLine($"Friendly Name: {cert.FriendlyName}");
            details.AppendLine($"Signature Algorithm: {cert.SignatureAlgorithm.FriendlyName}");
            details.AppendLine($"Public Key Algorithm: {cert.PublicKey.Oid.FriendlyName}");

            // The text box spans x 10 to 370 and y 10 to 190, and the button below it sits at y
            // 200, both inside the 400x270 window set at the end of the constructor.
            detailsTextBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = details.ToString(),
                Width = 360,
                Height = 180,
                Location = new Point(10, 10)
            };

            closeButton = new Button
            {
                Text = "Close",
                Width = 80,
                Location = new Point(290, 200),
                Font = new Font("Arial", 10) // Consistent font
            };

            // Close does not set DialogResult here, so a ShowDialog call on this form returns
            // Cancel.
            closeButton.Click += (sender, e) => this.Close();

            this.Controls.Add(detailsTextBox);
            this.Controls.Add(closeButton);

            this.Text = "Certificate Details";
            this.StartPosition = FormStartPosition.CenterScreen;
            // With a fixed border and no maximize or minimize button the window cannot be resized,
            // which keeps the hard-coded control positions valid.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Size = new Size(400, 270);
        }
    }
}
