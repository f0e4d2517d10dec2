using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.garlavia.rsm.service
{
    /// <summary>
    /// Encrypts the stored password hash with the key and IV held in this class. Changing either
    /// makes existing password files undecryptable.
    /// </summary>
    static class AES
    {
        /// <summary>
        /// A 32-byte key selects AES-256. The 16-byte IV matches the 128-bit block size.
        /// </summary>
        private static byte[] Key = new byte[32] /* placeholder key */;
        private static byte[] Vector = new byte[16] /* placeholder vector */;

        /// <summary>
        /// Returns a fresh random key and prints it to the console. Encrypt and Decrypt keep using
        /// the static Key field, not this result.
        /// </summary>
        internal static byte[] GenerateEncryptionKey()
        {
            RijndaelManaged rndType = new RijndaelManaged();
            rndType.GenerateKey();
            Logger.Log("key:");
            foreach (byte val in rndType.Key)
            {
                Console.Write(val + ",");
            }
            Logger.Log("\n----------------------------------------------------------------------");
            return rndType.Key;
        }
        internal static byte[] GenerateEncryptionVector()
        {
            RijndaelManaged rndType = new RijndaelManaged();
            rndType.GenerateIV();
            Logger.Log("vector:");
            foreach (byte val in rndType.IV)
            {
                Console.Write(val + ",");
            }
            Logger.Log("\n----------------------------------------------------------------------");
            return rndType.IV;
        }

        /// <summary>
        /// RijndaelManaged defaults to CBC with PKCS7 padding, so the output is the UTF-8 length
        /// padded up to a whole 16-byte block. A 128-character hash gives 144 bytes.
        /// </summary>
        internal static byte[] Encrypt(string TextValue)
        {
            //Translates our text value into a byte array. 
            Byte[] BytesValue = new UTF8Encoding().GetBytes(TextValue);
            //Used to stream the data in and out of the CryptoStream. 
            MemoryStream MSEncryptedValue = new MemoryStream();
            //This is where the data gets encrypted. 
            RijndaelManaged RMCrypto = new RijndaelManaged();
            ICryptoTransform TFEncrypt = RMCrypto.CreateEncryptor(Key, Vector);
            //Writes encrypted data to the MemoryStream. 
            CryptoStream CSEncryptedValue = new CryptoStream(MSEncryptedValue, TFEncrypt, CryptoStreamMode.Write);
            CSEncryptedValue.Write(BytesValue, 0, BytesValue.Length);
            // Writes the padded final block; without it the last block would be missing.
            CSEncryptedValue.FlushFinalBlock();
            //resets to the beginning. 
            MSEncryptedValue.Position = 0;
            //Initializes a new array and populates it with the encrypted data. 
            byte[] EncryptedValue = new byte[MSEncryptedValue.Length];
            MSEncryptedValue.Read(EncryptedValue, 0, EncryptedValue.Length);
            //clean up. 
            CSEncryptedValue.Close();
            MSEncryptedValue.Close();
            return EncryptedValue;
        }

        /// <summary>
        /// Throws CryptographicException when the key, IV or padding do not match. Callers treat
        /// that as no valid password.
        /// </summary>
        internal static string Decrypt(Byte[] EncryptedValue)
        {
            //Used to stream the data in and out of the CryptoStream. 
            MemoryStream MSEncryptedValue = new MemoryStream();
            //This is where the data gets Decrypted. 
            RijndaelManaged RMCrypto = new RijndaelManaged();
            ICryptoTransform TFDecrypt = RMCrypto.CreateDecryptor(Key, Vector);
            //Writes Decrypted data to the MemoryStream. 
            CryptoStream CSDecryptedValue = new CryptoStream(MSEncryptedValue, TFDecrypt, CryptoStreamMode.Write);
            CSDecryptedValue.Write(EncryptedValue, 0, EncryptedValue.Length);
            CSDecryptedValue.FlushFinalBlock();
            //resets to the beginning. 
            MSEncryptedValue.Position = 0;
            //Initializes a new array and populates it with the Decrypted data. 
            byte[] DecryptedValue = new byte[MSEncryptedValue.Length];
            MSEncryptedValue.Read(DecryptedValue, 0, DecryptedValue.Length);
            //clean up. 
            MSEncryptedValue.Close();
            //Converts the Decrypted byte array to an string and returns it. 
            return new UTF8Encoding().GetString(DecryptedValue);
        }
    }
}
