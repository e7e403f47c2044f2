// Test stand-in for the machine's RsaProtectedConfigurationProvider, which cannot decrypt under Mono:
// a small encrypting protected-configuration provider that really encrypts a section (AES, its key
// derived from the provider's name) into EncryptedData/CipherValue and turns it back.
// It is compiled into the tests only.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Stubs
{
    public sealed class EncryptingProtectedConfigurationProvider : ProtectedConfigurationProvider
    {
        public override XmlNode Encrypt(XmlNode node)
        {
            byte[] plain = Encoding.UTF8.GetBytes(node.OuterXml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<EncryptedData><CipherValue /></EncryptedData>");
            using (Aes aes = CreateAes())
            {
                doc.DocumentElement["CipherValue"].InnerText = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
            return doc.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            byte[] cipher = Convert.FromBase64String(encryptedNode["CipherValue"].InnerText);
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            using (Aes aes = CreateAes())
            {
                doc.LoadXml(Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length)));
            }
            return doc.DocumentElement;
        }

        private Aes CreateAes()
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Name));
            }
            aes.IV = new byte[16];
            return aes;
        }
    }
}
