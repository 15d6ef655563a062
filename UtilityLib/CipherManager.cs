/*
 * Encrypts and decrypts byte arrays with DES, using the Key and IV strings held in static
 * properties shared by all callers. Each call builds a new provider from the current Key and IV
 * and writes the data through a CryptoStream into a memory buffer, so data decrypts only under the
 * pair it was encrypted with.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
namespace UtilityLib
{
    public class CipherManager
    {
        private static string _key = "KEYVALUE";
        private static string _iv = "IV-VALUE";

        public static string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public static string IV
        {
            get { return _iv; }
            set { _iv = value; }
        }

        static public byte[] Encrypt(byte[] plaintext)
        {
            using (DESCryptoServiceProvider ddc = new DESCryptoServiceProvider())
            {
                // Key and IV must each encode to 8 ASCII bytes for DES; any other length throws
                // here, outside the try, so that error reaches the caller rather than becoming
                // null.
                ddc.Key = Encoding.ASCII.GetBytes(CipherManager.Key);
                ddc.IV = Encoding.ASCII.GetBytes(CipherManager.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(ms, ddc.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        try
                        {
                            cryptoStream.Write(plaintext, 0, plaintext.Length);
                            // Writes the padded final block; with the default PKCS7 padding 10
                            // input bytes give 16 output bytes, and 16 give 24.
                            cryptoStream.FlushFinalBlock();
                            return ms.ToArray();
                        }
                        catch (CryptographicException)
                        {
                            return null;
                        }
                    }
                }
            }
        }

        static public byte[] Decrypt(byte[] cyphertext)
        {
            using (DESCryptoServiceProvider ddc = new DESCryptoServiceProvider())
            {
                ddc.Key = Encoding.ASCII.GetBytes(CipherManager.Key);
                ddc.IV = Encoding.ASCII.GetBytes(CipherManager.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(ms, ddc.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        try
                        {
                            cryptoStream.Write(cyphertext, 0, cyphertext.Length);
                            // A wrong Key or IV or damaged data usually fails the padding check
                            // here, and the catch turns that into null.
                            cryptoStream.FlushFinalBlock();
                            return ms.ToArray();
                        }
                        catch (CryptographicException)
                        {
                            return null;
                        }
                    }
                }
            }
        }
    }
}
