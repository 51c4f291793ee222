/*
 * Stores byte blobs as DES-encrypted files, one folder per type parameter under the app data
 * folder, and reads them back. Each file is named "{key}-{version}.{extension}.bin", so lookups,
 * deletes and loads recover the key, version and extension by splitting that name rather than from
 * any index. CacheObject writes on a background thread. Every read goes through LoadFile, which
 * decrypts with the same FileEncryptor instance and deletes any file it cannot decrypt or parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using SytaRen.Extensions;
using SytaRen.Services;
using Zenject;
using UnityEngine;

namespace SytaRen.Crypto
{
    public class FileCache
    {
        /// <summary>
        /// One decrypted cache entry. Id, Version and Extension come from the file name, not from
        /// the stored bytes.
        /// </summary>
        public class FileData
        {
            public byte[] Bytes { get; set; }
            public long Id { get; set; }
            public int Version { get; set; }
            public string Extension { get; set; }
        }

        private static readonly string CACHE_FOLDER = "ObjectCache";
        private static readonly string FILE_EXTENSION = ".bin";

        [Inject]
        public Configuration Configuration
        {
            // ReSharper disable once UnusedMember.Local
            private get;
            set;
        }

        /// <summary>
        /// Created once in the constructor and shared by the write threads and all reads.
        /// </summary>
        private FileEncryptor crypto = null;

        public FileCache()
        {
            crypto = new FileEncryptor(Configuration.CACHE_KEY);
        }

        public void CacheObject<T>(long key, int version, string extension, byte[] data)
        {
            string folder = GetFullFolderPath<T>();
            string path = Path.Combine(folder, GetFilename(key, version, extension) + FILE_EXTENSION);

            FileUtils.SecureFolder(folder);

            // Encryption runs on a new thread, so CacheObject returns before the file exists. The
            // caller must not change data after the call, because the thread reads that same
            // array.
            new Thread(a =>
            {
                crypto.EncryptBytes(data, path);
            }).Start();
        }

        public List<FileData> GetAll<T>()
        {
	        IEnumerable<string> files = FileUtils.GetFilesInFolder(GetFolderPath<T>());
	        List<FileData> all = new List<FileData>();

			// Entries that fail to load come back as null elements in the list, and LoadFile has
			// already deleted their files.
			foreach (string file in files)
			{
				all.Add(LoadFile(Path.Combine(GetFullFolderPath<T>(), file)));
			}

	        return all;
        }

        /// <summary>
        /// Returns the full path of the first file in the type's folder whose name matches key and
        /// version, or null when none does.
        /// </summary>
        public string HasObject<T>(long key, int version)
        {
            IEnumerable<string> files = FileUtils.GetFilesInFolder(GetFolderPath<T>());
            string file = files.FirstOrDefault(f => IsFileMatch(f, key, version));

            if (file == null) return null;

            string folder = GetFullFolderPath<T>();
            return Path.Combine(folder, file);
        }

        public FileData GetObject<T>(long key, int version)
        {
            string hasPath = HasObject<T>(key, version);

            if (hasPath == null) return null;
            
            return GetObject(hasPath);
        }

        public FileData GetObject(string path)
        {
            return LoadFile(path);
        }

        /// <summary>
        /// Deletes every version stored under key. Returns true when each matched file is gone
        /// afterwards, and also when nothing matched.
        /// </summary>
        public bool DeleteObject<T>(long key)
        {
            IEnumerable<string> files = FileUtils.GetFilesInFolder(GetFolderPath<T>());
            IEnumerable<string> deleteFiles = files.Where(f => IsFileMatch(f, key));

            string folder = GetFullFolderPath<T>();
            bool success = true;

			string path;
			foreach (string file in deleteFiles)
			{
				path = FileUtils.CombinePaths(folder, file);

				File.Delete(path);
				success &= !File.Exists(path);
			}


			return success;
        }

        public void Clear()
        {
	        // Each subfolder of the cache folder is one type's folder, so this empties the cache
	        // for all types at once.
	        IEnumerable<string> folders = FileUtils.GetFoldersInFolder(CACHE_FOLDER);
			foreach (string folder in folders)
			{
				string path = FileUtils.CombinePaths(FileUtils.GetDRASATORDataFolder(), CACHE_FOLDER, folder);
				Debug.LogFormat("Clear: {0}", path);
				FileUtils.DeleteDirectory(path);
			}
        }


		/// <summary>
		/// Example: "42-3.png.bin" yields parts ["42","3"], so it matches key 42 with version 3, or
		/// with the default -1, which accepts any version. A name without the '-' part throws on
		/// parts[1] and counts as no match.
		/// </summary>
		private bool IsFileMatch(string filename, long key, int version = -1)
        {
            try
            {
                string withoutExt = filename.Split('.')[0];
                string[] parts = withoutExt.Split('-');  
                return parts[0] == key.ToString() && (version < 0 || parts[1] == version.ToString());
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private string GetFolderPath<T>()
        {
            return Path.Combine(CACHE_FOLDER, GetFolderName(typeof(T)));
        }

        private string GetFullFolderPath<T>()
        {
            return Path.Combine(FileUtils.GetDRASATORDataFolder(), GetFolderPath<T>());
        }

        /// <summary>
        /// The folder name is the decimal hash code of the type's simple name. It ignores the
        /// namespace and generic arguments, since Type.Name includes neither.
        /// </summary>
        private string GetFolderName(Type type)
        {
            return type.Name.GetHashCode().ToString();
        }

        /// <summary>
        /// Key 42, version 3 and extension "png." give "42-3.png". TrimEnd only strips trailing
        /// dots.
        /// </summary>
        private string GetFilename(long key, int version, string extension)
        {
            string k = key.ToString();
            string v = version.ToString();
            string e = extension.TrimEnd('.');

            return $"{k}-{v}.{e}";
        }

        /// <summary>
        /// For "42-3.png.bin", parts is ["42-3","png","bin"], giving Id 42, Version 3 and Extension
        /// "png". Any exception, from decryption or from parsing, deletes the file and returns
        /// null.
        /// </summary>
        private FileData LoadFile(string path)
        {
            try
            {
				string filename = Path.GetFileName(path);
				string[] parts = filename.Split('.');
				string[] namePart = parts[0].Split('-');

				return new FileData
                {
                    Bytes = crypto.DecryptFileToBytes(path),
                    Id = Int64.Parse(namePart[0]),
                    Version = Int32.Parse(namePart[1]),
                    Extension = parts[1]
                };
            }
            catch (Exception e)
            {
                // if it's likely corrupted, delete it
				File.Delete(path);
                return null;
            }
        }
    }
}
