/*
 * Tests FileEncryptor round trips through a file under the program root, and the ToConfigDict
 * parser that turns decrypted text into key/value pairs. Encryption and decryption use separate
 * FileEncryptor instances, so only the key, not instance state, decides whether a file can be read
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SytaRen.Crypto;
using SytaRen.Extensions;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class EncryptionTests
    {
        private static readonly string EncryptedFile = Path.Combine(TestProgram.Root, "encrypted.dat");

        [Fact]
        public void EncryptedFileDecryptsWithTheSameKeyAndReadsAsConfig()
        {
            new FileEncryptor("CacheKey-2024").EncryptString("a = 1\nurl=http://x/?q=2\r\n\nname= Æble \n", EncryptedFile);

            // The first five characters on disk differ from the plain text, so the file is not
            // written as is.
            Assert.NotEqual("a = 1", File.ReadAllText(EncryptedFile).Substring(0, 5));
            // The three keys share their first eight characters and differ after that, and each
            // one decrypts the file. So only the first eight bytes of a key take part.
            Assert.Equal("a = 1\nurl=http://x/?q=2\r\n\nname= Æble \n", new FileEncryptor("CacheKey").DecryptFileToString(EncryptedFile));
            var text = Encoding.UTF8.GetString(new FileEncryptor("CacheKey-other").DecryptBytes(File.ReadAllBytes(EncryptedFile)));
            // ToConfigDict splits each line at its first =, trims key and value, skips blank lines
            // and accepts both \n and \r\n. That is why url keeps the = inside its query and name
            // becomes Æble.
            var config = new TextAsset(text).ToConfigDict();
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["url"] = "http://x/?q=2", ["name"] = "Æble" }, config);
        }

        [Fact]
        public void ConfigWithWindowsLineEndingsAndABlankLineReads()
        {
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }, new TextAsset("a=1\r\n\r\nb=2\r\n").ToConfigDict());
        }

        [Fact]
        public void WrongKeyGivesNoText()
        {
            new FileEncryptor("right-key").EncryptString("secret", EncryptedFile);

            // A wrong key gives null, not garbled text or an exception.
            Assert.Null(new FileEncryptor("wrong-key").DecryptFileToString(EncryptedFile));
        }

        [Fact]
        public void ShortKeyIsPaddedWithZeros()
        {
            byte[] data = Encoding.UTF8.GetBytes("short key");
            new FileEncryptor("abc").EncryptBytes(data, EncryptedFile);

            // 97, 98 and 99 are the bytes of abc, followed by five zeros. Since decrypting with
            // them returns the data, a short string key is zero-filled to eight bytes.
            Assert.Equal(data, new FileEncryptor(new byte[] { 97, 98, 99, 0, 0, 0, 0, 0 }).DecryptFileToBytes(EncryptedFile));
        }

        [Theory]
        [InlineData("no equals sign")]
        [InlineData("a=1\na=2")]
        public void MalformedConfigThrows(string text)
        {
            // A line without = and a key given twice both make ToConfigDict throw. Any exception
            // type is accepted.
            Assert.ThrowsAny<Exception>(() => new TextAsset(text).ToConfigDict());
        }
    }
}
