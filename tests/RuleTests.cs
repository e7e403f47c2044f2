/*
 * Checks ConfigFileEditor's provider list and section editing on XML loaded with whitespace
 * preserved, so written-back text can be compared exactly with the source. GetProviders is fed a
 * configProtectedData block and must apply clear, add and remove, fall back to the machine's
 * providers and default, and refuse an add with no type. ConfigNode is tried on four kinds of
 * node: the whole document, a plain section, a signed section and one encrypted by a stub
 * provider. For each it checks what Contents shows and what writing it does to the document.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using ConfigFileEditor;
using Xunit;

namespace Tests
{
    public class RuleTests
    {

        private static XmlDocument Load(string text)
        {
            XmlDocument document = new XmlDocument();
            // Without this, indentation and newlines would be dropped, and neither OuterXml nor
            // Contents would equal the input text.
            document.PreserveWhitespace = true;
            document.LoadXml(text);
            return document;
        }

        private static List<ProviderInfo> Providers(string providers, out ProviderInfo defaultProvider)
        {
            // The argument begins inside the configProtectedData start tag, so a caller can add
            // attributes such as defaultProvider before its ">" and the providers start tag.
            return ProviderInfo.GetProviders(Load("<configuration><configProtectedData" + providers + "</providers></configProtectedData></configuration>"), out defaultProvider);
        }

        [Fact]
        public void GetProviders_follows_add_remove_clear_and_the_default()
        {
            ProviderInfo defaultProvider;
            // Traced: clear empties the list, A, B and C are added, and remove name="a" drops A
            // despite the case, leaving B and C. The default is the same object as B in the list.
            // Its Configuration holds only the extra attribute, not name or type.
            List<ProviderInfo> providers = Providers(" defaultProvider=\"B\"><providers><clear /><add name=\"A\" type=\"TA\" />"
                + "<add name=\"B\" type=\"TB\" description=\"d\" /><add name=\"C\" type=\"TC\" /><remove name=\"a\" />", out defaultProvider);
            Assert.Equal(new string[] { "B", "C" }, providers.Select(p => p.Name));
            Assert.Same(providers[0], defaultProvider);
            Assert.Equal("TB", defaultProvider.Type);
            Assert.Equal(new string[] { "description" }, defaultProvider.Configuration.AllKeys);

            // without clear the machine's providers stay, and the machine's default stands unless the file names one
            providers = Providers("><providers><add name=\"B\" type=\"TB\" />", out defaultProvider);
            Assert.Contains("RsaProtectedConfigurationProvider", providers.Select(p => p.Name));
            Assert.Equal("RsaProtectedConfigurationProvider", defaultProvider.Name);
            // The returned list is discarded; only the default the file names is checked.
            Providers(" defaultProvider=\"B\"><providers><add name=\"B\" type=\"TB\" />", out defaultProvider);
            Assert.Equal("B", defaultProvider.Name);

            Exception refusal = Assert.ThrowsAny<Exception>(() => Providers("><providers><add name=\"B\" />", out defaultProvider));
            Assert.Equal("Configuration Provider is not properly configured -- name or type is null or empty", refusal.Message);
        }

        [Fact]
        public void Contents_reads_and_writes_each_kind_of_node()
        {
            Stubs.EncryptingProtectedConfigurationProvider stub = new Stubs.EncryptingProtectedConfigurationProvider();
            stub.Initialize("Stub", new NameValueCollection());
            // The stub's output goes inside an element marked for "Stub"; the text replacement on
            // the next line adds that provider's entry beside "Signer".
            string encrypted = "<secret configProtectionProvider=\"Stub\">" + stub.Encrypt(Load("<secret><add key=\"k\" value=\"1\" /></secret>").DocumentElement).OuterXml + "</secret>";
            // The file holds a plain appSettings, the signed section renamed "signed", and the
            // stub-encrypted "secret".
            string text = Fixtures.Config(Fixtures.Settings, Fixtures.Signed(Fixtures.Settings.Replace("appSettings", "signed"), false), encrypted)
                .Replace("    </providers>", "      <add name=\"Stub\" type=\"Stubs.EncryptingProtectedConfigurationProvider, Tests\" />\n    </providers>");
            XmlDocument document = Load(text);
            XmlElement configuration = document.DocumentElement;

            ConfigNode root = new ConfigNode(document);
            Assert.Equal(text, root.Contents);
            // The document's text is its Contents; malformed text throws and leaves the document
            // unchanged, as the next check shows.
            Assert.Throws<XmlException>(() => root.Contents = "<configuration>");
            Assert.Equal(text, document.OuterXml);

            ConfigNode plain = new ConfigNode(configuration["appSettings"]);
            Assert.Null(plain.ProtectionProvider);
            Assert.Equal(configuration["appSettings"].InnerXml, plain.Contents);
            Assert.Throws<XmlException>(() => plain.Contents = "<add key=");
            Assert.Equal(text, document.OuterXml);
            // Writing replaces the children directly, so the surrounding whitespace is gone, as
            // the expected OuterXml shows.
            plain.Contents = "<add key=\"Colour\" value=\"green\" />";
            Assert.Equal("<appSettings><add key=\"Colour\" value=\"green\" /></appSettings>", configuration["appSettings"].OuterXml);

            ConfigNode signed = new ConfigNode(configuration["signed"]);
            // Contents shows the verified section with its original whitespace; writing is refused
            // and the EncryptedData stays in place.
            Assert.Equal("\n    <add key=\"Colour\" value=\"blue\" />\n  ", signed.Contents);
            Assert.Throws<NotSupportedException>(() => signed.Contents = "<clear />");
            Assert.Contains("<EncryptedData>", configuration["signed"].InnerXml);
            // With HasError set, Contents falls back to the element's raw InnerXml instead of the
            // verified text.
            signed.HasError = true;
            Assert.Equal(configuration["signed"].InnerXml, signed.Contents);

            ConfigNode secret = new ConfigNode(configuration["secret"]);
            Assert.Equal("<add key=\"k\" value=\"1\" />", secret.Contents);
            // Writing encrypts again through the stub: the stored XML no longer shows the value,
            // and a new ConfigNode reads "2" back.
            secret.Contents = "<add key=\"k\" value=\"2\" />";
            Assert.DoesNotContain("value", configuration["secret"].InnerXml);
            Assert.Equal("<add key=\"k\" value=\"2\" />", new ConfigNode(configuration["secret"]).Contents);
        }
    }
}
