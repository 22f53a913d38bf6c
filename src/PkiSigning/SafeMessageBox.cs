/*
 * Shows a message box owned by a Windows Forms control and runs it on that control's UI thread; it
 * does nothing if the owner is null or disposed.
 */
using System;
using System.Windows.Forms;

namespace PkiSigning
{
    public static class SafeMessageBox
    {
        public static void Show(Control owner,string message,string caption = "Info",MessageBoxButtons buttons = MessageBoxButtons.OK,MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            if (owner == null || owner.IsDisposed)
                return;

            if (owner.InvokeRequired)
            {
                // Invoke blocks the calling thread until the user closes the box.
                owner.Invoke(new Action(() =>
                {
                    MessageBox.Show(owner, message, caption, buttons, icon);
                }));
            }
            else
            {
                MessageBox.Show(owner, message, caption, buttons, icon);
            }
        }
    }
}
