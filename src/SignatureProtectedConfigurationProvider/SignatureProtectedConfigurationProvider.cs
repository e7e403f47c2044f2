using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Xml;

namespace SignatureProtectedConfigurationProvider
{
    // Configuration section provider class
    // supports reading only (this is not supposed to be used with raw sections)
    // allows the use of a public key and rsa section to specify what key to use for decrption

    /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/docs/*'  />
    internal sealed class SignatureProtectedConfigurationProvider : ProtectedConfigurationProvider
    {
        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Initialize/docs/*|doc/class[@name="ProtectedConfigurationProvider"]/Initialize/docs/*'  />
        public override void Initialize(string Name, NameValueCollection Config)
        {
            _name = Name;

            // The default description is replaced only when the config supplies one.
            if (Config["description"] != null)
            {
                _desc = Config["description"];
            }
        }

        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Description/docs/*|doc/class[@name="ProtectedConfigurationProvider"]/Description/docs/*'  />
        public override string Description
        {
            get
            {
                return (_desc);
            }
        }

        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Name/docs/*|doc/class[@name="ProtectedConfigurationProvider"]/Name/docs/*'  />
        public override string Name
        {
            get
            {
                return (_name);
            }
        }

        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Decrypt/docs/*'  />
        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            // The key field is filled again on every call and must pass the length check before
            // any RSA import.
            Utils.GetPublicKey(ref key);

            if (!Utils.IsValidKeyLength(key))
            {
                throw new System.Security.SecurityException("Public key is invalid.");
            }

            using (RSACryptoServiceProvider RSAAlg = new RSACryptoServiceProvider())
            {
                RSAParameters RSAKeyInfo = Utils.FillRSAParameters(key);

                RSAAlg.ImportParameters(RSAKeyInfo);
                // Import comes first; the parameter arrays are cleared only after RSAAlg holds its
                // own copy of the key.
                Utils.ZeroFill(RSAKeyInfo.Exponent);
                Utils.ZeroFill(RSAKeyInfo.Modulus);

                return (Read(encryptedNode, RSAAlg));
            }
        }

        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Encrypt/docs/*'  />
        public override XmlNode Encrypt(XmlNode node)
        {
            // Sections are produced by the static Write method, never through this provider.
            throw new System.NotSupportedException("Provider is read only and cannot perform encryption.");
        }

        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Read/docs/*'  />
        public static XmlNode Read(XmlNode encryptedNode, RSACryptoServiceProvider RSAAlg)
        {
            // This node SHOULD have:
            // EncryptedData/SignedInfo/<obfuscated or plain text data>
            // EncryptedData/SignatureValue/Base64Signature
            XmlNode SignedInfoNode = null;
            XmlNode SignatureNode = null;

            try
            {
                // If EncryptedData is absent, the first indexer yields null and the second throws,
                // so the catch below retries with SignedInfo and SignatureValue as direct children
                // of encryptedNode.
                SignedInfoNode = encryptedNode["EncryptedData"]["SignedInfo"];
                SignatureNode = encryptedNode["EncryptedData"]["SignatureValue"];
            }
            catch
            {
                // try anyway if a null reference occurred
                // this will be typical of the scenario of an uncompressed section where
                // the nodes are in the encryptedNode element because the encryption
                // call outputs an encryptedNode where this node contains the new
                // xml structure.
                SignedInfoNode = encryptedNode["SignedInfo"];
                SignatureNode = encryptedNode["SignatureValue"];
            }

            // Missing nodes and empty content are rejected before any key material is derived.
            if ((SignedInfoNode == null) ||
                (SignatureNode == null) ||
                (SignedInfoNode.InnerXml == String.Empty) ||
                (SignatureNode.InnerText == String.Empty))
            {
                throw new Exception("EncryptedData XML is not in required format.");
            }

            // check whether this config section uses compression
            bool compress = false;
            // Any child element in SignedInfo means the section was stored as plain signed XML.
            // Only text content is taken as base64 AES data, so that text must hold no element.
            if (SignedInfoNode.HasChildNodes)
            {
                foreach (XmlNode n in SignedInfoNode.ChildNodes)
                {
                    if (n is XmlElement)
                    {
                        compress = true;
                        break;
                    }
                }
            }

            // Only the public parameters are exported. Write derives its AES key from the same
            // export, so both sides get the same key from the public key alone.
            RSAParameters Key = RSAAlg.ExportParameters(false);

            string data;
            byte[] raw;

            if (compress == false)
            {
                // ALLOW for some obfuscation...
                RijndaelManaged AES = Utils.GetAESFromRSAParameters(ref Key);

                // The exported copy is cleared once the AES key is derived; RSAAlg keeps its own
                // imported key for VerifyData below.
                Utils.ZeroFill(Key.Exponent);
                Utils.ZeroFill(Key.Modulus);

                try
                {
                    // convert base 64 to original binary data
                    raw = Convert.FromBase64String(Utils.StripWhiteSpace(SignedInfoNode.InnerXml));
                }
                catch
                {
                    throw new System.Security.SecurityException("Encrypted XML data is invalid.");
                }

                try
                {
                    // decrypt the data
                    data = Utils.DecryptBytes(raw, AES);
                }
                catch
                {
                    throw new System.Security.SecurityException("Invalid encryption key.");
                }

                // clean
                Utils.ZeroFill(AES.Key);
                Utils.ZeroFill(AES.IV);
                AES = null;

            }
            else
            {
                Utils.ZeroFill(Key.Exponent);
                Utils.ZeroFill(Key.Modulus);
                data = SignedInfoNode.InnerXml;
            }

            // Verification runs on the recovered plain XML, not the stored text, because Write
            // signs before it encrypts. Both sides strip XML whitespace first, so the signature
            // ignores reformatting but not content changes.
            if (RSAAlg.VerifyData(Encoding.UTF8.GetBytes(Utils.StripXMLWhiteSpace(data)), typeof(SHA1CryptoServiceProvider),
                Convert.FromBase64String(Utils.StripWhiteSpace(SignatureNode.InnerXml))) == false)
            {
                throw new System.Security.SecurityException("The signed configuration section has been altered and could not be verified.");
            }

            XmlDocument doc = new XmlDocument();
            // Whitespace is kept so the returned section matches the text that was verified.
            doc.PreserveWhitespace = true;
            doc.LoadXml(data);
            return (doc.DocumentElement);
        }

        /// <include file='SignatureProtectedConfigurationProvider.doc.xml' path='doc/class[@name="ConfigurationHelpers.SignatureProtectedConfigurationProvider"]/Write/docs/*'  />
        public static XmlNode Write(XmlNode node, RSACryptoServiceProvider RSAAlg, bool Obfuscate)
        {
            // get raw xml data and sign it
            string raw = node.OuterXml;
            // The signature covers the whitespace-stripped UTF-8 of the plain OuterXml, taken
            // before any encryption; Read must strip the same way or verification fails.
            byte[] sig = RSAAlg.SignData(Encoding.UTF8.GetBytes(Utils.StripXMLWhiteSpace(raw)), typeof(SHA1CryptoServiceProvider));

            // create the new node
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<EncryptedData></EncryptedData>");

            // create the signed info node
            XmlElement Signed = doc.CreateElement("SignedInfo");

            if (Obfuscate)
            {
                // add some comments
                doc.DocumentElement.AppendChild(doc.CreateWhitespace("\r\n"));
                // The comment and whitespace nodes sit beside SignedInfo, not inside it, so they
                // do not change what Read decodes or verifies.
                doc.DocumentElement.AppendChild(doc.CreateComment("This configuration section was signed and obfuscated by the Signed Configuration Protection tool"));
                doc.DocumentElement.AppendChild(doc.CreateWhitespace("\r\n"));

                // export the parameters
                RSAParameters Key = RSAAlg.ExportParameters(false);

                // get the AES key based on the export
                RijndaelManaged AES = Utils.GetAESFromRSAParameters(ref Key);

                //obfuscate our data to the config file
                Signed.InnerXml = string.Format("\r\n{0}\r\n", Convert.ToBase64String(Utils.EncryptString(raw, AES), Base64FormattingOptions.InsertLineBreaks));

                // clean
                AES = null;
            }
            else
            {
                // add some comments
                doc.DocumentElement.AppendChild(doc.CreateWhitespace("\r\n"));
                doc.DocumentElement.AppendChild(doc.CreateComment("This configuration section was signed by the Signed Configuration Protection tool"));
                doc.DocumentElement.AppendChild(doc.CreateWhitespace("\r\n"));

                // write the signed info with the raw xml data
                Signed.InnerXml = string.Format("\r\n{0}\r\n", raw);
            }

            // append signed info
            doc.DocumentElement.AppendChild(Signed);
            doc.DocumentElement.AppendChild(doc.CreateWhitespace("\r\n"));

            // write the signed signature (derived from the RSA key)
            XmlElement Signature = doc.CreateElement("SignatureValue");
            Signature.InnerXml = string.Format("\r\n{0}\r\n", Convert.ToBase64String(sig, Base64FormattingOptions.InsertLineBreaks));

            // append the signature
            doc.DocumentElement.AppendChild(Signature);
            doc.DocumentElement.AppendChild(doc.CreateWhitespace("\r\n"));

            return (doc.DocumentElement);
        }

        private string _name = null;
        private string _desc = "This Configuration Provider protects configuration sections from unauthorized modification";
        private byte[] key = null;
    }
}
