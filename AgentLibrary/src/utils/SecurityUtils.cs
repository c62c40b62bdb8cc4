/*
 * Static helpers with no shared state: random key text, AES encryption and decryption of strings,
 * and SHA-256 checksums of files. EncryptStringToBytes_Aes and DecryptStringFromBytes_Aes are a
 * pair. The bytes from the first must reach the second unchanged and with the same key, because
 * the second reads the IV back from the same leading offset.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AgentLibrary.utils
{
    /// <summary>
    /// AES encryption of the agent's token and checksums of files. The key is the UTF-16 form of a
    /// 16-character text (32 bytes, AES-256); the random IV is written before the ciphertext.
    /// </summary>
    public class SecurityUtils
    {
        private static readonly string keyCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Appends size characters, each picked by ThreadSafeRandom.Next(0, 62) from keyCharacters.
        /// A size of 0 gives an empty string, and a negative size throws from the StringBuilder
        /// constructor.
        /// </summary>
        public static string GetUniqueKey(int size)
        {
            StringBuilder key = new StringBuilder(size);
            for (int index = 0; index < size; index++)
            {
                key.Append(keyCharacters[ThreadSafeRandom.Next(0, keyCharacters.Length)]);
            }
            return key.ToString();
        }

        public static byte[] EncryptStringToBytes_Aes(string plainText, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                // Setting Key throws unless the key is 16, 24 or 32 bytes long.
                aes.Key = key;
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    // The IV is written before the CryptoStream is opened, so it stays in plain
                    // form at offset 0.
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                    }
                    // ToArray runs only after the CryptoStream is disposed, because disposing
                    // writes the final padded block. For example, a 7-byte text gives 16 IV bytes
                    // plus 16 cipher bytes, 32 in all.
                    return output.ToArray();
                }
            }
        }

        public static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                // With the 128-bit block, the first 16 bytes are taken as the IV. Input shorter
                // than that throws from Array.Copy.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(cipherText, iv, iv.Length);
                aes.IV = iv;
                using (MemoryStream input = new MemoryStream(cipherText, iv.Length, cipherText.Length - iv.Length))
                using (CryptoStream cryptoStream = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cryptoStream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the file's bytes.
        /// </summary>
        public static string SHA256CheckSum(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                // BitConverter gives pairs such as "AB-01"; removing the dashes and lowering the
                // letters leaves 64 characters.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
