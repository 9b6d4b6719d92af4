#region Using Directives

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management; //added 

#endregion

namespace Talrelor.ACQUITY
{
	/// <summary>
	/// Summary description for LogonForm.
	/// </summary>
	public class LogonFormIM : System.Windows.Forms.Form
	{
        /// <summary>
        /// Logon results are written through this object, so SetParent must be called before Logon
        /// is clicked.
        /// </summary>
        private AcquityMethodEditor parent;
		private System.Windows.Forms.Label userNameLabel;
		private System.Windows.Forms.Label passwordLabel;
		private System.Windows.Forms.Label domainNameLabel;
		private System.Windows.Forms.TextBox userNameText;
		private System.Windows.Forms.TextBox passwordText;
		private System.Windows.Forms.Button logonButton;
		private System.Windows.Forms.ComboBox domainNameCombo;
		private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label lbl_infopass;
        private System.Windows.Forms.Label lbl_cred;

        /// <summary>
        /// Compact mode hides user and domain, leaving only the password to enter. The user and
        /// domain come from setDomains.
        /// </summary>
        private bool showSmall = true;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public LogonFormIM()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            if (showSmall) { setSmall(); };
		}

        /// <summary>
        /// Moves the password field and buttons up into the space left by the hidden user and
        /// domain rows.
        /// </summary>
        private void setSmall()
        {
            //adjust width/height
            this.Width = 246;
            // Sets the outer window size, overriding the designer's client size of 316x244.
            this.Height = 156;
            //
            //passwordLabel
            //
            passwordLabel.Location = new System.Drawing.Point(12, 63);
            //
            //passwordText
            //
            passwordText.Location = new System.Drawing.Point(71, 60);
            // Right edge lands at 71+157=228, level with the cancel button's right edge at
            // 128+100=228.
            passwordText.Width = 157;
            //
            //userNameLabel
            //
            userNameLabel.Visible = false;
            //
            //userNameText
            //
            userNameText.Enabled = false;
            userNameText.Visible = false;
            //
            //domainNameCombo
            //
            domainNameCombo.Enabled = false;
            // With the combo hidden, the domain is whatever text setDomains put there, and the
            // user cannot pick another list entry.
            domainNameCombo.Visible = false;
            //
            //domainNameLabel
            //
            domainNameLabel.Visible = false;
            //
            //lbl_cred
            //
            lbl_cred.Enabled = true;
            lbl_cred.Visible = true;
            //
            //lbl_infopass
            //
            lbl_infopass.Enabled = true;
            // The designer creates both caption labels disabled and hidden, so compact mode has to
            // turn them on.
            lbl_infopass.Visible = true;
            //
            //logonButton
            //
            logonButton.Location = new System.Drawing.Point(12, 90);
            logonButton.Size = new System.Drawing.Size(100, 22);
            //
            //cancelButton
            //
            cancelButton.Location = new System.Drawing.Point(128, 90);
            // Both buttons sit on one row at y=90, spanning x 12 to 228 with a 16-pixel gap.
            cancelButton.Size = new System.Drawing.Size(100, 22);
            //
            //txt
            //
            lbl_cred.Text = String.Format("{0}\\{1}", this.domainNameCombo.Text, this.userNameText.Text);
        }

        public void SetParent(AcquityMethodEditor inParent)
		{
            // Without this call, a Logon click fails because parent is null.
            parent = inParent;
        }

		private void logonButton_Click(object sender, System.EventArgs e)
		{
			// All three fields are copied, hidden ones included, so the user and domain from
			// setDomains reach the logon.
			parent.UserName = userNameText.Text;
			parent.Password = passwordText.Text;
			parent.DomainName = domainNameCombo.Text;
			// OK makes the caller's loop attempt a logon with the copied values instead of marking
			// the logon cancelled.
			DialogResult = DialogResult.OK;
			Close();
		}

		public void setDomains(string[] domainNameCache, string currentDomainName, string currentUserName)
		{
			// AddRange appends, so a second call would list every domain twice.
			domainNameCombo.Items.AddRange(domainNameCache);
			// Setting Text shows the current domain even when it is not among the cached items.
			domainNameCombo.Text = currentDomainName;
			userNameText.Text = currentUserName;

            // setSmall wrote the caption before these fields had values, so it is rebuilt here;
            // for example, domain CORP and user jdoe give CORP\jdoe.
            lbl_cred.Text = String.Format("{0}\\{1}", this.domainNameCombo.Text, this.userNameText.Text);
		}

