/*
 * A small fixed-size progress dialog with a message label, a marquee progress bar and a Cancel
 * button that raises the Canceled event. Its window class disables the title-bar close button, and
 * the icon is loaded from Resources/PKISigning.ico beside the assembly when that file exists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PKISigning.Views
{
    public class frmProgress : Form
    {
        /// <summary>
        /// Win32 class style that disables the Close item on the window's title bar and system
        /// menu.
        /// </summary>
        private const int CS_NOCLOSE = 0x200;
        private IContainer components;
        private Button btnCancel;
        private ProgressBar progressBar1;
        private Label labelMessage;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Applied through CreateParams, so it takes effect when the window handle is
                // created.
                cp.ClassStyle |= CS_NOCLOSE;  // Remove the close button
                return cp;
            }
        }

        /// <summary>
        /// Write-only; the caller cannot read back the text shown.
        /// </summary>
        public string Message
        {
            set => labelMessage.Text = value;
        }
        public int ProgressValue
        {
            // ProgressBar throws when the value is outside its Minimum to Maximum range, and in
            // marquee style the bar animates regardless of Value.
            set => progressBar1.Value = value;  // Method to update progress bar
        }

        public frmProgress()
        {
            InitializeComponent();
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Copies the delegate first so a handler removed between the null check and the call
            // cannot cause a null reference.
            var handler = Canceled;
            if( handler != null )
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> Canceled;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The icon file is optional: when it is missing the form keeps its default icon and no
        /// error is raised.
        /// </summary>
        private void InitializeComponent()
        {
            string resourcePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmProgress));
            this.btnCancel = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelMessage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(108, 59);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(btnCancel_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(13, 30);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(269, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 7;
            // 
            // labelMessage
            // 
            this.labelMessage.AutoSize = true;
            this.labelMessage.Location = new System.Drawing.Point(10, 9);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(127, 13);
            this.labelMessage.TabIndex = 6;
            this.labelMessage.Text = "In progress, please wait...";
            // 
            // frmProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(293, 90);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelMessage);
            string iconPath = System.IO.Path.Combine(resourcePath, "Resources/PKISigning.ico");
            if (System.IO.File.Exists(iconPath))
            {
                using (Bitmap bmp = new Bitmap(iconPath))
                {
                    this.Icon = ConvertBitmapToIcon(bmp);
                }
            }
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmProgress";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Browser Signing Solution.";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Saves the bitmap as PNG into memory and decodes it again, then builds the icon from that
        /// copy's icon handle.
        /// </summary>
        private Icon ConvertBitmapToIcon(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Save the bitmap into a memory stream
                bitmap.Save(ms, ImageFormat.Png);

                // Convert the stream back into a bitmap (so it retains the original size)
                using (Bitmap tempBitmap = new Bitmap(ms))
                {
                    // Return the icon
                    return Icon.FromHandle(tempBitmap.GetHicon());
                }
            }
        }
    }
}
