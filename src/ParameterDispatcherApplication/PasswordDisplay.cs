/*
 * Defines a modal dialog that asks for a password. The layout and texts come from the form's
 * resources. OK and Cancel set the active form's DialogResult, which closes a modally shown form.
 * The caller checks that result and then reads the typed text through GetPassword.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ParameterDispatcher
{
	/// <summary>
	/// Dialog asking the user for a password.
	/// </summary>
	public class PasswordDialog :  System.Windows.Forms.Form
	{
        private System.Windows.Forms.TextBox PasswordText;
		private System.Windows.Forms.Label PasswordErrorInfoLabel;
        private System.Windows.Forms.Button OK_Button;
        private System.Windows.Forms.Button Cancel_Button;
		private System.Windows.Forms.PictureBox PasswordErrorPicture;
		private System.Windows.Forms.Label PasswordGuideLabel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PasswordDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// disposing is true when Dispose() is called explicitly and false from the finalizer.
			// Designer components are released only in the explicit case.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PasswordDialog));
            this.PasswordText = new System.Windows.Forms.TextBox();
            this.PasswordErrorInfoLabel = new System.Windows.Forms.Label();
            this.OK_Button = new System.Windows.Forms.Button();
            this.Cancel_Button = new System.Windows.Forms.Button();
            this.PasswordErrorPicture = new System.Windows.Forms.PictureBox();
            this.PasswordGuideLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // PasswordText
            //
            this.PasswordText.AccessibleDescription = resources.GetString("PasswordText.AccessibleDescription");
            this.PasswordText.AccessibleName = resources.GetString("PasswordText.AccessibleName");
            this.PasswordText.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("PasswordText.Anchor")));
            this.PasswordText.AutoSize = ((bool)(resources.GetObject("PasswordText.AutoSize")));
            this.PasswordText.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("PasswordText.BackgroundImage")));
            this.PasswordText.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("PasswordText.Dock")));
            this.PasswordText.Enabled = ((bool)(resources.GetObject("PasswordText.Enabled")));
            this.PasswordText.Font = ((System.Drawing.Font)(resources.GetObject("PasswordText.Font")));
            this.PasswordText.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("PasswordText.ImeMode")));
            this.PasswordText.Location = ((System.Drawing.Point)(resources.GetObject("PasswordText.Location")));
            this.PasswordText.MaxLength = ((int)(resources.GetObject("PasswordText.MaxLength")));
            this.PasswordText.Multiline = ((bool)(resources.GetObject("PasswordText.Multiline")));
            this.PasswordText.Name = "PasswordText";
            this.PasswordText.PasswordChar = ((char)(resources.GetObject("PasswordText.PasswordChar")));
            this.PasswordText.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("PasswordText.RightToLeft")));
            this.PasswordText.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("PasswordText.ScrollBars")));
            this.PasswordText.Size = ((System.Drawing.Size)(resources.GetObject("PasswordText.Size")));
            this.PasswordText.TabIndex = ((int)(resources.GetObject("PasswordText.TabIndex")));
            this.PasswordText.Text = resources.GetString("PasswordText.Text");
            this.PasswordText.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("PasswordText.TextAlign")));
            this.PasswordText.Visible = ((bool)(resources.GetObject("PasswordText.Visible")));
            this.PasswordText.WordWrap = ((bool)(resources.GetObject("PasswordText.WordWrap")));
            //
            // PasswordErrorInfoLabel
            //
            this.PasswordErrorInfoLabel.AccessibleDescription = resources.GetString("PasswordErrorInfoLabel.AccessibleDescription");
            this.PasswordErrorInfoLabel.AccessibleName = resources.GetString("PasswordErrorInfoLabel.AccessibleName");
            this.PasswordErrorInfoLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("PasswordErrorInfoLabel.Anchor")));
            this.PasswordErrorInfoLabel.AutoSize = ((bool)(resources.GetObject("PasswordErrorInfoLabel.AutoSize")));
            this.PasswordErrorInfoLabel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("PasswordErrorInfoLabel.Dock")));
            this.PasswordErrorInfoLabel.Enabled = ((bool)(resources.GetObject("PasswordErrorInfoLabel.Enabled")));
            this.PasswordErrorInfoLabel.Font = ((System.Drawing.Font)(resources.GetObject("PasswordErrorInfoLabel.Font")));
            this.PasswordErrorInfoLabel.Image = ((System.Drawing.Image)(resources.GetObject("PasswordErrorInfoLabel.Image")));
            this.PasswordErrorInfoLabel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("PasswordErrorInfoLabel.ImageAlign")));
            this.PasswordErrorInfoLabel.ImageIndex = ((int)(resources.GetObject("PasswordErrorInfoLabel.ImageIndex")));
            this.PasswordErrorInfoLabel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("PasswordErrorInfoLabel.ImeMode")));
            this.PasswordErrorInfoLabel.Location = ((System.Drawing.Point)(resources.GetObject("PasswordErrorInfoLabel.Location")));
            this.PasswordErrorInfoLabel.Name = "PasswordErrorInfoLabel";
            this.PasswordErrorInfoLabel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("PasswordErrorInfoLabel.RightToLeft")));
            this.PasswordErrorInfoLabel.Size = ((System.Drawing.Size)(resources.GetObject("PasswordErrorInfoLabel.Size")));
            this.PasswordErrorInfoLabel.TabIndex = ((int)(resources.GetObject("PasswordErrorInfoLabel.TabIndex")));
            this.PasswordErrorInfoLabel.Text = resources.GetString("PasswordErrorInfoLabel.Text");
            this.PasswordErrorInfoLabel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("PasswordErrorInfoLabel.TextAlign")));
            this.PasswordErrorInfoLabel.Visible = ((bool)(resources.GetObject("PasswordErrorInfoLabel.Visible")));
            //
            // OK_Button
            //
            this.OK_Button.AccessibleDescription = resources.GetString("OK_Button.AccessibleDescription");
            this.OK_Button.AccessibleName = resources.GetString("OK_Button.AccessibleName");
            this.OK_Button.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("OK_Button.Anchor")));
            this.OK_Button.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("OK_Button.BackgroundImage")));
            this.OK_Button.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("OK_Button.Dock")));
            this.OK_Button.Enabled = ((bool)(resources.GetObject("OK_Button.Enabled")));
            this.OK_Button.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("OK_Button.FlatStyle")));
            this.OK_Button.Font = ((System.Drawing.Font)(resources.GetObject("OK_Button.Font")));
            this.OK_Button.Image = ((System.Drawing.Image)(resources.GetObject("OK_Button.Image")));
            this.OK_Button.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("OK_Button.ImageAlign")));
            this.OK_Button.ImageIndex = ((int)(resources.GetObject("OK_Button.ImageIndex")));
            this.OK_Button.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("OK_Button.ImeMode")));
            this.OK_Button.Location = ((System.Drawing.Point)(resources.GetObject("OK_Button.Location")));
            this.OK_Button.Name = "OK_Button";
            this.OK_Button.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("OK_Button.RightToLeft")));
            this.OK_Button.Size = ((System.Drawing.Size)(resources.GetObject("OK_Button.Size")));
            this.OK_Button.TabIndex = ((int)(resources.GetObject("OK_Button.TabIndex")));
            this.OK_Button.Text = resources.GetString("OK_Button.Text");
            this.OK_Button.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("OK_Button.TextAlign")));
            this.OK_Button.Visible = ((bool)(resources.GetObject("OK_Button.Visible")));
            this.OK_Button.Click += new System.EventHandler(this.OK_Button_Click);
            //
            // Cancel_Button
            //
            this.Cancel_Button.AccessibleDescription = resources.GetString("Cancel_Button.AccessibleDescription");
            this.Cancel_Button.AccessibleName = resources.GetString("Cancel_Button.AccessibleName");
            this.Cancel_Button.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("Cancel_Button.Anchor")));
            this.Cancel_Button.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("Cancel_Button.BackgroundImage")));
            this.Cancel_Button.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("Cancel_Button.Dock")));
            this.Cancel_Button.Enabled = ((bool)(resources.GetObject("Cancel_Button.Enabled")));
            this.Cancel_Button.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("Cancel_Button.FlatStyle")));
            this.Cancel_Button.Font = ((System.Drawing.Font)(resources.GetObject("Cancel_Button.Font")));
            this.Cancel_Button.Image = ((System.Drawing.Image)(resources.GetObject("Cancel_Button.Image")));
            this.Cancel_Button.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("Cancel_Button.ImageAlign")));
            this.Cancel_Button.ImageIndex = ((int)(resources.GetObject("Cancel_Button.ImageIndex")));
            this.Cancel_Button.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("Cancel_Button.ImeMode")));
            this.Cancel_Button.Location = ((System.Drawing.Point)(resources.GetObject("Cancel_Button.Location")));
            this.Cancel_Button.Name = "Cancel_Button";
            this.Cancel_Button.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("Cancel_Button.RightToLeft")));
            this.Cancel_Button.Size = ((System.Drawing.Size)(resources.GetObject("Cancel_Button.Size")));
            this.Cancel_Button.TabIndex = ((int)(resources.GetObject("Cancel_Button.TabIndex")));
            this.Cancel_Button.Text = resources.GetString("Cancel_Button.Text");
            this.Cancel_Button.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("Cancel_Button.TextAlign")));
            this.Cancel_Button.Visible = ((bool)(resources.GetObject("Cancel_Button.Visible")));
            this.Cancel_Button.Click += new System.EventHandler(this.Cancel_Button_Click);
            //
            // PasswordErrorPicture
            //
            this.PasswordErrorPicture.AccessibleDescription = resources.GetString("PasswordErrorPicture.AccessibleDescription");
            this.PasswordErrorPicture.AccessibleName = resources.GetString("PasswordErrorPicture.AccessibleName");
            this.PasswordErrorPicture.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("PasswordErrorPicture.Anchor")));
            this.PasswordErrorPicture.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("PasswordErrorPicture.BackgroundImage")));
            this.PasswordErrorPicture.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("PasswordErrorPicture.Dock")));
            this.PasswordErrorPicture.Enabled = ((bool)(resources.GetObject("PasswordErrorPicture.Enabled")));
            this.PasswordErrorPicture.Font = ((System.Drawing.Font)(resources.GetObject("PasswordErrorPicture.Font")));
            this.PasswordErrorPicture.Image = ((System.Drawing.Image)(resources.GetObject("PasswordErrorPicture.Image")));
            this.PasswordErrorPicture.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("PasswordErrorPicture.ImeMode")));
            this.PasswordErrorPicture.Location = ((System.Drawing.Point)(resources.GetObject("PasswordErrorPicture.Location")));
            this.PasswordErrorPicture.Name = "PasswordErrorPicture";
            this.PasswordErrorPicture.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("PasswordErrorPicture.RightToLeft")));
            this.PasswordErrorPicture.Size = ((System.Drawing.Size)(resources.GetObject("PasswordErrorPicture.Size")));
            this.PasswordErrorPicture.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("PasswordErrorPicture.SizeMode")));
            this.PasswordErrorPicture.TabIndex = ((int)(resources.GetObject("PasswordErrorPicture.TabIndex")));
            this.PasswordErrorPicture.TabStop = false;
            this.PasswordErrorPicture.Text = resources.GetString("PasswordErrorPicture.Text");
            this.PasswordErrorPicture.Visible = ((bool)(resources.GetObject("PasswordErrorPicture.Visible")));
            //
            // PasswordGuideLabel
            //
            this.PasswordGuideLabel.AccessibleDescription = resources.GetString("PasswordGuideLabel.AccessibleDescription");
            this.PasswordGuideLabel.AccessibleName = resources.GetString("PasswordGuideLabel.AccessibleName");
            this.PasswordGuideLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("PasswordGuideLabel.Anchor")));
            this.PasswordGuideLabel.AutoSize = ((bool)(resources.GetObject("PasswordGuideLabel.AutoSize")));
            this.PasswordGuideLabel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("PasswordGuideLabel.Dock")));
            this.PasswordGuideLabel.Enabled = ((bool)(resources.GetObject("PasswordGuideLabel.Enabled")));
            this.PasswordGuideLabel.Font = ((System.Drawing.Font)(resources.GetObject("PasswordGuideLabel.Font")));
            this.PasswordGuideLabel.Image = ((System.Drawing.Image)(resources.GetObject("PasswordGuideLabel.Image")));
            this.PasswordGuideLabel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("PasswordGuideLabel.ImageAlign")));
            this.PasswordGuideLabel.ImageIndex = ((int)(resources.GetObject("PasswordGuideLabel.ImageIndex")));
            this.PasswordGuideLabel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("PasswordGuideLabel.ImeMode")));
            this.PasswordGuideLabel.Location = ((System.Drawing.Point)(resources.GetObject("PasswordGuideLabel.Location")));
            this.PasswordGuideLabel.Name = "PasswordGuideLabel";
            this.PasswordGuideLabel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("PasswordGuideLabel.RightToLeft")));
            this.PasswordGuideLabel.Size = ((System.Drawing.Size)(resources.GetObject("PasswordGuideLabel.Size")));
            this.PasswordGuideLabel.TabIndex = ((int)(resources.GetObject("PasswordGuideLabel.TabIndex")));
            this.PasswordGuideLabel.Text = resources.GetString("PasswordGuideLabel.Text");
            this.PasswordGuideLabel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("PasswordGuideLabel.TextAlign")));
            this.PasswordGuideLabel.Visible = ((bool)(resources.GetObject("PasswordGuideLabel.Visible")));
            //
            // PasswordDialog
            //
            this.AcceptButton = this.OK_Button;
            this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
            this.AccessibleName = resources.GetString("$this.AccessibleName");
            this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
            this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
            this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
            this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
            this.Controls.Add(this.PasswordGuideLabel);
            this.Controls.Add(this.PasswordErrorPicture);
            this.Controls.Add(this.Cancel_Button);
            this.Controls.Add(this.OK_Button);
            this.Controls.Add(this.PasswordErrorInfoLabel);
            this.Controls.Add(this.PasswordText);
            this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
            this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
            this.MaximizeBox = false;
            this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
            this.MinimizeBox = false;
            this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
            this.Name = "PasswordDialog";
            this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
            this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
            this.Text = resources.GetString("$this.Text");
            this.ResumeLayout(false);

		}
		#endregion
        #region private members
		/// <summary>
		/// This static manager loads a named resource set from the executing assembly. It is
		/// separate from the form's own ResourceManager used in InitializeComponent.
		/// </summary>
		private static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("REF541_3_5.Dyn_REF541_3_5", System.Reflection.Assembly.GetExecutingAssembly());
        #endregion
        #region Methods
        private void OK_Button_Click(object sender, System.EventArgs e)
		{
			// Enter also runs this handler, because OK_Button is the form's AcceptButton.
			Form.ActiveForm.DialogResult = System.Windows.Forms.DialogResult.OK;

		}

        public string GetPassword()
        {
            // Returns the text exactly as typed, or an empty string if nothing was entered. It can
            // still be read after the dialog closes, as long as the form has not been disposed.
            return this.PasswordText.Text;
        }

		private void Cancel_Button_Click(object sender, System.EventArgs e)
		{
			Form.ActiveForm.DialogResult = System.Windows.Forms.DialogResult.Cancel;            
		}         
        #endregion
	}
}
