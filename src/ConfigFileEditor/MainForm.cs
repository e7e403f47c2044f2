using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace ConfigFileEditor
{
    /// <summary>
    /// Main window: shows a configuration file as a tree of sections and lets them be
    /// viewed, edited and signed
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator fileToolStripSeparator;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sectionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem applyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem signToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem signObfuscateToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator sectionToolStripSeparator;
        private System.Windows.Forms.ToolStripMenuItem providerElementToolStripMenuItem;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.TreeView configTreeView;
        private System.Windows.Forms.TextBox contentsTextBox;
        private System.Windows.Forms.OpenFileDialog openFileDialog;

        private System.ComponentModel.IContainer components = null;

        private XmlDocument document = null;
        private string fileName = null;

        /// <summary>
        /// Creates the main window with no file open
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads a configuration file and lists its sections
        /// </summary>
        /// <param name="FileName">path of the .config file</param>
        public void OpenFile(string FileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.Load(FileName);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message);
                return;
            }
            document = doc;
            fileName = FileName;
            this.Text = "Config File Editor - " + FileName;
            BuildTree();
        }

        /// <summary>
        /// Fills the tree: the file as root node, each element under configuration as a child node
        /// </summary>
        private void BuildTree()
        {
            configTreeView.Nodes.Clear();
            contentsTextBox.Text = "";
            TreeNode root = configTreeView.Nodes.Add(System.IO.Path.GetFileName(fileName));
            root.Tag = CreateConfigNode(document);

            string errors = "";
            XmlNode configuration = document.SelectSingleNode("/configuration");
            if (configuration != null)
            {
                foreach (XmlNode child in configuration.ChildNodes)
                {
                    if (child is XmlElement)
                    {
                        TreeNode treeNode = root.Nodes.Add(child.Name);
                        try
                        {
                            ConfigNode node = CreateConfigNode(child);
                            if (node.ProtectionProvider != null)
                            {
                                treeNode.Text += " (" + node.ProtectionProvider.Name + ")";
                            }
                            treeNode.Tag = node;
                        }
                        catch (Exception error)
                        {
                            // the provider could not be created: list the section without it
                            errors += child.Name + ": " + error.Message + "\r\n";
                        }
                    }
                }
            }
            root.Expand();
            if (errors != "")
            {
                MessageBox.Show(this, errors);
            }
        }

        private ConfigNode CreateConfigNode(XmlNode Xml)
        {
            ConfigNode node = new ConfigNode(Xml);
            node.ContentsChanged += new EventHandler<ConfigNodeEventArgs>(configNode_ContentsChanged);
            return node;
        }

        private ConfigNode SelectedConfigNode
        {
            get { return configTreeView.SelectedNode == null ? null : configTreeView.SelectedNode.Tag as ConfigNode; }
        }

        /// <summary>
        /// Shows the contents of a node; if they cannot be read the node is marked
        /// as having an error and its raw XML is shown
        /// </summary>
        private void ShowContents(ConfigNode Node)
        {
            if (Node == null)
            {
                contentsTextBox.Text = "";
                return;
            }
            try
            {
                contentsTextBox.Text = Node.Contents;
            }
            catch (Exception error)
            {
                Node.HasError = true;
                contentsTextBox.Text = Node.Contents;
                MessageBox.Show(this, error.Message);
            }
        }

        private void configTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowContents(e.Node.Tag as ConfigNode);
        }

        private void configNode_ContentsChanged(object sender, ConfigNodeEventArgs e)
        {
            if (e.Node.IsRoot)
            {
                BuildTree();
                configTreeView.SelectedNode = configTreeView.Nodes[0];
            }
            else
            {
                ShowContents(e.Node);
            }
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                OpenFile(openFileDialog.FileName);
            }
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (document == null) return;
            try
            {
                document.Save(fileName);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void applyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ConfigNode node = SelectedConfigNode;
            if (node == null) return;
            try
            {
                node.Contents = contentsTextBox.Text;
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message);
            }
        }

        private void signToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Sign(false);
        }

        private void signObfuscateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Sign(true);
        }

        /// <summary>
        /// Signs the selected section with a key pair asked for in the KeyInputDialog
        /// and marks it with the file's entry for the signature provider
        /// </summary>
        /// <param name="Obfuscate">whether the signed section is also obfuscated</param>
        private void Sign(bool Obfuscate)
        {
            ConfigNode node = SelectedConfigNode;
            if (node == null || node.IsRoot) return;
            int index = configTreeView.SelectedNode.Index;
            try
            {
                ProviderInfo signatureProvider = null;
                ProviderInfo defaultProvider;
                foreach (ProviderInfo info in ProviderInfo.GetProviders(document, out defaultProvider))
                {
                    if (System.Type.GetType(info.Type, false) == typeof(SignatureProtectedConfigurationProvider.SignatureProtectedConfigurationProvider))
                    {
                        signatureProvider = info;
                    }
                }
                if (signatureProvider == null)
                {
                    MessageBox.Show(this, "The file has no entry for the signature provider. Add one with Section > Provider Element first.");
                    return;
                }
                if (KeyInputDialog.Show(this) != DialogResult.OK) return;

                XmlElement section = (XmlElement)node.Xml.CloneNode(false);
                section.RemoveAttribute("configProtectionProvider");
                section.InnerXml = node.Contents;
                XmlNode signedData = SignatureProtectedConfigurationProvider.SignatureProtectedConfigurationProvider.Write(section, KeyInputDialog.RSAObject, Obfuscate);
                node.Xml.InnerXml = signedData.OuterXml;
                ((XmlElement)node.Xml).SetAttribute("configProtectionProvider", signatureProvider.Name);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message);
                return;
            }
            BuildTree();
            configTreeView.SelectedNode = configTreeView.Nodes[0].Nodes[index];
        }

        private void providerElementToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (document == null) return;
            ElementDialog.Show(this, document);
            BuildTree();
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
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fileToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.applyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.signToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.signObfuscateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sectionToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.providerElementToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.configTreeView = new System.Windows.Forms.TreeView();
            this.contentsTextBox = new System.Windows.Forms.TextBox();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.menuStrip.SuspendLayout();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.sectionToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(784, 24);
            this.menuStrip.TabIndex = 0;
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.saveToolStripMenuItem,
            this.fileToolStripSeparator,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.openToolStripMenuItem.Text = "&Open...";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.saveToolStripMenuItem.Text = "&Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            // 
            // fileToolStripSeparator
            // 
            this.fileToolStripSeparator.Name = "fileToolStripSeparator";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // sectionToolStripMenuItem
            // 
            this.sectionToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.applyToolStripMenuItem,
            this.signToolStripMenuItem,
            this.signObfuscateToolStripMenuItem,
            this.sectionToolStripSeparator,
            this.providerElementToolStripMenuItem});
            this.sectionToolStripMenuItem.Name = "sectionToolStripMenuItem";
            this.sectionToolStripMenuItem.Text = "&Section";
            // 
            // applyToolStripMenuItem
            // 
            this.applyToolStripMenuItem.Name = "applyToolStripMenuItem";
            this.applyToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.applyToolStripMenuItem.Text = "&Apply";
            this.applyToolStripMenuItem.Click += new System.EventHandler(this.applyToolStripMenuItem_Click);
            // 
            // signToolStripMenuItem
            // 
            this.signToolStripMenuItem.Name = "signToolStripMenuItem";
            this.signToolStripMenuItem.Text = "Si&gn...";
            this.signToolStripMenuItem.Click += new System.EventHandler(this.signToolStripMenuItem_Click);
            // 
            // signObfuscateToolStripMenuItem
            // 
            this.signObfuscateToolStripMenuItem.Name = "signObfuscateToolStripMenuItem";
            this.signObfuscateToolStripMenuItem.Text = "Sign and &Obfuscate...";
            this.signObfuscateToolStripMenuItem.Click += new System.EventHandler(this.signObfuscateToolStripMenuItem_Click);
            // 
            // sectionToolStripSeparator
            // 
            this.sectionToolStripSeparator.Name = "sectionToolStripSeparator";
            // 
            // providerElementToolStripMenuItem
            // 
            this.providerElementToolStripMenuItem.Name = "providerElementToolStripMenuItem";
            this.providerElementToolStripMenuItem.Text = "&Provider Element...";
            this.providerElementToolStripMenuItem.Click += new System.EventHandler(this.providerElementToolStripMenuItem_Click);
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point(0, 24);
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.configTreeView);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.contentsTextBox);
            this.splitContainer.Size = new System.Drawing.Size(784, 538);
            this.splitContainer.SplitterDistance = 220;
            this.splitContainer.TabIndex = 1;
            // 
            // configTreeView
            // 
            this.configTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.configTreeView.HideSelection = false;
            this.configTreeView.Location = new System.Drawing.Point(0, 0);
            this.configTreeView.Name = "configTreeView";
            this.configTreeView.Size = new System.Drawing.Size(220, 538);
            this.configTreeView.TabIndex = 0;
            this.configTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.configTreeView_AfterSelect);
            // 
            // contentsTextBox
            // 
            this.contentsTextBox.AcceptsTab = true;
            this.contentsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentsTextBox.Font = new System.Drawing.Font("Courier New", 9F);
            this.contentsTextBox.Location = new System.Drawing.Point(0, 0);
            this.contentsTextBox.MaxLength = 0;
            this.contentsTextBox.Multiline = true;
            this.contentsTextBox.Name = "contentsTextBox";
            this.contentsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.contentsTextBox.Size = new System.Drawing.Size(560, 538);
            this.contentsTextBox.TabIndex = 0;
            this.contentsTextBox.WordWrap = false;
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "Configuration files (*.config)|*.config|All files (*.*)|*.*";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 562);
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Config File Editor";
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.Panel2.PerformLayout();
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
