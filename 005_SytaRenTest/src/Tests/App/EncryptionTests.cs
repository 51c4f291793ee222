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
        private static readonly string File1 = Path.Combine(TestProgram.Root, "encrypted.dat");

        [Fact]
        public void EncryptedFileDecryptsWithTheSameKeyAndReadsAsConfig()
        {
            new FileEncryptor("CacheKey-2024").EncryptString("a = 1\nurl=http://x/?q=2\r\n\nname= Æble \n", File1);

            Assert.NotEqual("a = 1", File.ReadAllText(File1).Substring(0, 5));
            Assert.Equal("a = 1\nurl=http://x/?q=2\r\n\nname= Æble \n", new FileEncryptor("CacheKey").DecryptFileToString(File1));
            var text = Encoding.UTF8.GetString(new FileEncryptor("CacheKey-other").DecryptBytes(File.ReadAllBytes(File1)));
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
            new FileEncryptor("right-key").EncryptString("secret", File1);

            Assert.Null(new FileEncryptor("wrong-key").DecryptFileToString(File1));
        }

        [Fact]
        public void ShortKeyIsPaddedWithZeros()
        {
            byte[] data = Encoding.UTF8.GetBytes("short key");
            new FileEncryptor("abc").EncryptBytes(data, File1);

            Assert.Equal(data, new FileEncryptor(new byte[] { 97, 98, 99, 0, 0, 0, 0, 0 }).DecryptFileToBytes(File1));
        }

        [Theory]
        [InlineData("no equals sign")]
        [InlineData("a=1\na=2")]
        public void MalformedConfigThrows(string text)
        {
            Assert.ThrowsAny<Exception>(() => new TextAsset(text).ToConfigDict());
        }
    }
}
