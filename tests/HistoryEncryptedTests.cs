/*
 * Exercises HistoryEncrypted's key file handling, encryption and decryption through its static
 * methods. xUnit builds a new instance for each test, so every test gets its own random folder
 * under the temp path, and Dispose removes it afterwards. The tests expect key files, and any
 * missing folders, to be created on demand.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Boostera.Tests
{
    /// <summary>
    /// Tests of CreateKey, EncryptData and DecryptData, each with a key file in a folder of its own.
    /// </summary>
    public class HistoryEncryptedTests : IDisposable
    {
        /// <summary>
        /// Only a name is chosen here; nothing creates this folder, so the tests rely on
        /// HistoryEncrypted to create it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Deletes the test's folder.
        /// </summary>
        public void Dispose()
        {
            // A test may end before anything is written, and Directory.Delete throws when the
            // folder is missing.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CreateKey_WritesTheKeyFileOnceWithItsPrivateParts()
        {
            string keyPath = Path.Combine(folder, "keys", "Boostera.key");

            Assert.True(HistoryEncrypted.CreateKey(keyPath));
            string keyXml = File.ReadAllText(keyPath);
            Assert.Contains("<D>", keyXml);

            // An existing key file must make CreateKey return false and leave the file byte for
            // byte as it was.
            Assert.False(HistoryEncrypted.CreateKey(keyPath));
            Assert.Equal(keyXml, File.ReadAllText(keyPath));

            // A bare file name puts the key file in the current folder.
            string currentDirectory = Directory.GetCurrentDirectory();
            // The current folder is shared by the whole process, so the finally block restores it
            // even when the assertion fails.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(keyPath));
            try
            {
                Assert.True(HistoryEncrypted.CreateKey("Current.key"));
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDirectory);
            }
            Assert.True(File.Exists(Path.Combine(folder, "keys", "Current.key")));
        }

        [Fact]
        public void EncryptData_CreatesTheKeyFileAndUsesAFreshKeyAndIv()
        {
            string keyPath = Path.Combine(folder, "Boostera.key");
            string text = "twenty bytes of text";

            HistoryEncrypted first = HistoryEncrypted.EncryptData(text, keyPath);
            HistoryEncrypted second = HistoryEncrypted.EncryptData(text, keyPath);

            Assert.True(File.Exists(keyPath));
            Assert.Equal(512, first.Key.Length);
            Assert.Equal(512, first.Iv.Length);
            // The 20 ASCII bytes are expected to come out as 32 bytes, the next multiple of 16
            // above 20.
            Assert.Equal(32, Convert.FromBase64String(first.Data).Length);
            Assert.NotEqual(first.Key, second.Key);
            Assert.NotEqual(first.Iv, second.Iv);
            Assert.NotEqual(first.Data, second.Data);
        }

        [Fact]
        public void DecryptData_ReturnsTheWholeText()
        {
            string keyPath = Path.Combine(folder, "Boostera.key");
            // A newline and multi-byte characters check that the whole text comes back, not just a
            // prefix.
            string text = "first line\nsecond line: é, ü, 日本";

            Assert.Equal(text, HistoryEncrypted.DecryptData(HistoryEncrypted.EncryptData(text, keyPath), keyPath));
        }

        [Fact]
        public void DecryptData_FailsWithoutTheKeyFileUsedToEncrypt()
        {
            HistoryEncrypted historyEncrypted = HistoryEncrypted.EncryptData("text", Path.Combine(folder, "Boostera.key"));
            string missingKeyPath = Path.Combine(folder, "Missing.key");
            string otherKeyPath = Path.Combine(folder, "Other.key");
            HistoryEncrypted.CreateKey(otherKeyPath);

            Assert.Throws<FileNotFoundException>(() => HistoryEncrypted.DecryptData(historyEncrypted, missingKeyPath));
            // Unlike EncryptData, DecryptData must not create a key file that is missing.
            Assert.False(File.Exists(missingKeyPath));
            // ThrowsAny also accepts exceptions derived from CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => HistoryEncrypted.DecryptData(historyEncrypted, otherKeyPath));
        }
    }
}
