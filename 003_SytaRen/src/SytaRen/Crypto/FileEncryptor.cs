/*
 * Wraps a DES provider to encrypt byte arrays or strings into files, and to decrypt files, byte
 * arrays or streams back into bytes. A string key is cut to 8 ASCII bytes and used as both key and
 * IV. Every encrypt call builds a fresh encryptor from the same provider, and every decrypt call a
 * fresh decryptor. All decryption funnels into DecryptStream and ReadFully.
 */
using UnityEngine;
using System.Text;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace SytaRen.Crypto
{
	public class FileEncryptor
	{
        private static readonly bool DEBUG_PRINT_TIMING = false;

		private DESCryptoServiceProvider DES;


        public FileEncryptor(string sKey) : this(ToSafeBytes(sKey)) { }

		/// <summary>
		/// The same array serves as key and IV, so it must be 8 bytes, the DES key and block size.
		/// </summary>
		public FileEncryptor(byte[] arr) : this(arr, arr) { }

        /// <summary>
        /// Setting Key or IV throws a CryptographicException when the array is not 8 bytes long.
        /// </summary>
        public FileEncryptor(byte[] key, byte[] iv)
        {
			DES = new DESCryptoServiceProvider();
			DES.Key = key;
			DES.IV = iv;
        }


        public void EncryptString(string content, string path)
		{
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            EncryptBytes(bytes, path);
        }

        public void EncryptBytes(byte[] bytes, string path)
		{
            if (DEBUG_PRINT_TIMING)
            {
                StopWatch.Start("FileEncryptor");
            }

			// FileMode.Create truncates an existing file, so rewriting an entry replaces it fully.
			FileStream outStream = new FileStream(path, FileMode.Create, FileAccess.Write);

			ICryptoTransform transform = DES.CreateEncryptor();
			CryptoStream encStream = new CryptoStream(outStream, transform, CryptoStreamMode.Write);
			encStream.Write(bytes, 0, bytes.Length);
			// Closing the crypto stream writes the final padded block. This must happen before the
			// file is closed, or the file lacks its last block.
			encStream.Close();

			outStream.Close();

            if (DEBUG_PRINT_TIMING)
            {
                StopWatch.Tick("FileEncryptor.EncryptBytes", true);
            }
		}

		public void EncryptFile(string inPath, string outPath)
		{
            byte[] bytes = File.ReadAllBytes(inPath);
            EncryptBytes(bytes, outPath);
		}

		/// <summary>
		/// Only CryptographicException, such as bad padding from a wrong key, is caught and logged,
		/// and the method returns null. I/O errors such as a missing file still propagate.
		/// </summary>
		public string DecryptFileToString(string path)
		{
			byte[] data = null;
			
			try
			{
                data = DecryptFileToBytes(path);
			}
			catch (CryptographicException e)
			{
				Debug.Log(e);
			}

			if (data != null)
			{
				return Encoding.UTF8.GetString(data);
			}

			return null;
		}

        /// <summary>
        /// The string's UTF-8 bytes are fed in as the ciphertext.
        /// </summary>
        public string DecryptString(string content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            

            using (MemoryStream stream = new MemoryStream(bytes))
            {
                byte[] data = DecryptStream(stream, bytes.Length);
                return Encoding.UTF8.GetString(data);
            }
        }

        public byte[] DecryptFileToBytes(string path)
        {
            using (FileStream inStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return DecryptStream(inStream, (int) inStream.Length);
            }
        }

        public byte[] DecryptBytes(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return DecryptStream(stream, bytes.Length);
            }
        }

        public byte[] DecryptStream(Stream inStream, int expectedSize)
        {
			ICryptoTransform transform = DES.CreateDecryptor();

			using (CryptoStream decStream = new CryptoStream(inStream, transform, CryptoStreamMode.Read))
            {
                byte[] data = ReadFully(decStream, expectedSize);
                return data;
            }
        }

        /// <summary>
        /// Copies the decrypted stream in 16 KB chunks until Read returns 0. expectedSize is the
        /// ciphertext length, which is at least the plaintext length under block padding (100
        /// plaintext bytes become 104 cipher bytes), so the memory stream never needs to grow.
        /// </summary>
        private byte[] ReadFully(CryptoStream input, int expectedSize)
        {
            byte[] buffer = new byte[16384];
            
            using (MemoryStream ms = new MemoryStream(expectedSize))
            {
                int read;

                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Copies at most the first 8 characters as ASCII into an 8-byte array. A 3-character key
        /// fills bytes 0 to 2 and leaves bytes 3 to 7 zero. Non-ASCII characters become '?'.
        /// </summary>
        private static byte[] ToSafeBytes(string sKey)
        {
            int bytesLength = 8;
            byte[] key = new byte[bytesLength];
			Encoding.ASCII.GetBytes(sKey, 0, sKey.Length >= bytesLength ? bytesLength : sKey.Length, key, 0);
            return key;
        }
	}
}
