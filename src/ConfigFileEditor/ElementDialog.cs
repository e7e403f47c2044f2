/*
 * Builds a configProtectedData/providers snippet from the name and description boxes and shows it
 * read-only. The snippet can be copied to the clipboard or merged into the XmlDocument handed to
 * Show. Show stores that document in a static field before opening the modal form, so the add
 * handler changes the caller's document in place. GenerateElement rebuilds the snippet on Load and
 * on every edit of either box. The add handler reparses the displayed text rather than reading the
 * boxes again. Show returns Yes after Add To Configuration and Cancel after Close.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace ConfigFileEditor
{
    /// <summary>
    /// dialog form used to generate configProtectedData/providers element
    /// </summary>
    public class ElementDialog : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button clipButton;
        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.TextBox elementTextBox;
        private System.Windows.Forms.TextBox nameTxtbox;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.TextBox descTxtBox;
        private System.Windows.Forms.Label labelDesc;
        private System.Windows.Forms.Button addToConfigButton;

        private System.ComponentModel.IContainer components = null;

        private static string text = "";
        /// <summary>
        /// Static and set by Show before the form is created, so it holds the document from the
        /// latest Show call; if that document is null, the add handler fails with a
        /// NullReferenceException.
        /// </summary>
        private static XmlDocument configFile = null;
        private ElementDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the form
        /// </summary>
        /// <param name="Owner">form window</param>
        /// <param name="ConfigFile"> The XmlDocument of the configuration file</param>
        /// <returns>Dialogresult if OK was Dialog result</returns>
        public static System.Windows.Forms.DialogResult Show(System.Windows.Forms.IWin32Window Owner, XmlDocument ConfigFile)
        {
            configFile = ConfigFile;
            using (ElementDialog form = new ElementDialog())
            {
                // ShowDialog blocks until a button with a DialogResult (Yes for add, Cancel for
                // close) or the window's close box ends the dialog; the result is read before the
                // using block disposes the form.
                form.ShowDialog(Owner);

                return form.DialogResult;
            }
        }

        private void closeButton_Click(object sender, System.EventArgs e)
        {
            text = elementTextBox.Text;
        }

        private void clipButton_Click(object sender, System.EventArgs e)
        {
            // Clearing first means a SetText that throws leaves the clipboard empty rather than
            // holding earlier content.
            Clipboard.Clear();
            Clipboard.SetText(elementTextBox.Text);
        }

        private void ElementDialog_Load(object sender, System.EventArgs e)
        {
            GenerateElement();
        }

        /// <summary>
        /// Initializes the XML element
        /// </summary>
        private void GenerateElement()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                // PreserveWhitespace keeps the line breaks and tabs as text nodes, so the snippet
                // keeps its indentation when it is written out.
                doc.LoadXml("<configProtectedData>\r\n\t<providers>\r\n\t</providers>\r\n</configProtectedData>");
                // This tab follows the newline-and-tab text already inside providers, so the add
                // element is indented one level deeper; the text appended after it puts the
                // closing providers tag back at the outer indent.
                doc["configProtectedData"]["providers"].AppendChild(doc.CreateTextNode("\t"));
                XmlElement add = doc.CreateElement("add");
                doc["configProtectedData"]["providers"].AppendChild(add);
                // Attribute values are taken verbatim from the boxes; XmlDocument escapes quotes,
                // ampersands and similar characters when OuterXml is produced.
                add.Attributes.Append(doc.CreateAttribute("name")).Value = nameTxtbox.Text;
                add.Attributes.Append(doc.CreateAttribute("type")).Value = "SignatureProtectedConfigurationProvider.SignatureProtectedConfigurationProvider, SignatureProtectedConfigurationProvider";
                add.Attributes.Append(doc.CreateAttribute("description")).Value = descTxtBox.Text;
                doc["configProtectedData"]["providers"].AppendChild(doc.CreateTextNode("\r\n\t"));
                // Adds a line break after the root element at document level, so the text ends
                // with a newline.
                doc.AppendChild(doc.CreateWhitespace("\r\n"));
                elementTextBox.Text = doc.OuterXml;
            }
            catch(Exception error)
            {
                // An exception is shown to the user instead of escaping the Load or TextChanged
                // handler that called this method.
                MessageBox.Show(error.Message);
            }
        }

        private void nameTxtbox_TextChanged(object sender, System.EventArgs e)
        {
            GenerateElement();
        }

        private void descTxtBox_TextChanged(object sender, System.EventArgs e)
        {
            GenerateElement();
        }

        /// <summary>
        /// Add element to config file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void addToConfigButton_Click(object sender, System.EventArgs e)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            // Reparses the displayed snippet, keeping its whitespace so the copied parts keep
            // their indentation in the configuration document.
            doc.LoadXml(elementTextBox.Text);
            // This is an absolute path, so only a providers element under a root configuration
            // element matches.
            XmlNodeList providers = configFile.SelectNodes("/configuration/configProtectedData/providers");
            if (providers.Count == 0)
            {
                providers = configFile.SelectNodes("/configuration");
                if(providers.Count==0)
                {
                    MessageBox.Show(this,"configuration section does not exist. Create configuration section and try again.");
                }
                else
                {          
                    // When several elements match, the last one receives the new content.
                    XmlNode root = providers[providers.Count-1];
                    // an existing configProtectedData element only lacks the providers element
                    XmlNode protectedData = root["configProtectedData"];
                    if (protectedData == null)
                    {
                        // ImportNode gives the target document ownership of a copy, which
                        // AppendChild requires for nodes that belong to another XmlDocument; here
                        // the whole configProtectedData element is added.
                        root.AppendChild(root.OwnerDocument.ImportNode(doc.DocumentElement, true));
                    }
                    else
                    {
                        // Only the providers element is appended, at the end of the existing
                        // configProtectedData.
                        protectedData.AppendChild(root.OwnerDocument.ImportNode(doc.DocumentElement["providers"], true));
                    }
                }
            }
            else
            {
                XmlNode root = providers[providers.Count-1];
                // A providers element already exists, so only the add element is appended to it.
                root.AppendChild(root.OwnerDocument.ImportNode(doc.DocumentElement["providers"]["add"], true));
            }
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
            this.clipButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.elementTextBox = new System.Windows.Forms.TextBox();
            this.nameTxtbox = new System.Windows.Forms.TextBox();
            this.labelName = new System.Windows.Forms.Label();
            this.descTxtBox = new System.Windows.Forms.TextBox();
            this.labelDesc = new System.Windows.Forms.Label();
            this.addToConfigButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 85);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Generated Element";
            // 
            // clipButton
            // 
            this.clipButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.clipButton.Location = new System.Drawing.Point(229, 218);
            this.clipButton.Name = "clipButton";
            this.clipButton.Size = new System.Drawing.Size(121, 29);
            this.clipButton.TabIndex = 2;
            this.clipButton.Text = "Copy To Clipboard";
            this.clipButton.UseVisualStyleBackColor = true;
            this.clipButton.Click += new System.EventHandler(this.clipButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Location = new System.Drawing.Point(356, 218);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 29);
            this.closeButton.TabIndex = 3;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // elementTextBox
            // 
            this.elementTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.elementTextBox.Location = new System.Drawing.Point(12, 100);
            this.elementTextBox.Multiline = true;
            this.elementTextBox.Name = "elementTextBox";
            this.elementTextBox.ReadOnly = true;
            this.elementTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.elementTextBox.Size = new System.Drawing.Size(419, 111);
            this.elementTextBox.TabIndex = 4;
            // 
            // nameTxtbox
            // 
            this.nameTxtbox.Location = new System.Drawing.Point(88, 12);
            this.nameTxtbox.Name = "nameTxtbox";
            this.nameTxtbox.Size = new System.Drawing.Size(346, 20);
            this.nameTxtbox.TabIndex = 5;
            this.nameTxtbox.Text = "SignatureProtectedConfigurationProvider";
            this.nameTxtbox.TextChanged += new System.EventHandler(this.nameTxtbox_TextChanged);
            // 
            // labelName
            // 
            this.labelName.AutoSize = true;
            this.labelName.Location = new System.Drawing.Point(44, 15);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(38, 13);
            this.labelName.TabIndex = 6;
            this.labelName.Text = "Name:";
            // 
            // descTxtBox
            // 
            this.descTxtBox.Location = new System.Drawing.Point(88, 39);
            this.descTxtBox.Name = "descTxtBox";
            this.descTxtBox.Size = new System.Drawing.Size(346, 20);
            this.descTxtBox.TabIndex = 7;
            this.descTxtBox.Text = "Protects configuration sections from unauthorized modification";
            this.descTxtBox.TextChanged += new System.EventHandler(this.descTxtBox_TextChanged);
            // 
            // labelDesc
            // 
            this.labelDesc.AutoSize = true;
            this.labelDesc.Location = new System.Drawing.Point(19, 42);
            this.labelDesc.Name = "labelDesc";
            this.labelDesc.Size = new System.Drawing.Size(63, 13);
            this.labelDesc.TabIndex = 8;
            this.labelDesc.Text = "Description:";
            // 
            // addToConfigButton
            // 
            this.addToConfigButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.addToConfigButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.addToConfigButton.Location = new System.Drawing.Point(102, 218);
            this.addToConfigButton.Name = "addToConfigButton";
            this.addToConfigButton.Size = new System.Drawing.Size(121, 29);
            this.addToConfigButton.TabIndex = 9;
            this.addToConfigButton.Text = "Add To Configuration";
            this.addToConfigButton.UseVisualStyleBackColor = true;
            this.addToConfigButton.Click += new System.EventHandler(this.addToConfigButton_Click);
            // 
            // ElementDialog
            // 
            this.AcceptButton = this.closeButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(443, 254);
            this.Controls.Add(this.addToConfigButton);
            this.Controls.Add(this.labelDesc);
            this.Controls.Add(this.descTxtBox);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.nameTxtbox);
            this.Controls.Add(this.elementTextBox);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.clipButton);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ElementDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Generate configProtectedData/providers Element";
            this.Load += new System.EventHandler(this.ElementDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
