using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ConfigFileEditor;
using Xunit;

namespace Tests
{
    [Collection("Forms")]
    public class EditorTests
    {
        private const string Bare = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings />\n</configuration>\n";

        /// <summary>Opens the file as Program does, and shows the window</summary>
        private static MainForm Open(string path)
        {
            MainForm form = new MainForm();
            form.OpenFile(path);
            form.Show();
            return form;
        }

        private static TreeNode Root(MainForm form)
        {
            return Ui.Find<TreeView>(form, "configTreeView").Nodes[0];
        }

        private static string Select(MainForm form, int section)
        {
            TreeView tree = Ui.Find<TreeView>(form, "configTreeView");
            tree.SelectedNode = section < 0 ? tree.Nodes[0] : tree.Nodes[0].Nodes[section];
            return Ui.Find<TextBox>(form, "contentsTextBox").Text;
        }

        private static string Document(MainForm form)
        {
            return ((ConfigNode)Root(form).Tag).Contents;
        }

        private static void Apply(MainForm form, string text, params Action<Form>[] handlers)
        {
            Ui.Find<TextBox>(form, "contentsTextBox").Text = text;
            Ui.Answer(() => Ui.Menu(form, "applyToolStripMenuItem"), handlers);
        }

        private static Action<Form> EnterKey(string key)
        {
            return delegate (Form dialog)
            {
                Ui.Find<TextBox>(dialog, "keyTextBox").Text = key;
                Ui.Click(dialog, "okButton");
            };
        }