		private void passwordText_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{			
			// Enter in the password box acts as Logon.
			if (e.KeyCode == Keys.Return)
			{
				// The click handler ignores sender and arguments, so passing null is enough.
				logonButton_Click(null, null);
			}
		}		

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// InitializeComponent never assigns components, so this stays null, and the
				// controls are released by base.Dispose.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.userNameLabel = new System.Windows.Forms.Label();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.domainNameLabel = new System.Windows.Forms.Label();
            this.userNameText = new System.Windows.Forms.TextBox();
            this.passwordText = new System.Windows.Forms.TextBox();
            this.logonButton = new System.Windows.Forms.Button();
            this.domainNameCombo = new System.Windows.Forms.ComboBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.lbl_infopass = new System.Windows.Forms.Label();
            this.lbl_cred = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // userNameLabel
            // 
            this.userNameLabel.AutoSize = true;
            this.userNameLabel.Location = new System.Drawing.Point(32, 41);
            this.userNameLabel.Name = "userNameLabel";
            this.userNameLabel.Size = new System.Drawing.Size(60, 13);
            this.userNameLabel.TabIndex = 0;
            this.userNameLabel.Text = "User Name";
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(32, 83);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(53, 13);
            this.passwordLabel.TabIndex = 1;
            this.passwordLabel.Text = "Password";
            // 
            // domainNameLabel
            // 
            this.domainNameLabel.AutoSize = true;
            this.domainNameLabel.Location = new System.Drawing.Point(32, 125);
            this.domainNameLabel.Name = "domainNameLabel";
            this.domainNameLabel.Size = new System.Drawing.Size(74, 13);
            this.domainNameLabel.TabIndex = 3;
            this.domainNameLabel.Text = "Domain Name";
            // 
            // userNameText
            // 
            this.userNameText.Location = new System.Drawing.Point(159, 37);
            this.userNameText.Name = "userNameText";
            this.userNameText.Size = new System.Drawing.Size(125, 20);
            this.userNameText.TabIndex = 4;
            // 
            // passwordText
            // 
            this.passwordText.Location = new System.Drawing.Point(159, 79);
            this.passwordText.Name = "passwordText";
            this.passwordText.Size = new System.Drawing.Size(125, 20);
            this.passwordText.TabIndex = 5;
            this.passwordText.UseSystemPasswordChar = true;
            this.passwordText.KeyUp += new System.Windows.Forms.KeyEventHandler(this.passwordText_KeyUp);
            // 
            // logonButton
            // 
            this.logonButton.Location = new System.Drawing.Point(44, 184);
            this.logonButton.Name = "logonButton";
            this.logonButton.Size = new System.Drawing.Size(100, 22);
            this.logonButton.TabIndex = 8;
            this.logonButton.Text = "Logon";
            this.logonButton.UseVisualStyleBackColor = true;
            this.logonButton.Click += new System.EventHandler(this.logonButton_Click);
            // 
            // domainNameCombo
            // 
            this.domainNameCombo.FormattingEnabled = true;
            this.domainNameCombo.Location = new System.Drawing.Point(159, 122);
            this.domainNameCombo.Name = "domainNameCombo";
            this.domainNameCombo.Size = new System.Drawing.Size(125, 21);
            this.domainNameCombo.TabIndex = 10;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(170, 184);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(100, 22);
            this.cancelButton.TabIndex = 11;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // lbl_infopass
            // 
            this.lbl_infopass.AutoSize = true;
            this.lbl_infopass.Enabled = false;
            this.lbl_infopass.Location = new System.Drawing.Point(12, 9);
            this.lbl_infopass.Name = "lbl_infopass";
            this.lbl_infopass.Size = new System.Drawing.Size(147, 13);
            this.lbl_infopass.TabIndex = 12;
            this.lbl_infopass.Text = "Please enter the password for";
            this.lbl_infopass.Visible = false;
            // 
            // lbl_cred
            // 
            this.lbl_cred.AutoSize = true;
            this.lbl_cred.Enabled = false;
            this.lbl_cred.Location = new System.Drawing.Point(12, 33);
            this.lbl_cred.Name = "lbl_cred";
            this.lbl_cred.Size = new System.Drawing.Size(126, 13);
            this.lbl_cred.TabIndex = 14;
            this.lbl_cred.Text = "THISCOMPUTER\\Guest";
            this.lbl_cred.Visible = false;
            // 
            // LogonFormIM
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(316, 244);
            this.Controls.Add(this.lbl_cred);
            this.Controls.Add(this.lbl_infopass);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.domainNameCombo);
            this.Controls.Add(this.logonButton);
            this.Controls.Add(this.passwordText);
            this.Controls.Add(this.userNameText);
            this.Controls.Add(this.domainNameLabel);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.userNameLabel);
            this.Name = "LogonFormIM";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Acquity UPLC Logon";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
