using System;
using System.IO;
using System.Security.Cryptography;

namespace Boostera
{
    /// <summary>
    /// Model returned when calling EncryptData.
    /// </summary>
    public class HistoryEncrypted
    {
        /// <summary>
        /// AES256 encryption Key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// AES256 encryption IV.
        /// </summary>
        public string Iv { get; set; }

        /// <summary>
        /// Encrypted data with AES256.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Constructor HistoryEncrypted
        /// </summary>
        public HistoryEncrypted(string key, string iv, string data)
        {
            Key = key;
            Iv = iv;
            Data = data;
        }

        /// <summary>
        /// Create a key on Boostera.key if it does not exist.
        /// </summary>
        /// <param name="boosteraKeyPath">The path of the Boostera.key file.</param>
        /// <returns>True if a new key file was written, false if it already existed.</returns>
        public static bool CreateKey(string boosteraKeyPath)
        {
            try
            {
                if (Path.GetDirectoryName(boosteraKeyPath) != string.Empty && !Directory.Exists(Path.GetDirectoryName(boosteraKeyPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(boosteraKeyPath));
                }
                if (!File.Exists(boosteraKeyPath))
                {
                    using (var rsa = new RSACryptoServiceProvider(3072))
                    {
                        // True exports the private parameters as well, since DecryptData needs
                        // them to recover the AES key and IV.
                        string publicPrivateKeyXml = rsa.ToXmlString(true);
                        File.WriteAllText(boosteraKeyPath, publicPrivateKeyXml);
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Encrypts the provided data using AES256, returns its Key, Iv and Data.
        /// The key and iv are also encrypted with a RSA3072 key.
        /// </summary>
        /// <param name="data">The data to encrypt.</param>
        /// <param name="boosteraKeyPath">The path of the Boostera.key file.</param>
        /// <returns>A HistoryEncrypted object containing the elements.</returns>
        public static HistoryEncrypted EncryptData(string data, string boosteraKeyPath)
        {
            if (!File.Exists(boosteraKeyPath))
            {
                // The return value is ignored because only the file's existence matters here.
                CreateKey(boosteraKeyPath);
            }

            // A fresh 32-byte key and 16-byte IV on every call means the same text encrypts
            // differently each time.
            byte[] key = new byte[32];
            RandomNumberGenerator.Fill(key);

            byte[] initializationVector = new byte[16];
            RandomNumberGenerator.Fill(initializationVector);

            using (RijndaelManaged aes = new RijndaelManaged())
            {
                aes.BlockSize = 128;
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                // PKCS7 always pads up to the next multiple of 16 bytes. For example, 20 bytes of
                // UTF-8 become 32, and exactly 16 bytes also become 32.
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = initializationVector;
                ICryptoTransform cryptoTransform = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                    {
                        // Disposing the writer also disposes the CryptoStream, which writes the
                        // final padded block. The memory stream must only be read after this block
                        // closes, or the last block is lost.
                        using (StreamWriter writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(data);
                        }
                        using (var rsa = new RSACryptoServiceProvider(3072))
                        {
                            rsa.FromXmlString(File.ReadAllText(boosteraKeyPath));
                            // Both use PKCS#1 v1.5 padding (false), which DecryptData must match.
                            // Each RSA-3072 output is 384 bytes, so Key and Iv are each 512 Base64
                            // characters.
                            return new HistoryEncrypted(Convert.ToBase64String(rsa.Encrypt(key, false)), Convert.ToBase64String(rsa.Encrypt(initializationVector, false)), Convert.ToBase64String(memoryStream.ToArray()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts data encrypted using AES256.
        /// The key and iv are first decrypted with a RSA3072 key.
        /// </summary>
        /// <param name="historyEncrypted">The data to decrypt.</param>
        /// <param name="boosteraKeyPath">The path of the Boostera.key file.</param>
        /// <returns>A string of decrypted data.</returns>
        public static string DecryptData(HistoryEncrypted historyEncrypted, string boosteraKeyPath)
        {
            using (var rsa = new RSACryptoServiceProvider(3072))
            {
                // The key file must already exist, because this method never creates it. The size
                // given to the constructor is replaced by the key loaded from the file.
                rsa.FromXmlString(File.ReadAllText(boosteraKeyPath));

                byte[] key = rsa.Decrypt(Convert.FromBase64String(historyEncrypted.Key), false);
                byte[] initializationVector = rsa.Decrypt(Convert.FromBase64String(historyEncrypted.Iv), false);
                using (RijndaelManaged aes = new RijndaelManaged())
                {
                    // These settings must match EncryptData exactly, or the padding check fails
                    // when the stream is read.
                    aes.BlockSize = 128;
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = initializationVector;
                    ICryptoTransform cryptoTransform = aes.CreateDecryptor(aes.Key, aes.IV);
                    string data = string.Empty;
                    using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(historyEncrypted.Data)))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                        {
                            using (StreamReader reader = new StreamReader(cryptoStream))
                            {
                                data = reader.ReadToEnd();
                            }
                        }
                    }
                    return data;
                }
            }
        }
    }
}
