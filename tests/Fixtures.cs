using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using SignatureProvider = SignatureProtectedConfigurationProvider.SignatureProtectedConfigurationProvider;

namespace Tests
{
    /// <summary>
    /// Configuration files signed with the project's key, and the example application that reads them
    /// </summary>
    internal static class Fixtures
    {
        public const string Settings = "<appSettings>\n    <add key=\"Colour\" value=\"blue\" />\n  </appSettings>";
        public const string Connections = "<connectionStrings>\n    <clear />\n    <add name=\"Orders\" connectionString=\"Data Source=orders\" />\n  </connectionStrings>";
        public const string SignerType = "SignatureProtectedConfigurationProvider.SignatureProtectedConfigurationProvider, SignatureProtectedConfigurationProvider";

        private static string OutputDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string KeyXml
        {
            get { return File.ReadAllText(Path.Combine(OutputDir, "SigningKey.xml")); }
        }

        public static RSACryptoServiceProvider Key()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(KeyXml);
            return rsa;
        }

        /// <summary>The EncryptedData that Write makes of a section</summary>
        public static XmlNode SignedData(string section, bool obfuscate)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(section);
            return SignatureProvider.Write(doc.DocumentElement, Key(), obfuscate);
        }

        /// <summary>A section signed with the project's key, marked for the provider entry "Signer"</summary>
        public static string Signed(string section, bool obfuscate)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(section);
            XmlElement element = (XmlElement)doc.DocumentElement.CloneNode(false);
            element.InnerXml = SignedData(section, obfuscate).OuterXml;
            element.SetAttribute("configProtectionProvider", "Signer");
            return element.OuterXml;
        }

        /// <summary>A configuration file that registers the signature provider as "Signer"</summary>
        public static string Config(params string[] sections)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <configProtectedData>\n    <providers>\n"
                + "      <add name=\"Signer\" type=\"" + SignerType + "\" />\n    </providers>\n  </configProtectedData>\n  "
                + string.Join("\n  ", sections) + "\n</configuration>\n";
        }

        public static string WriteFile(string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cfgtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "app.config");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs the example application under mono with the given file as its App.config</summary>
        public static string RunExample(string configFile, out int exitCode)
        {
            string dir = Path.GetDirectoryName(WriteFile(""));
            foreach (string name in new string[] { "SignedConfigExample.exe", "SignatureProtectedConfigurationProvider.dll" })
            {
                File.Copy(Path.Combine(OutputDir, name), Path.Combine(dir, name));
            }
            File.Copy(configFile, Path.Combine(dir, "SignedConfigExample.exe.config"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "SignedConfigExample.exe");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }
    }

    [CollectionDefinition("Forms", DisableParallelization = true)]
    public class FormsCollection
    {
    }

    /// <summary>
    /// Drives Windows Forms from a test: a UI thread of its own, and the modal dialogs and
    /// message boxes answered from a timer
    /// </summary>
    internal static class Ui
    {
        public static void Run(Action test)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate ()
            {
                try { test(); }
                catch (Exception error) { failure = error; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Runs action; each modal form that comes to the top meanwhile goes to the next handler</summary>
        public static void Answer(Action action, params Action<Form>[] handlers)
        {
            Queue<Action<Form>> queue = new Queue<Action<Form>>(handlers);
            Form previous = null;
            Exception failure = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 50;
                timer.Tick += delegate
                {
                    Form top = TopModal();
                    if (top == previous) return;
                    previous = top;
                    if (top == null) return;
                    try
                    {
                        if (queue.Count == 0) throw new Exception("Unexpected dialog: " + top.Text + " " + MessageText(top));
                        queue.Dequeue()(top);
                    }
                    catch (Exception error)
                    {
                        if (failure == null) failure = error;
                        top.Close();
                    }
                };
                timer.Start();
                action();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.Empty(queue);
        }

        private static Form TopModal()
        {
            // indexed: the collection changes while a dialog opens
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                if (Application.OpenForms[i].Modal) return Application.OpenForms[i];
            }
            return null;
        }

        /// <summary>The text of a message box (Mono's MessageBoxForm)</summary>
        public static string MessageText(Form box)
        {
            FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : (string)field.GetValue(box);
        }

        /// <summary>A handler that expects a message box containing text, and closes it</summary>
        public static Action<Form> Message(string text)
        {
            return delegate (Form box)
            {
                Assert.Contains(text, MessageText(box));
                box.Close();
            };
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>Clicks a button once the timer's tick has returned, so that what it opens can be answered</summary>
        public static void Click(Form form, string buttonName)
        {
            Button button = Find<Button>(form, buttonName);
            form.BeginInvoke((MethodInvoker)button.PerformClick);
        }

        public static void Menu(Form form, string itemName)
        {
            // Mono's Items.Find does not look into the drop-downs
            foreach (ToolStripMenuItem menu in Find<MenuStrip>(form, "menuStrip").Items)
            {
                foreach (ToolStripItem item in menu.DropDownItems)
                {
                    if (item.Name == itemName) item.PerformClick();
                }
            }
        }
    }
}
