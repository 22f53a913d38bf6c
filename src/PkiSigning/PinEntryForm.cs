/*
 * Prompts for a PIN in a masked text box and exposes the typed text through Pin. Pressing OK or
 * Enter both go through SubmitPin, which stores the text, sets DialogResult to OK and closes the
 * form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PKISigning
{
    public class PinEntryForm : Form
    {
        private TextBox pinTextBox;
        private Button okButton;
        /// <summary>
        /// Stays null when the window is closed without submitting, and in that case ShowDialog
        /// does not return OK.
        /// </summary>
        private string pin;

        public string Pin
        {
            get { return pin; }
        }

        public PinEntryForm()
        {
            pinTextBox = new TextBox { UseSystemPasswordChar = true, Width = 200, Location = new Point(10, 10) };
            okButton = new Button { Text = "OK", Width = 80, Location = new Point(130, 60), Font = new Font("Arial", 10) };

            okButton.Click += (sender, e) => SubmitPin();

            pinTextBox.KeyPress += (sender, e) =>
            {
                if (e.KeyChar == '\r')
                {
                    SubmitPin();
                    // Marks Enter as handled so the text box does not process the key any further.
                    e.Handled = true;
                }
            };

            Controls.Add(pinTextBox);
            Controls.Add(okButton);

            Text = "Enter PIN";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(250, 120);
        }

        private void SubmitPin()
        {
            // An empty string is accepted, since no length or content check is made.
            pin = pinTextBox.Text;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
