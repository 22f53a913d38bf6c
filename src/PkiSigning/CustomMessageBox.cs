/*
 * Provides a message-box replacement that uses the standard WinForms MessageBox when not running
 * on Mono, and otherwise builds its own dialog sized to the message text. Both public Show
 * overloads make the same runtime check and forward to either MessageBox.Show or the private
 * ShowCustom. ShowCustom measures the text, sizes a plain Form, adds OK or Yes/No buttons and
 * returns the clicked button's DialogResult from ShowDialog. The static methods build their own
 * Form rather than an instance of this class, and the custom path ignores the icon argument.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PKISigning
{
    public class CustomMessageBox : Form
    {
        private DialogResult result;

        public static DialogResult Show(string message, string title = "PKI Solution")
        {
            // Type.GetType returns null unless the Mono runtime's marker type is present, so
            // outside Mono the native MessageBox is used.
            if (Type.GetType("Mono.Runtime") == null)
            {
                return MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // The button set is fixed to OK, matching the native branch above.
                return ShowCustom(message, title, MessageBoxButtons.OK);
            }
        }

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return MessageBox.Show(message, title, buttons, icon);
            }
            else
            {
                // The icon argument is not passed on, so the custom dialog shows only text and
                // buttons.
                return ShowCustom(message, title, buttons);
            }
        }

        private static DialogResult ShowCustom(string message, string title, MessageBoxButtons buttons)
        {
            using (Form form = new Form())
            {
                form.Text = title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.TopMost = true;

                // The text is wrapped at 600 pixels wide with unlimited height. For example, a
                // message measuring 250x40 gives a form width of max(300, 310) = 310 and a height
                // of 40 + 50 + 60 = 150.
                Size textSize = TextRenderer.MeasureText(message, SystemFonts.MessageBoxFont, new Size(600, 0), TextFormatFlags.WordBreak);
                int padding = 60;
                int buttonHeight = 50;
                // The 300-pixel minimum keeps the form wide enough for the two Yes/No buttons.
                int formWidth = Math.Max(300, textSize.Width + padding);
                int formHeight = textSize.Height + buttonHeight + padding;
                form.Width = formWidth;
                form.Height = formHeight;

                // The label leaves 20 pixels of the form width on each side, and its height equals
                // the measured text height.
                Label label = new Label
                {
                    Left = 20,
                    Top = 20,
                    Width = formWidth - 40,
                    Height = textSize.Height,
                    AutoSize = false,
                    Text = message,
                    Font = SystemFonts.MessageBoxFont,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                form.Controls.Add(label);

                // Determine which buttons to show and add them.
                if (buttons == MessageBoxButtons.OK)
                {
                    // Buttons are placed from ClientSize, which excludes the title bar and
                    // borders, so they sit 50 pixels above the inner bottom edge. For example, a
                    // 294-wide client area gives Left = (294 - 80) / 2 = 107.
                    Button okButton = new Button
                    {
                        Text = "OK",
                        Width = 80,
                        Height = 30,
                        Left = (form.ClientSize.Width - 80) / 2,
                        Top = form.ClientSize.Height - 50,
                        DialogResult = DialogResult.OK
                    };
                    form.Controls.Add(okButton);
                    form.AcceptButton = okButton;
                }
                else if (buttons == MessageBoxButtons.YesNo)
                {
                    // Yes ends 10 pixels left of the centre and No starts 10 pixels right of it,
                    // leaving a 20-pixel gap.
                    Button yesButton = new Button
                    {
                        Text = "Yes",
                        Width = 80,
                        Height = 30,
                        Left = form.ClientSize.Width / 2 - 90,
                        Top = form.ClientSize.Height - 50,
                        DialogResult = DialogResult.Yes
                    };
                    Button noButton = new Button
                    {
                        Text = "No",
                        Width = 80,
                        Height = 30,
                        Left = form.ClientSize.Width / 2 + 10,
                        Top = form.ClientSize.Height - 50,
                        DialogResult = DialogResult.No
                    };
                    form.Controls.Add(yesButton);
                    form.Controls.Add(noButton);
                    // Enter triggers Yes and Escape triggers No.
                    form.AcceptButton = yesButton;
                    form.CancelButton = noButton;
                }

                // Any other MessageBoxButtons value adds no button, so that dialog can only be
                // dismissed by closing the window.
                return form.ShowDialog();
            }
        }
    }
}
