/*
 * Shows one certificate as a rounded, gradient-filled list row with its name, expiry, type label
 * and small icons whose tooltips carry issuer, serial number and organisation. Property setters
 * store values and call Refresh, but labels, icons and tooltips are copied from the stored fields
 * only in the Load handler, so the owner should set them before the control is loaded. Mouse
 * handlers and a polling timer track press and hover state, which the Paint handler turns into a
 * colour scheme. The licence buttons pass the certificate to Registration methods and parse
 * replies shaped "status:message", setting licenseAvailable and the licence icon on success.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using PKISigning.Configs;
using CertLicense;
using PKISigning.Views;

namespace PKISigning.Controls
{
    public class ListControlItem : UserControl
    {
        private IContainer components;
        private Label certty;
        private PictureBox pbOrg;
        private PictureBox pbCA;
        private Label lblCertName;
        private PictureBox btnViewCert;
        private Timer tmrMouseLeave;
        private PictureBox btnBuyLicence;
        private PictureBox btnRefresh;
        private ImageList imageList1;
        private PictureBox pbSN;
        private Label lblExpiry;
        private ImageList imageList2;

        /// <summary>
        /// Folder of the executing assembly; every image is read from its Resources subfolder with
        /// Image.FromFile, which throws if a file is missing and so aborts construction.
        /// </summary>
        private string ApplicationRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Scratch values reused by InitializeComponent while it builds the two licence-button
        /// image paths.
        /// </summary>
        string folderName = "", imagePath = "";
        /// <summary>
        /// InitializeComponent adds this tooltip to components, so Dispose releases it together
        /// with the timer and the image lists.
        /// </summary>
        ToolTip toolTip1 = new ToolTip();

        private X509Certificate2 _Cert;
        /// <summary>
        /// Bracketed placeholders stay in place whenever the owner never sets the matching
        /// property.
        /// </summary>
        private string _CertName = "[Cert Name]";
        private string _Issuer = "[Issuer]";
        private string _ValidFrom = "[Valid From]";
        private string _SN = "[SN]";
        private string _Org = "[Organisation]";
        /// <summary>
        /// Compared with "EN" in Load; any other value keeps the "Signing" label and the signing
        /// icon.
        /// </summary>
        private string _Certtype = "[SerialNumber]";
        private bool _licenseAvailable = false;
        private bool _Showbtn = false;

        /// <summary>
        /// _Selected, bState and bMouse together pick the border and gradient colours in
        /// Paint_DrawBackground.
        /// </summary>
        private bool _Selected = false;
        private ButtonState bState = ButtonState.ButtonUp;
        private MouseCapture bMouse = MouseCapture.Outside;

        /// <summary>
        /// Disabled takes precedence over selection when colours are chosen in
        /// Paint_DrawBackground.
        /// </summary>
        private enum ButtonState
        {
            ButtonUp,
            ButtonDown,
            Disabled
        }

        private enum MouseCapture
        {
            Outside,
            Inside
        }

        public ListControlItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposing components releases the timer, both image lists and the tooltip that were
        /// registered with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed 484x75 layout, fills imageList1 and imageList2 from disk before
        /// anything reads them, starts btnBuyLicence hidden, sets a 10 ms timer interval, and wires
        /// the Load, Paint and mouse handlers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            components.Add(toolTip1);
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ListControlItem));
            certty = new Label();
            lblCertName = new Label();
            tmrMouseLeave = new Timer(components);
            imageList1 = new ImageList(components);
            lblExpiry = new Label();
            imageList2 = new ImageList(components);
            pbOrg = new PictureBox();
            pbCA = new PictureBox();
            btnViewCert = new PictureBox();
            btnBuyLicence = new PictureBox();
            btnRefresh = new PictureBox();
            pbSN = new PictureBox();
            ((ISupportInitialize)pbOrg).BeginInit();
            ((ISupportInitialize)pbCA).BeginInit();
            ((ISupportInitialize)btnViewCert).BeginInit();
            ((ISupportInitialize)btnBuyLicence).BeginInit();
            ((ISupportInitialize)btnRefresh).BeginInit();
            ((ISupportInitialize)pbSN).BeginInit();
            SuspendLayout();
            // 
            // certty
            // 
            certty.BackColor = Color.Transparent;
            certty.Font = new Font("Arial", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            certty.ForeColor = Color.DarkOrange;
            certty.Location = new Point(12, 50);
            certty.Name = "certty";
            certty.Size = new Size(60, 14);
            certty.TabIndex = 21;
            certty.Text = "Signing";
            certty.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblCertName
            // 
            lblCertName.AutoSize = true;
            lblCertName.BackColor = Color.Transparent;
            lblCertName.Font = new Font("Bahnschrift", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblCertName.Location = new Point(75, 11);
            lblCertName.Name = "lblCertName";
            lblCertName.Size = new Size(66, 16);
            lblCertName.TabIndex = 17;
            lblCertName.Text = "CertName";
            // 
            // tmrMouseLeave
            // 
            tmrMouseLeave.Interval = 10;
            tmrMouseLeave.Tick += new EventHandler(tmrMouseLeave_Tick);
            // 
            // imageList1
            // 
            LoadImages();
            // 
            // lblExpiry
            // 
            lblExpiry.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            lblExpiry.AutoSize = true;
            lblExpiry.BackColor = Color.Transparent;
            lblExpiry.Font = new Font("Bahnschrift", 9.75F);
            lblExpiry.ForeColor = Color.DimGray;
            lblExpiry.Location = new Point(218, 35);
            lblExpiry.Name = "lblExpiry";
            lblExpiry.Size = new Size(44, 16);
            lblExpiry.TabIndex = 16;
            lblExpiry.Text = "Expiry";
            // 
            // imageList2
            // 
            LoadImages2();
            // 
            // pbOrg
            // 
            pbOrg.BackColor = Color.Transparent;
            pbOrg.Location = new Point(103, 36);
            pbOrg.Name = "pbOrg";
            pbOrg.Size = new Size(15, 15);
            pbOrg.SizeMode = PictureBoxSizeMode.StretchImage;
            pbOrg.TabIndex = 19;
            pbOrg.TabStop = false;
            // 
            // pbCA
            // 
            pbCA.BackColor = Color.Transparent;
            pbCA.Location = new Point(79, 36);
            pbCA.Name = "pbCA";
            pbCA.Size = new Size(15, 15);
            pbCA.SizeMode = PictureBoxSizeMode.StretchImage;
            pbCA.TabIndex = 18;
            pbCA.TabStop = false;
            // 
            // btnViewCert
            // 
            btnViewCert.BackColor = Color.Transparent;
            btnViewCert.BackgroundImageLayout = ImageLayout.Center;
            btnViewCert.Location = new Point(23, 11);
            btnViewCert.Name = "btnViewCert";
            btnViewCert.Size = new Size(36, 38);
            btnViewCert.TabIndex = 13;
            btnViewCert.TabStop = false;
            btnViewCert.Click += new EventHandler(btnViewCert_Click);
            // 
            // btnBuyLicence
            // 
            btnBuyLicence.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBuyLicence.BackColor = Color.Transparent;
            btnBuyLicence.ErrorImage = null;
            folderName = "Resources/buy.png";
            imagePath = Path.Combine(ApplicationRootPath, folderName);
            Image buyImage = Image.FromFile(imagePath);
            btnBuyLicence.Image = buyImage;
            btnBuyLicence.Location = new Point(426, 17);
            btnBuyLicence.Name = "btnBuyLicence";
            btnBuyLicence.Size = new Size(15, 15);
            btnBuyLicence.SizeMode = PictureBoxSizeMode.StretchImage;
            btnBuyLicence.TabIndex = 15;
            btnBuyLicence.TabStop = false;
            btnBuyLicence.Visible = false;
            btnBuyLicence.Click += new EventHandler(btnBuyLicence_Click);
            // 
            // btnRefresh
            // 
            btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRefresh.BackColor = Color.Transparent;
            btnRefresh.ErrorImage = null;
            folderName = "Resources/buy.png";
            imagePath = Path.Combine(ApplicationRootPath, folderName);
            Image refreshImage = Image.FromFile(imagePath);
            btnRefresh.Image = refreshImage;
            btnRefresh.Location = new Point(450, 17);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(15, 15);
            btnRefresh.SizeMode = PictureBoxSizeMode.StretchImage;
            btnRefresh.TabIndex = 14;
            btnRefresh.TabStop = false;
            btnRefresh.Tag = "Buy now";
            btnRefresh.Click += new EventHandler(btnRefresh_Click);
            // 
            // pbSN
            // 
            pbSN.BackColor = Color.Transparent;
            pbSN.Location = new Point(127, 36);
            pbSN.Name = "pbSN";
            pbSN.Size = new Size(15, 15);
            pbSN.SizeMode = PictureBoxSizeMode.StretchImage;
            pbSN.TabIndex = 20;
            pbSN.TabStop = false;
            // 
            // ListControlItem
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.AliceBlue;
            Controls.Add(certty);
            Controls.Add(pbOrg);
            Controls.Add(pbCA);
            Controls.Add(lblCertName);
            Controls.Add(btnViewCert);
            Controls.Add(btnBuyLicence);
            Controls.Add(btnRefresh);
            Controls.Add(pbSN);
            Controls.Add(lblExpiry);
            Name = "ListControlItem";
            Size = new Size(484, 75);
            Load += new EventHandler(ListControlItem_Load);
            Paint += new PaintEventHandler(PaintEvent);
            MouseClick += new MouseEventHandler(ListControlItem_MouseClick);
            MouseDown += new MouseEventHandler(ListControlItem_MouseDown);
            MouseEnter += new EventHandler(ListControlItem_MouseEnter);
            MouseUp += new MouseEventHandler(ListControlItem_MouseUp);
            ((ISupportInitialize)pbOrg).EndInit();
            ((ISupportInitialize)pbCA).EndInit();
            ((ISupportInitialize)btnViewCert).EndInit();
            ((ISupportInitialize)btnBuyLicence).EndInit();
            ((ISupportInitialize)btnRefresh).EndInit();
            ((ISupportInitialize)pbSN).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Raised only when a click turns Selected from false to true; the item never clears its
        /// own selection, so the owner must deselect the other items.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;
        public delegate void SelectionChangedEventHandler(object sender);

        /// <summary>
        /// Used by both licence handlers and by the certificate details dialog; Refresh here only
        /// repaints the background.
        /// </summary>
        public X509Certificate2 Cert
        {
            get => _Cert;
            set { _Cert = value; Refresh(); }
        }

        public string CertName
        {
            get => _CertName;
            set
            {
                _CertName = value;
                Refresh();
            }
        }

        public string Issuer
        {
            get => _Issuer;
            set
            {
                _Issuer = value;
                Refresh();
            }
        }

        public string ValidFrom
        {
            get => _ValidFrom;
            set
            {
                _ValidFrom = value;
                Refresh();
            }
        }
        public string SN
        {
            get => _SN;
            set
            {
                _SN = value;
                Refresh();
            }
        }

        public string Org
        {
            get => _Org;
            set
            {
                _Org = value;
                Refresh();
            }
        }

        public string Certtype
        {
            get => _Certtype;
            set
            {
                _Certtype = value;
                Refresh();
            }
        }

        /// <summary>
        /// Setting true swaps btnRefresh to imageList1 index 0 (ok.png) with a "License Available"
        /// tooltip; setting false leaves the current image and tooltip unchanged.
        /// </summary>
        public bool licenseAvailable
        {
            get => _licenseAvailable;
            set
            {
                _licenseAvailable = value;
                if (_licenseAvailable)
                {
                    btnRefresh.Image = imageList1.Images[0];
                    toolTip1.SetToolTip(btnRefresh, "License Available");
                }
                Refresh();
            }
        }


        public bool Selected
        {
            get => _Selected;
            set { _Selected = value; Refresh(); }
        }

        /// <summary>
        /// Read only in Load, where false hides both licence buttons; btnBuyLicence is already
        /// hidden by InitializeComponent and is not made visible anywhere in this class.
        /// </summary>
        public bool Showbtn
        {
            get => _Showbtn;
            set { _Showbtn = value; Refresh(); }
        }

        /// <summary>
        /// A click on an already selected item does nothing and raises no event.
        /// </summary>
        private void ListControlItem_MouseClick(object sender, MouseEventArgs e)
        {
            if (Selected == false)
            {
                Selected = true;
                SelectionChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Only the control's own surface raises this; presses on child picture boxes and labels do
        /// not change bState.
        /// </summary>
        private void ListControlItem_MouseDown(object sender, MouseEventArgs e)
        {
            bState = ButtonState.ButtonDown;
            Refresh();
        }

        /// <summary>
        /// There is no MouseLeave handler, so the timer is started here to poll the cursor and
        /// detect when it leaves.
        /// </summary>
        private void ListControlItem_MouseEnter(object sender, EventArgs e)
        {
            bMouse = MouseCapture.Inside;
            tmrMouseLeave.Start();
            Refresh();
        }

        private void ListControlItem_MouseUp(object sender, MouseEventArgs e)
        {
            bState = ButtonState.ButtonUp;
            Refresh();
        }

        /// <summary>
        /// Converts the screen cursor position to client coordinates; with Width 484, a cursor at
        /// client X=490 counts as outside, so the timer stops and the row repaints as not hovered,
        /// while X=484 still counts as inside.
        /// </summary>
        private void tmrMouseLeave_Tick(object sender, EventArgs e)
        {
            var p = MousePosition;
            Point cp = PointToClient(p);
            bool bOutside = cp.X < 0 | cp.Y < 0 | cp.X > Width | cp.Y > Height;
            if (bOutside)
            {
                tmrMouseLeave.Stop();
                bMouse = MouseCapture.Outside;
                Refresh();
                return;
            }
            bMouse = MouseCapture.Inside;
        }

        /// <summary>
        /// Traces a rounded outline with 5-pixel corner arcs, picks a border brush and a
        /// five-colour gradient from bState, _Selected and bMouse, then fills and outlines the
        /// shape.
        /// </summary>
        private void Paint_DrawBackground(Graphics gfx)
        {
            // Width-1 and Height-1 keep the right and bottom border strokes inside the client
            // area.
            Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
            using var path = new GraphicsPath();
            path.StartFigure(); 
            path.AddArc(new Rectangle(rc.Left, rc.Top, 5, 5), 180, 90);
            path.AddLine(rc.Left + 5, 0, rc.Right - 5, 0);
            path.AddArc(new Rectangle(rc.Right - 5, 0, 5, 5), -90, 90);
            path.AddLine(rc.Right, 5, rc.Right, rc.Bottom - 5);
            path.AddArc(new Rectangle(rc.Right - 5, rc.Bottom - 5, 5, 5), 0, 90);
            path.AddLine(rc.Right - 5, rc.Bottom, rc.Left + 5, rc.Bottom);
            path.AddArc(new Rectangle(rc.Left, rc.Height - 5, 5, 5), 90, 90);
            path.CloseFigure();
            Color[] cColors = null;
            SolidBrush brBorder = null;
            if(bState == ButtonState.Disabled)
            {
                brBorder = ColorSchemes.DisabledBorder;
                cColors = ColorSchemes.DisabledAllColor;
            }
            else if (_Selected)
            {
                brBorder = ColorSchemes.SelectedBorder;
                if (bState == ButtonState.ButtonUp & bMouse == MouseCapture.Outside) // Normal
                {
                    cColors = ColorSchemes.SelectedNormal;
                }
                else if (bState == ButtonState.ButtonUp & bMouse == MouseCapture.Inside) // Hover
                {
                    cColors = ColorSchemes.SelectedHover;
                }
                else if (bState == ButtonState.ButtonDown & bMouse == MouseCapture.Outside) // Control Not Pressed
                {
                    // Button held down with the cursor outside: returns before any fill, so
                    // nothing is painted for this state.
                    return;
                }
                else if (bState == ButtonState.ButtonDown & bMouse == MouseCapture.Inside) // Pressed
                {
                    cColors = ColorSchemes.SelectedPressed;
                }
            }
            else
            {
                brBorder = ColorSchemes.UnSelectedBorder;
                if (bState == ButtonState.ButtonUp & bMouse == MouseCapture.Outside) // Normal
                {
                    // The unselected normal state overrides the unselected border with the
                    // disabled border brush.
                    brBorder = ColorSchemes.DisabledBorder;
                    cColors = ColorSchemes.UnSelectedNormal;
                }
                else if (bState == ButtonState.ButtonUp & bMouse == MouseCapture.Inside) // Hover
                {
                    cColors = ColorSchemes.UnSelectedHover;
                }
                else if (bState == ButtonState.ButtonDown & bMouse == MouseCapture.Outside) // Control Not Pressed
                {
                    return;
                }
                else if (bState == ButtonState.ButtonDown & bMouse == MouseCapture.Inside) // Pressed
                {
                    cColors = ColorSchemes.UnSelectedPressed;
                }
            }
            // The White and Black end colours are replaced once InterpolationColors is assigned
            // below.
            using var brBackgournd = new LinearGradientBrush(rc, Color.White, Color.Black, LinearGradientMode.Vertical);
            var blend = new ColorBlend();
            blend.Colors = cColors;
            // Five stops, so every ColorSchemes array assigned to cColors must hold exactly five
            // colours or setting InterpolationColors throws.
            blend.Positions = new float[] { 0F, 0.1F, 0.9F, 0.95F, 1F };
            brBackgournd.InterpolationColors = blend;
            gfx.FillPath(brBackgournd, path);
            using (var pen = new Pen(brBorder))
                gfx.DrawPath(pen, path);

            // When the cursor is outside, a one-pixel bottom line fading white to light grey to
            // white separates this row from the next; the Blue and Yellow endpoints are replaced
            // by the blend.
            if (bMouse == MouseCapture.Outside)
            {
                rc = new Rectangle(rc.Left, Height - 1, rc.Width, 1);
                using var brLine = new LinearGradientBrush(rc, Color.Blue, Color.Yellow, LinearGradientMode.Horizontal);
                blend = new ColorBlend();
                blend.Colors = new Color[] { Color.White, Color.LightGray, Color.White };
                blend.Positions = new float[] { 0F, 0.5F, 1F };
                brLine.InterpolationColors = blend;
                gfx.FillRectangle(brLine, rc);
            }
        }
        private void Paint_DrawButton(Graphics gfx)
        {
            var sFormat = new StringFormat();
            sFormat.Trimming = StringTrimming.EllipsisCharacter;
            var newRec = new Rectangle(40, 0, btnBuyLicence.Left - 40 - 6, Height); 
        }

        /// <summary>
        /// Background first, then the button layer, so anything drawn by Paint_DrawButton sits on
        /// top of the gradient.
        /// </summary>
        private void PaintEvent(object sender, PaintEventArgs e)
        {
            Graphics gfx = e.Graphics;
            Paint_DrawBackground(gfx);
            Paint_DrawButton(gfx);
        }

        /// <summary>
        /// Asks Registration whether a licence exists; "success:" marks it available, "skip:"
        /// suppresses the purchase prompt, and any other reply offers a purchase that first
        /// requires a successful signature with the certificate.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            if (licenseAvailable == false)
            {
                var resp = Registration.IsLicenseAvailable(Cert, false);

                logs.PrintLog("Registrationresp" + resp);
                if (resp.StartsWith("success:"))
                {
                    // Going through the property setter also updates btnRefresh's image and
                    // tooltip, in addition to btnBuyLicence below.
                    licenseAvailable = true;
                    btnBuyLicence.Image = imageList1.Images[0];
                    toolTip1.SetToolTip(btnBuyLicence, "License Available");
                }
                else
                {
                    if (resp.StartsWith("skip:") == false && CustomMessageBox.Show("Do you want to buy License?", "PKI Solution.") == DialogResult.Yes)
                    {
                        pkiCommand.SignProperties param = new pkiCommand.SignProperties();
                        // Wraps the current Windows file time in an item element and
                        // Base64-encodes it, so each attempt signs different data.
                        byte[] byteArray = Encoding.UTF8.GetBytes("<item>" + DateTime.Now.ToFileTime().ToString() + "</item>");
                        param.data = Convert.ToBase64String(byteArray);
                        pkiCommand.DocSigner.SignXml(Cert, ref param);
                        // Only a status of "ok" opens frmKey for this certificate; any other
                        // status shows the signer's error message and code.
                        if (param.status == "ok")
                        {
                            var frmKey = new frmKey();
                            frmKey.cert = Cert;
                            frmKey.ShowDialog();
                        }
                        else
                        {
                            CustomMessageBox.Show(param.Error_Message + "-" + param.Error_code, "PKI Solution.");
                        }
                    }
                    else
                    {
                        // Split(':')[1] keeps only the text between the first and second colon,
                        // e.g. "failed:bad:x" shows "bad"; the exact text "license not found", in
                        // any case, is not shown.
                        if (resp.Split(':')[1].ToLower() != "license not found")
                            CustomMessageBox.Show(resp.Split(':')[1], "PKI Solution.");
                    }
                }
            }
        }

        /// <summary>
        /// An expired licence reply prompts for renewal and calls CertBuyNow again; the success
        /// check below then applies to whichever reply came last, including the retry.
        /// </summary>
        private void btnBuyLicence_Click(object sender, EventArgs e)
        {
            if (licenseAvailable == false)
            {
                var resp = Registration.CertBuyNow(Cert);
                // Prefix match, so the reply must start with exactly this lower-case text to be
                // treated as an expiry.
                if (resp.StartsWith("failed:license validity expired"))
                {
                    var dialogResult = CustomMessageBox.Show("license validity expired, Do you want to renew License?", "PKI Solution");
                    if (dialogResult == DialogResult.Yes)
                    {
                        resp = Registration.CertBuyNow(Cert);
                        if (resp.StartsWith("failed:"))
                        {
                            CustomMessageBox.Show(resp.Split(':')[1], "PKI Solution.");
                        }
                    }
                }
                else
                if (resp.StartsWith("failed:"))
                {
                    CustomMessageBox.Show(resp.Split(':')[1], "PKI Solution.");
                }
                // Success updates the flag, the licence icon and its tooltip, then shows the
                // message part of the reply.
                if (resp.StartsWith("success:"))
                {
                    licenseAvailable = true;
                    btnBuyLicence.Image = imageList1.Images[0];
                    toolTip1.SetToolTip(btnBuyLicence, "License Available");
                    CustomMessageBox.Show(resp.Split(':')[1], "PKI Solution.");
                }
            }
        }

        /// <summary>
        /// Copies the stored fields into the labels, icons and tooltips once, so values set after
        /// loading reach only the paint code and the licence handlers.
        /// </summary>
        private void ListControlItem_Load(object sender, EventArgs e)
        {
            // Indices follow the load order in LoadImages: 4 is setting.png, 5 is settings.png, 6
            // is Subtraction.png.
            pbCA.Image = imageList1.Images[4];
            pbOrg.Image = imageList1.Images[5];
            pbSN.Image = imageList1.Images[6];
            lblExpiry.Text = _ValidFrom;
            lblCertName.Text = FirstCharToUpper(this._CertName);
            // Exact, case-sensitive comparison; "en" keeps the signing text and colour.
            if (this.Certtype == "EN")
            {
                certty.Text = "Encryption";
                certty.ForeColor = Color.Green;
            }

            // Delays are in milliseconds: tooltips appear after one second and close after five.
            toolTip1.AutoPopDelay = 5000;
            toolTip1.InitialDelay = 1000;
            toolTip1.ReshowDelay = 500;
            toolTip1.ShowAlways = true;
            toolTip1.SetToolTip(btnRefresh, "License Sync");
            toolTip1.SetToolTip(btnViewCert, "View Certificate");
            toolTip1.SetToolTip(pbCA, Issuer);
            toolTip1.SetToolTip(pbSN, SN);
            toolTip1.SetToolTip(pbOrg, Org);
            if (this.Certtype == "EN")
            {
                // imageList2 index 2 is Group 14586.png and index 3 is seying.png, scaled to the
                // 36x38 size of btnViewCert.
                btnViewCert.Image = imageList2.Images[2];
            }
            else
            {
                btnViewCert.Image = imageList2.Images[3];
            }
            if (_Showbtn == false)
            {
                btnBuyLicence.Visible = false;
                btnRefresh.Visible = false;
            }
            // Reapplies the licence icon here as well as in the setter, so a value set before
            // loading is still shown.
            if (_licenseAvailable)
            {
                btnRefresh.Image = imageList1.Images[0];
                toolTip1.SetToolTip(btnRefresh, "License Available");
            }
            else
            {
                toolTip1.SetToolTip(btnBuyLicence, "Buy License for this certificate");
            }

        }

        /// <summary>
        /// Loads seven files in a fixed order because other code selects images by index (0, 4, 5,
        /// 6), not by key; indices 1 and 4 are both setting.png under the same key.
        /// </summary>
        private void LoadImages()
        {
            string containerDirectory = "Resources";
            string okImagePath = Path.Combine(ApplicationRootPath, containerDirectory, "ok.png");
            string settingPath = Path.Combine(ApplicationRootPath, containerDirectory, "setting.png");
            string groupPath = Path.Combine(ApplicationRootPath, containerDirectory, "Group 14586.png");
            string seyingPath = Path.Combine(ApplicationRootPath, containerDirectory, "seying.png");
            string settingPath1 = Path.Combine(ApplicationRootPath, containerDirectory, "setting.png");
            string loadingpath = Path.Combine(ApplicationRootPath, containerDirectory, "settings.png");
            string subpath = Path.Combine(ApplicationRootPath, containerDirectory, "Subtraction.png");

            string[] filenames = new string[] { okImagePath, settingPath, groupPath, seyingPath, settingPath1, loadingpath, subpath  };

            imageList1.Images.Clear();
            imageList1.TransparentColor = Color.Transparent;

            imageList1.Images.Add("ok.png", Image.FromFile(filenames[0]));
            imageList1.Images.Add("setting.png", Image.FromFile(filenames[1]));
            imageList1.Images.Add("Group 14586.png", Image.FromFile(filenames[2]));
            imageList1.Images.Add("seying.png", Image.FromFile(filenames[3]));
            imageList1.Images.Add("setting.png", Image.FromFile(filenames[4]));
            imageList1.Images.Add("settings.png", Image.FromFile(filenames[5]));
            imageList1.Images.Add("Subtraction.png", Image.FromFile(filenames[6]));
        }

        /// <summary>
        /// Same order as LoadImages except index 4 is loading.gif, and ImageSize is set to 36x38 to
        /// match btnViewCert, whereas imageList1 keeps the default 16x16.
        /// </summary>
        private void LoadImages2()
        {
            string containerDirectory = "Resources";
            string okImagePath = Path.Combine(ApplicationRootPath, containerDirectory, "ok.png");
            string settingPath = Path.Combine(ApplicationRootPath, containerDirectory, "setting.png");
            string groupPath = Path.Combine(ApplicationRootPath, containerDirectory, "Group 14586.png");
            string seyingPath = Path.Combine(ApplicationRootPath, containerDirectory, "seying.png");
            string settingPath1 = Path.Combine(ApplicationRootPath, containerDirectory, "loading.gif");
            string loadingpath = Path.Combine(ApplicationRootPath, containerDirectory, "settings.png");
            string subpath = Path.Combine(ApplicationRootPath, containerDirectory, "Subtraction.png");

            string[] filenames = new string[] { okImagePath, settingPath, groupPath, seyingPath, settingPath1, loadingpath, subpath };

            imageList2.Images.Clear();
            imageList2.ImageSize = new Size(36, 38);
            imageList2.TransparentColor = Color.Transparent;

            imageList2.Images.Add("ok.png", Image.FromFile(filenames[0]));
            imageList2.Images.Add("setting.png", Image.FromFile(filenames[1]));
            imageList2.Images.Add("Group 14586.png", Image.FromFile(filenames[2]));
            imageList2.Images.Add("seying.png", Image.FromFile(filenames[3]));
            imageList2.Images.Add("loading.gif", Image.FromFile(filenames[4]));
            imageList2.Images.Add("settings.png", Image.FromFile(filenames[5]));
            imageList2.Images.Add("Subtraction.png", Image.FromFile(filenames[6]));
        }

        /// <summary>
        /// Opens a modal details window for the current certificate; the row stays blocked until it
        /// closes.
        /// </summary>
        private void btnViewCert_Click(object sender, EventArgs e)
        {
            CertificateDetailsForm frmCert = new CertificateDetailsForm(this.Cert);
            frmCert.ShowDialog();
        }

        /// <summary>
        /// Upper-cases the first character using the current culture and keeps the rest, e.g.
        /// "signer cert" becomes "Signer cert"; null or empty input throws ArgumentException, so an
        /// empty CertName makes Load throw.
        /// </summary>
        public string FirstCharToUpper(string input)
        {
            if (string.IsNullOrEmpty(input))
                throw new ArgumentException("Error! Please run system as Administrator");
            return input.First().ToString().ToUpper() + String.Join("", input.Skip(1));
        }
    }
}
