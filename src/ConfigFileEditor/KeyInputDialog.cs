/*
 * Modal dialog that turns pasted RSA key XML into an RSACryptoServiceProvider and publishes it
 * through the static RSAObject property. Load clears both the text box and the static object.
 * After Show returns anything other than OK, RSAObject is null; after OK it holds the key just
 * entered. Callers read RSAObject once Show has returned.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Security.Cryptography;

namespace ConfigFileEditor
{
    /// <summary>
    /// Dialog box used to enter the RSA public/private key XML
    /// </summary>
    public class KeyInputDialog : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.TextBox keyTextBox;

        private System.ComponentModel.IContainer components = null;

        private static string text = "";
        /// <summary>
        /// Static, so the parsed key outlives the disposed form; the dialog does not dispose the
        /// object it publishes.
        /// </summary>
        private static RSACryptoServiceProvider rsaObj = null;
        private KeyInputDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog
        /// </summary>
        /// <param name="Owner">form window</param>
        /// <returns>DialogResult ok or cancel</returns>
        public static DialogResult Show(System.Windows.Forms.IWin32Window Owner)
        {
            using (KeyInputDialog form = new KeyInputDialog())
            {
                form.ShowDialog(Owner);

                return form.DialogResult;
            }
        }

        private void KeyInputDialog_Load(object sender, System.EventArgs e)
        {
            keyTextBox.Text ="";
            rsaObj = null;
        }

        private void okButton_Click(object sender, System.EventArgs e)
        {

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the parser from fetching any external resource that the pasted
            // XML refers to.
            doc.XmlResolver = null;
            
            try
            {
                // Parsing first separates malformed XML from well-formed XML that is not a usable
                // RSA key, so each case gets its own message.
                doc.LoadXml(keyTextBox.Text);
            }
            catch
            {
                rsa.Dispose();
                MessageBox.Show(this, "Invalid XML");
                keyTextBox.SelectAll();
                keyTextBox.Focus();
                // The dialog stays open because the OK button has no DialogResult of its own; the
                // text is selected so it can be corrected.
                return;
            }
            try
            {
                rsa.FromXmlString(doc.DocumentElement.OuterXml);
            }
            catch
            {
                rsa.Dispose();
                MessageBox.Show(this, "Invalid RSA Public/Private key XML");
                keyTextBox.SelectAll();
                keyTextBox.Focus();
                return;
            }
            rsaObj =  rsa;
            text = keyTextBox.Text;
            // Setting DialogResult closes the modal dialog and makes Show return OK.
            this.DialogResult = DialogResult.OK;
        }


        /// <summary>
        /// Exposes the RSA object created from the entered key
        /// </summary>
        public static System.Security.Cryptography.RSACryptoServiceProvider RSAObject
        {
            get { return rsaObj; }
        }

        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.keyTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(158, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Paste Public/Private Keys XML ";
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(162, 136);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 29);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(265, 136);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 29);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // keyTextBox
            // 
            this.keyTextBox.Location = new System.Drawing.Point(12, 30);
            this.keyTextBox.Multiline = true;
            this.keyTextBox.Name = "keyTextBox";
            this.keyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.keyTextBox.Size = new System.Drawing.Size(475, 100);
            this.keyTextBox.TabIndex = 4;
            // 
            // KeyInputDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(499, 177);
            this.Controls.Add(this.keyTextBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "KeyInputDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Enter Private Key";
            this.Load += new System.EventHandler(this.KeyInputDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