        [Fact]
        public void Open_lists_the_sections()
        {
            string text = Fixtures.Config(Fixtures.Settings, Fixtures.Signed(Fixtures.Connections, false));
            Ui.Run(delegate
            {
                using (MainForm form = Open(Fixtures.WriteFile(text)))
                {
                    TreeNode root = Root(form);
                    Assert.Equal("app.config", root.Text);
                    Assert.Equal(new string[] { "configProtectedData", "appSettings", "connectionStrings (Signer)" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
                    Assert.All(root.Nodes.Cast<TreeNode>(), n => Assert.IsType<ConfigNode>(n.Tag));
                    Assert.Equal(text, Document(form));
                }
            });
        }

        [Fact]
        public void View_shows_verified_contents_and_errors()
        {
            string text = Fixtures.Config(Fixtures.Settings, Fixtures.Signed(Fixtures.Connections, false), Fixtures.Signed(Fixtures.Settings, false).Replace("blue", "green").Replace("appSettings", "altered"),
                "<broken configProtectionProvider=\"Broken\"><EncryptedData /></broken>")
                .Replace("    </providers>", "      <add name=\"Broken\" type=\"No.Such.Provider, Nowhere\" />\n    </providers>");
            Ui.Run(delegate
            {
                MainForm form = null;
                Ui.Answer(() => form = Open(Fixtures.WriteFile(text)), Ui.Message("broken: "));
                using (form)
                {
                    Assert.Equal(5, Root(form).Nodes.Count);
                    Assert.Equal(text, Select(form, -1));
                    Assert.Equal("\n    <add key=\"Colour\" value=\"blue\" />\n  ", Select(form, 1));
                    Assert.Equal("\n    <clear />\n    <add name=\"Orders\" connectionString=\"Data Source=orders\" />\n  ", Select(form, 2));

                    string shown = null;
                    Ui.Answer(() => shown = Select(form, 3), Ui.Message("The signed configuration section has been altered and could not be verified."));
                    Assert.True(((ConfigNode)Root(form).Nodes[3].Tag).HasError);
                    Assert.StartsWith("<EncryptedData>", shown);
                }
            });
        }

        [Fact]
        public void Apply_edits_plain_sections_and_the_root_and_refuses_the_rest()
        {
            string text = Fixtures.Config(Fixtures.Settings, Fixtures.Signed(Fixtures.Connections, false));
            Ui.Run(delegate
            {
                using (MainForm form = Open(Fixtures.WriteFile(text)))
                {
                    Select(form, 1);
                    Apply(form, "<add key=\"Colour\" value=\"green\" />");
                    string edited = text.Replace(Fixtures.Settings, "<appSettings><add key=\"Colour\" value=\"green\" /></appSettings>");
                    Assert.Equal(edited, Document(form));

                    Apply(form, "<add key=", Ui.Message(""));
                    Select(form, 2);
                    Apply(form, "<clear />", Ui.Message("Provider is read only and cannot perform encryption."));
                    Assert.Equal(edited, Document(form));

                    Select(form, -1);
                    Apply(form, Bare);
                    Assert.Equal(new string[] { "appSettings" }, Root(form).Nodes.Cast<TreeNode>().Select(n => n.Text));
                    Assert.Equal(Bare, Document(form));
                }
            });
        }

        [Fact]
        public void Sign_and_save_give_a_file_the_application_reads()
        {
            string path = Fixtures.WriteFile(Fixtures.Config(Fixtures.Settings, Fixtures.Connections));
            Ui.Run(delegate
            {
                using (MainForm form = Open(path))
                {
                    string contents = Select(form, 1);
                    Ui.Answer(() => Ui.Menu(form, "signToolStripMenuItem"), EnterKey(Fixtures.KeyXml));
                    Assert.Equal("appSettings (Signer)", Root(form).Nodes[1].Text);
                    Assert.Equal(contents, Ui.Find<TextBox>(form, "contentsTextBox").Text);

                    Select(form, 2);
                    Ui.Answer(() => Ui.Menu(form, "signObfuscateToolStripMenuItem"), EnterKey(Fixtures.KeyXml));
                    Assert.Equal("connectionStrings (Signer)", Root(form).Nodes[2].Text);
                    Assert.DoesNotContain("Orders", ((ConfigNode)Root(form).Nodes[2].Tag).Xml.InnerXml);

                    Ui.Menu(form, "saveToolStripMenuItem");
                }
            });
            int exitCode;
            string output = Fixtures.RunExample(path, out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("Colour = blue", output);
            Assert.Contains("Orders = Data Source=orders", output);
        }

        [Fact]
        public void Sign_refuses_a_file_without_the_provider_and_a_bad_key()
        {
            string text = Fixtures.Config(Fixtures.Settings);
            Form shown = null;
            Ui.Run(delegate
            {
                using (MainForm form = Open(Fixtures.WriteFile(Bare)))
                {
                    Select(form, 0);
                    Ui.Answer(() => Ui.Menu(form, "signToolStripMenuItem"), Ui.Message("Provider Element"));
                }
                using (MainForm form = Open(Fixtures.WriteFile(text)))
                {
                    Select(form, 1);
                    Ui.Answer(() => Ui.Menu(form, "signToolStripMenuItem"),
                        EnterKey("<RSAKeyValue>"), Ui.Message("Invalid XML"),
                        EnterKey("<RSAKeyValue />"), Ui.Message("Invalid RSA Public/Private key XML"),
                        dialog => Ui.Click(shown = dialog, "cancelButton"));
                    Assert.True(shown.IsDisposed);
                    Assert.Equal(text, Document(form));
                    Assert.Equal("appSettings", Root(form).Nodes[1].Text);
                }
            });
        }

        [Fact]
        public void Provider_element_is_generated_copied_and_added()
        {
            Ui.Run(delegate
            {
                using (MainForm form = Open(Fixtures.WriteFile(Bare)))
                {
                    Ui.Answer(() => Ui.Menu(form, "providerElementToolStripMenuItem"), delegate (Form dialog)
                    {
                        Ui.Find<TextBox>(dialog, "nameTxtbox").Text = "Signer";
                        string element = Ui.Find<TextBox>(dialog, "elementTextBox").Text;
                        Assert.Contains("<add name=\"Signer\" type=\"" + Fixtures.SignerType + "\"", element);
                        Ui.Find<Button>(dialog, "clipButton").PerformClick();
                        Assert.Equal(element, Clipboard.GetText());
                        Ui.Click(dialog, "addToConfigButton");
                    });
                    Assert.Equal(new string[] { "appSettings", "configProtectedData" }, Root(form).Nodes.Cast<TreeNode>().Select(n => n.Text));

                    // the file can now be signed with the entry it was given
                    Select(form, 0);
                    Ui.Answer(() => Ui.Menu(form, "signToolStripMenuItem"), EnterKey(Fixtures.KeyXml));
                    Assert.Equal("appSettings (Signer)", Root(form).Nodes[0].Text);
                }
            });
        }

        [Fact]
        public void Save_writes_the_document_back_as_it_is()
        {
            string text = Fixtures.Config(Fixtures.Settings);
            string path = Fixtures.WriteFile(text);
            Ui.Run(delegate
            {
                using (MainForm form = Open(path))
                {
                    Select(form, 1);
                    Apply(form, "\n    <add key=\"Colour\" value=\"green\" />\n  ");
                    Ui.Menu(form, "saveToolStripMenuItem");
                }
            });
            Assert.Equal(text.Replace("blue", "green"), File.ReadAllText(path));
        }

        [Fact]
        public void ElementDialog_adds_into_existing_providers_and_needs_configuration()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(Fixtures.Config(Fixtures.Settings));
            XmlDocument noProviders = new XmlDocument();
            noProviders.LoadXml("<configuration><configProtectedData /></configuration>");
            XmlDocument noConfiguration = new XmlDocument();
            noConfiguration.LoadXml("<settings />");
            Form shown = null;
            Ui.Run(delegate
            {
                Ui.Answer(() => ElementDialog.Show(null, document), delegate (Form dialog)
                {
                    shown = dialog;
                    Ui.Find<TextBox>(dialog, "nameTxtbox").Text = "Second";
                    Ui.Click(dialog, "addToConfigButton");
                });
                Assert.True(shown.IsDisposed);
                Ui.Answer(() => ElementDialog.Show(null, noProviders), dialog => Ui.Click(dialog, "addToConfigButton"));
                Ui.Answer(() => ElementDialog.Show(null, noConfiguration),
                    dialog => Ui.Click(dialog, "addToConfigButton"),
                    Ui.Message("configuration section does not exist. Create configuration section and try again."));
            });
            Assert.Equal(new string[] { "Signer", "Second" }, document.SelectNodes("/configuration/configProtectedData/providers/add/@name").Cast<XmlNode>().Select(n => n.Value));
            Assert.Equal(1, document.SelectNodes("/configuration/configProtectedData").Count);
            Assert.Equal("<settings />", noConfiguration.OuterXml);
            Assert.Equal(1, noProviders.SelectNodes("/configuration/configProtectedData").Count);
            Assert.Equal(1, noProviders.SelectNodes("/configuration/configProtectedData/providers/add").Count);
        }
    }
}
