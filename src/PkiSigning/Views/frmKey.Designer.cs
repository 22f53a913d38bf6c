namespace PKISigning.Views
{
    partial class frmKey
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnpurchasekey = new System.Windows.Forms.Button();
            this.btnsubmit = new System.Windows.Forms.Button();
            this.lblenterkey = new System.Windows.Forms.Label();
            this.txtkey = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btntrial = new System.Windows.Forms.Button();
            this.lblver = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnpurchasekey
            // 
            this.btnpurchasekey.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            this.btnpurchasekey.Location = new System.Drawing.Point(19, 179);
            this.btnpurchasekey.Name = "btnpurchasekey";
            this.btnpurchasekey.Size = new System.Drawing.Size(108, 23);
            this.btnpurchasekey.TabIndex = 0;
            this.btnpurchasekey.Text = "Purchase Key";
            this.btnpurchasekey.UseVisualStyleBackColor = true;
            this.btnpurchasekey.Click += new System.EventHandler(this.btnpurchasekey_Click);
            // 
            // btnsubmit
            // 
            this.btnsubmit.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            this.btnsubmit.Location = new System.Drawing.Point(278, 70);
            this.btnsubmit.Name = "btnsubmit";
            this.btnsubmit.Size = new System.Drawing.Size(89, 23);
            this.btnsubmit.TabIndex = 1;
            this.btnsubmit.Text = "Submit";
            this.btnsubmit.UseVisualStyleBackColor = true;
            this.btnsubmit.Click += new System.EventHandler(this.btnsubmit_Click);
            // 
            // lblenterkey
            // 
            this.lblenterkey.AutoSize = true;
            this.lblenterkey.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            this.lblenterkey.Location = new System.Drawing.Point(22, 73);
            this.lblenterkey.Name = "lblenterkey";
            this.lblenterkey.Size = new System.Drawing.Size(56, 16);
            this.lblenterkey.TabIndex = 2;
            this.lblenterkey.Text = "Enter Key";
            // 
            // txtkey
            // 
            this.txtkey.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            this.txtkey.Location = new System.Drawing.Point(94, 70);
            this.txtkey.Name = "txtkey";
            this.txtkey.Size = new System.Drawing.Size(164, 23);
            this.txtkey.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 14F);
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label1.Location = new System.Drawing.Point(20, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(97, 23);
            this.label1.TabIndex = 4;
            this.label1.Text = "License Key";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            this.label2.Location = new System.Drawing.Point(17, 151);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(178, 16);
            this.label2.TabIndex = 5;
            this.label2.Text = "Don't have a key ? Buy online here";
            // 
            // btntrial
            // 
            this.btntrial.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            this.btntrial.Location = new System.Drawing.Point(224, 179);
            this.btntrial.Name = "btntrial";
            this.btntrial.Size = new System.Drawing.Size(143, 23);
            this.btntrial.TabIndex = 6;
            this.btntrial.Text = "Enable Trial for 30 days";
            this.btntrial.UseVisualStyleBackColor = true;
            this.btntrial.Visible = false;
            this.btntrial.Click += new System.EventHandler(this.btntrial_Click);
            // 
            // lblver
            // 
            this.lblver.AutoSize = true;
            this.lblver.Location = new System.Drawing.Point(366, 4);
            this.lblver.Name = "lblver";
            this.lblver.Size = new System.Drawing.Size(37, 13);
            this.lblver.TabIndex = 1;
            this.lblver.Text = "v2.0.3";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(7, 4);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(176, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Example Trust Company";
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.panel2.Controls.Add(this.lblver);
            this.panel2.Controls.Add(this.label3);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 252);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(417, 21);
            this.panel2.TabIndex = 18;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.btnpurchasekey);
            this.panel1.Controls.Add(this.btntrial);
            this.panel1.Controls.Add(this.btnsubmit);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.lblenterkey);
            this.panel1.Controls.Add(this.txtkey);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(391, 222);
            this.panel1.TabIndex = 19;
            // 
            // frmKey
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.HotTrack;
            this.ClientSize = new System.Drawing.Size(417, 273);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            string iconPath = System.IO.Path.Combine(ApplicationRootPath, "Resources/PKISigning.ico");
            if (System.IO.File.Exists(iconPath))
            {
                this.Icon = new System.Drawing.Icon(iconPath);
            }
            this.MaximizeBox = false;
            this.Name = "frmKey";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Browser Signing Solution.";
            this.Load += new System.EventHandler(this.frmKey_Load);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Button btnpurchasekey;
        private System.Windows.Forms.Button btnsubmit;
        private System.Windows.Forms.Label lblenterkey;
        private System.Windows.Forms.TextBox txtkey;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btntrial;
        private System.Windows.Forms.Label lblver;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel1;
    }
}
