/*
 * Runs the example application under mono against configuration files built by Fixtures, and calls
 * the provider directly. The application tests check three cases: a section signed with the
 * project's key is read, both in the plain form and in the form made with Write's last argument
 * true; a section changed after signing makes the application exit with 1 and print the refusal
 * without the setting. The direct tests check the exact refusal messages from Decrypt on data that
 * is not genuine, and that Initialize keeps the name and description while Encrypt is refused.
 */
using System;
using System.Collections.Specialized;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using Xunit;
using SignatureProvider = SignatureProtectedConfigurationProvider.SignatureProtectedConfigurationProvider;

namespace Tests
{
    public class ProviderTests
    {

        [Fact]
        public void Application_reads_signed_section()
        {
            int exitCode;
            // Signed wraps Write's EncryptedData in an element named like the section and marks it
            // for "Signer", the entry Config registers; RunExample copies this file next to the
            // example as its .config.
            string output = Fixtures.RunExample(Fixtures.WriteFile(Fixtures.Config(Fixtures.Signed(Fixtures.Settings, false))), out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Colour = blue", output);
        }

        [Fact]
        public void Application_reads_signed_and_obfuscated_section()
        {
            int exitCode;
            // This passes true and uses the connectionStrings section, so the output checked is
            // the connection's name and string.
            string output = Fixtures.RunExample(Fixtures.WriteFile(Fixtures.Config(Fixtures.Signed(Fixtures.Connections, true))), out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Orders = Data Source=orders", output);
        }

        [Fact]
        public void Application_refuses_altered_section()
        {
            // The text is changed after signing and the signature is left as it was, so
            // verification must fail.
            string altered = Fixtures.Signed(Fixtures.Settings, false).Replace("blue", "green");
            int exitCode;
            string output = Fixtures.RunExample(Fixtures.WriteFile(Fixtures.Config(altered)), out exitCode);

            Assert.Equal(1, exitCode);
            Assert.Contains("The signed configuration section has been altered and could not be verified.", output);
            Assert.DoesNotContain("Colour", output);
        }

        private static string RefusalOf(XmlNode encryptedData)
        {
            // Decrypt runs on a fresh instance that was never initialized, and any exception type
            // is accepted; only its message is compared.
            return Assert.ThrowsAny<Exception>(() => new SignatureProvider().Decrypt(encryptedData)).Message;
        }

        [Fact]
        public void Provider_refuses_what_is_not_genuine()
        {
            // The structure is intact, but it is signed with a newly generated 1024-bit key rather
            // than the project's, so verification fails.
            XmlNode other = SignatureProvider.Write(new XmlDocument().CreateElement("x"), new RSACryptoServiceProvider(1024), false);
            Assert.Equal("The signed configuration section has been altered and could not be verified.", RefusalOf(other));

            XmlNode obfuscated = Fixtures.SignedData(Fixtures.Settings, true);
            // The messages show SignedInfo's text is read as base64 in this form: text that won't
            // decode is invalid data, and a 15-byte payload that decodes is an invalid key.
            obfuscated["SignedInfo"].InnerText = "not*base64";
            Assert.Equal("Encrypted XML data is invalid.", RefusalOf(obfuscated));
            obfuscated["SignedInfo"].InnerText = Convert.ToBase64String(new byte[15]);
            Assert.Equal("Invalid encryption key.", RefusalOf(obfuscated));

            foreach (string part in new string[] { "SignedInfo", "SignatureValue" })
            {
                // Each removal starts from a freshly signed copy, so only one part is missing at a
                // time.
                XmlNode data = Fixtures.SignedData(Fixtures.Settings, false);
                data.RemoveChild(data[part]);
                Assert.Equal("EncryptedData XML is not in required format.", RefusalOf(data));
            }
        }

        [Fact]
        public void Provider_is_read_only_and_keeps_its_name()
        {
            SignatureProvider provider = new SignatureProvider();
            NameValueCollection config = new NameValueCollection();
            config.Add("description", "signed sections");
            provider.Initialize("Signer", config);

            Assert.Equal("Signer", provider.Name);
            Assert.Equal("signed sections", provider.Description);
            // Encrypt is refused even for well-formed input; this provider only reads sections.
            NotSupportedException refusal = Assert.Throws<NotSupportedException>(() => provider.Encrypt(Fixtures.SignedData(Fixtures.Settings, false)));
            Assert.Equal("Provider is read only and cannot perform encryption.", refusal.Message);
        }
    }
}
