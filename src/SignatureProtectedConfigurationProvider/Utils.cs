/*
 * Byte-array and cryptography helpers. They check a length-prefixed RSA key blob and split it into
 * RSAParameters, derive a Rijndael key and IV from the modulus, and convert strings to and from
 * ciphertext through UTF-8. The blob holds two Int32 lengths at offsets 0 and 4, followed by the
 * exponent and then the modulus bytes. Temporary key buffers are cleared with ZeroFill once they
 * have been handed on.
 */
using System;
using System.Configuration.Provider;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace SignatureProtectedConfigurationProvider
{
    internal static class Utils
    {
        private const int SessionKeyLength = 32; // 256-bits
        private const int SessionIVLength = 16; // 128-bits
        /// <summary>
        /// The key starts right after the IV: the IV takes modulus bytes 0 to 15 and the key takes
        /// bytes 16 to 47, so the modulus must be at least 48 bytes long.
        /// </summary>
        private const int SessionKeyOffset = SessionKeyLength / 2;
        private const int SessionIVOffset = 0;

        internal static bool IsValidKeyLength(byte[] key)
        {
            // An array shorter than 8 bytes makes BitConverter throw. Values are read in the
            // machine's byte order. The method returns true only when the two lengths plus the 8
            // header bytes equal the array length; for example, lengths 4 and 256 need exactly 268
            // bytes.
            int modLen = BitConverter.ToInt32(key, 0);
            int expLen = BitConverter.ToInt32(key, 4);
            if ((modLen + expLen + 8) == key.Length)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        internal static void ZeroFill(byte[] ByteArray)
        {
            // Null is ignored; the array is cleared in place, so every holder of the same
            // reference sees zeros.
            if (ByteArray != null)
            {
                for (int i = 0; i < ByteArray.Length; i++)
                {
                    ByteArray[i] = 0x000000;
                }
            }
        }
        
        internal static RijndaelManaged GetAESFromRSAParameters(ref RSAParameters param)
        {
            // Only Modulus is read; a modulus shorter than 48 bytes makes Array.Copy throw.
            byte[] modulus = param.Modulus;
            RijndaelManaged rj = new RijndaelManaged();
            rj.BlockSize = 128; // 128-bits
            rj.KeySize = 256;  // 256-bits
            byte[] IV = new byte[SessionIVLength];
            //We need first 128-bits of modulus
            Array.Copy(modulus, SessionIVOffset, IV, 0, SessionIVLength);
            rj.IV = IV;
            // The local IV and key buffers are cleared once they have been assigned to the
            // algorithm object.
            ZeroFill(IV);
            byte[] key = new byte[SessionKeyLength];
            Array.Copy(modulus, SessionKeyOffset, key, 0, SessionKeyLength);
            //We need the 256-bits of modulus that follow the IV
            rj.Key = key;
            ZeroFill(key);
            return rj;
        }

        internal static string StripWhiteSpace(string Text)
        {
            StringBuilder newText = new StringBuilder();
            // Drops every char.IsWhiteSpace character, including those inside text; for example,
            // "a b\r\n" becomes "ab".
            foreach(char ch in Text)
            {
                if (!char.IsWhiteSpace(ch))
                {
                    newText.Append(ch);
                }
            }
            return newText.ToString();
        }

        internal static string StripXMLWhiteSpace(string Xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Xml);
            // Without PreserveWhitespace, whitespace-only text between elements is dropped on
            // load; Normalize merges adjacent text nodes, and Trim removes outer whitespace.
            // Malformed input throws an XmlException.
            doc.DocumentElement.Normalize();
            return doc.InnerXml.Trim();
        }

        internal static string DecryptBytes(byte[] CipherText, SymmetricAlgorithm DecryptionObject)
        {
            if (CipherText == null)
            {
                throw new ArgumentNullException("CipherText");
            }
            if (DecryptionObject == null)
            {
                throw new ArgumentNullException("DecryptionObject");
            }
            if (CipherText.Length == 0)
            {
                throw new Exception("Encrypted data is in invalid format");
            }
            ICryptoTransform aesdecryptor = DecryptionObject.CreateDecryptor();
            MemoryStream ms = new MemoryStream(CipherText);
            int byteCount = 0;
            byte[] outputBuffer = null;
            CryptoStream cs = null;

            using (ms)
            {
                using (cs = new CryptoStream(ms, aesdecryptor, CryptoStreamMode.Read))
                {
                    try
                    {
                        // The buffer is 1.5 times the ciphertext length, rounded up (32 bytes give
                        // 48), which leaves headroom over the padded plaintext; a single Read
                        // fills it, and only the count it returns is decoded.
                        int outputLBound = Convert.ToInt32(Math.Ceiling(CipherText.Length * 1.5));
                        outputBuffer = new byte[outputLBound];
                        byteCount = cs.Read(outputBuffer, 0, outputLBound);
                    }
                    finally
                    {
                        cs.Close();
                    }
                }
            }
            
            if(aesdecryptor!=null)aesdecryptor.Dispose();
            if(ms!=null)ms.Dispose();
            if(cs!=null)cs.Dispose();

            // Decodes as UTF-8, the same encoding EncryptString uses.
            return System.Text.Encoding.UTF8.GetString(outputBuffer, 0, byteCount);
        }

        internal static byte[] EncryptString(string PlainText, SymmetricAlgorithm EncryptionObject)
        {
            // An empty string is rejected with ArgumentNullException, the same as null.
            if (PlainText == null || PlainText.Length <= 0) throw new ArgumentNullException("PlainText");
            if (EncryptionObject == null) throw new ArgumentNullException("EncryptionObject");

            // Key and IV are passed explicitly, so the output depends on them and on the object's
            // mode and padding.
            ICryptoTransform encryptor = EncryptionObject.CreateEncryptor(EncryptionObject.Key,EncryptionObject.IV);

            MemoryStream ms = new MemoryStream();
            byte[] inputb = System.Text.Encoding.UTF8.GetBytes(PlainText);
            int byteCount = inputb.Length;
            CryptoStream cs = null;

            using (ms)
            {
                using (cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    try
                    {
                        cs.Write(inputb, 0, inputb.Length);
                        // FlushFinalBlock writes the last padded block before the stream is
                        // closed.
                        cs.FlushFinalBlock();
                    }
                    finally
                    {
                        cs.Close();
                    }
                }
            }

             // MemoryStream.ToArray still returns the written bytes after the stream has been
             // closed.
             inputb = ms.ToArray();

            if(encryptor!=null)encryptor.Dispose();
            if(ms!=null)ms.Dispose();
            if(cs!=null)cs.Dispose();

            return inputb;
        }

        internal static RSAParameters FillRSAParameters(byte[] key)
        {
            RSAParameters param;
            param = new RSAParameters();
            // The exponent length comes from offset 0 and the modulus length from offset 4. The
            // exponent starts at byte 8, with the modulus right after it; for example, lengths 4
            // and 256 put the exponent at bytes 8..11 and the modulus at 12..267.
            param.Exponent = new byte[BitConverter.ToInt32(key, 0)];
            Array.Copy(key, 8, param.Exponent, 0, BitConverter.ToInt32(key, 0));

            param.Modulus = new byte[BitConverter.ToInt32(key, 4)];
            Array.Copy(key, BitConverter.ToInt32(key, 0) + 8, param.Modulus, 0, BitConverter.ToInt32(key, 4));
            // Clears the caller's array, because the parameter refers to it; setting the local to
            // null does not change the caller's variable.
            ZeroFill(key);
            key = null;
            return param;
        }

        /// <summary>
        /// The ref parameter lets the method clear the array the caller passed and then hand back a
        /// new one in its place.
        /// </summary>
        internal static void GetPublicKey(ref byte[] key)
        {            
            #region public key
            byte[] dw0 = new byte[] {3, 0, 0, 0, 128, 0, 0, 0, 1, 0, 1};
            byte[] dw1 = new byte[] {157, 188, 79, 164, 8, 143, 183, 238, 215, 22, 245, 122, 219, 150, 114, 237, 13, 122, 11, 170};
            byte[] dw2 = new byte[] {50, 55, 137, 157, 147, 5, 110, 207, 244, 187, 254, 10, 92, 32, 59, 43, 30, 191, 58, 101};
            byte[] dw3 = new byte[] {208, 94, 9, 14, 191, 67, 249, 108, 69, 153, 58, 169, 177, 86, 206, 123, 135, 151, 69, 228};
            byte[] dw4 = new byte[] {145, 205, 220, 137, 171, 117, 121, 206, 139, 75, 92, 63, 51, 231, 64, 151, 135, 194, 18, 31};
            byte[] dw5 = new byte[] {69, 86, 21, 98, 253, 37, 218, 209, 128, 82, 173, 16, 167, 172, 15, 64, 26, 67, 237, 132};
            byte[] dw6 = new byte[] {43, 213, 17, 146, 3, 59, 175, 70, 46, 14, 167, 82, 88, 244, 93, 143, 2, 122, 241, 2};
            byte[] dw7 = new byte[] {219, 77, 139, 175, 172, 140, 18, 83};
            #endregion

            ZeroFill(key);
            // The new array holds the chunks below, joined in order; pos marks where the next
            // chunk is written.
            key = new byte[dw0.Length + dw1.Length + dw2.Length + dw3.Length + dw4.Length + dw5.Length + dw6.Length + dw7.Length];
            int pos = 0;
            System.Array.Copy(dw0, 0, key, pos, dw0.Length);
            pos += dw0.Length;

            System.Array.Copy(dw1, 0, key, pos, dw1.Length);
            pos += dw1.Length;

            System.Array.Copy(dw2, 0, key, pos, dw2.Length);
            pos += dw2.Length;

            System.Array.Copy(dw3, 0, key, pos, dw3.Length);
            pos += dw3.Length;

            System.Array.Copy(dw4, 0, key, pos, dw4.Length);
            pos += dw4.Length;

            System.Array.Copy(dw5, 0, key, pos, dw5.Length);
            pos += dw5.Length;

            System.Array.Copy(dw6, 0, key, pos, dw6.Length);
            pos += dw6.Length;

            System.Array.Copy(dw7, 0, key, pos, dw7.Length);
            pos += dw7.Length;     

        }

    }
}
