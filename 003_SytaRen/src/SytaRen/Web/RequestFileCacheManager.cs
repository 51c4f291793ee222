using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Zenject;
using SytaRen.Services;
using SytaRen.Utilities;
using SytaRen.Crypto;

namespace SytaRen.Web
{
    /// <summary>
    /// Caches web requests into a folder if we're offline.
    /// </summary>
    public class RequestFileCacheManager : IInitializable
    {
        /// <summary>
        /// Cache entries are files named from "cache.dat" under this folder, each with a ".body"
        /// sibling holding the request body.
        /// </summary>
        private static readonly string CACHE_FOLDER = "RequestCache";
        private static readonly string FILE_EXTENSION = ".dat";
        private static readonly string BODY_DATA_EXTENSION = ".body";

        [Inject]
        public Configuration Configuration { private get; set; }

        private FileEncryptor crypto = null;
        private string lastPath = null;

        /// <summary>
        /// Initializes the file encryptor with the cache key.
        /// </summary>
        public void Initialize()
        {
            // Must run before any cache read or write, because crypto is null until then.
            crypto = new FileEncryptor(Configuration.CACHE_KEY);
        }

        /// <summary>
        /// Gets a list of existing files and their absolute paths.
        /// </summary>
        /// <returns>A list of absolute paths to existing cached files.</returns>

        public IEnumerable<string> GetPresentFiles()
        {
            string folderPath = GetCacheFolder();

            // Names are listed relative to the folder, so each one is joined with the absolute
            // folder path. They are sorted by name, as Windows lists them, so "cache.dat" comes
            // before "cache1.dat" that may depend on it.
            return FileUtils.GetFilesInFolder(CACHE_FOLDER, "*" + FILE_EXTENSION).OrderBy(f => f, StringComparer.Ordinal).Select(f => Path.Combine(folderPath, f));
        }

        /// <summary>
        /// Convenience method to cache a request.
        /// </summary>
        /// <param name="request">The request to cache.</param>
        /// <returns>The path of the cached file.</returns>
        public string CacheThis(HttpBuilder request, Tuple<string,string> dependency = null)
        {
            FileCache file = new FileCache() { Request = request, Dependency = dependency };
            return CacheThis(file);
        }

        /// <summary>
        /// Caches a request in the proper format.
        /// </summary>
        /// <param name="file">The file to save.</param>
        /// <returns>The path of the cached file.</returns>
        public string CacheThis(FileCache file)
        {
            // The name is picked from the files present now, so two concurrent saves could choose
            // the same file.
            string path = GetNextFilename();
            FileUtils.SecureFolder(FileUtils.GetParent(path));
            // we only dump the JSON to the cache, and we take dependency of the bodyBytes
            byte[] bytesBackup = file.Request.bodyBytes;
            // The body is kept out of the JSON and written encrypted to the .body file. It is not
            // restored afterwards, so the caller's request loses its body.
            file.Request.bodyBytes = null; // null it
            var jsonBody = JsonConvert.SerializeObject(file, Configuration.JSON_SETTINGS);
            crypto.EncryptString(jsonBody, path);
            crypto.EncryptBytes(bytesBackup, path + BODY_DATA_EXTENSION);
            Debug.LogFormat("Cache saved to: {0}", path);
            lastPath = path;
            return path;
        }

        /// <summary>
        /// Deletes an existing cache. Only ever call this after a non-400 or user forced refresh.
        /// </summary>
        /// <param name="path">Absolute path of the request</param>
        public void DeleteCache(string path)
        {
            try
            {
                // Only paths inside the cache folder are deleted; any other path is ignored
                // without error.
                if (path.StartsWith(GetCacheFolder()))
                {
                    // The .body file is removed only after the main file delete succeeds; an
                    // IOException leaves both in place.
                    File.Delete(path);
                    if (File.Exists(path + BODY_DATA_EXTENSION))
                    {
                        File.Delete(path + BODY_DATA_EXTENSION);
                    }
                }
            }
            catch (IOException)
            {
                // dont care
            }
        }

        /// <summary>
        /// Gets a file and parses it.
        /// </summary>
        /// <param name="path">The indexed item to retrieve.</param>
        /// <returns>A new HTTP request.</returns>
        public FileCache GetFile(string path)
        {
            // read from cache first
            string cachedFile = null;
            byte[] cachedBody = null;
            try
            {
                // A missing or undecryptable file is logged and makes this return null instead of
                // throwing.
                cachedFile = crypto.DecryptFileToString(path);
                if (File.Exists(path + BODY_DATA_EXTENSION))
                {
                    cachedBody = crypto.DecryptFileToBytes(path + BODY_DATA_EXTENSION);
                }
            }
            catch (Exception e)
            {
                Debug.Log(e);
                // Can't handle.
            }

            if (cachedFile != null)
            {
                // This parse uses default settings, not the Configuration.JSON_SETTINGS used for
                // writing.
                FileCache file = JsonConvert.DeserializeObject<FileCache>(cachedFile);
                if (cachedBody != null)
                {
                    // The body is reattached only when the .body file exists and decrypts;
                    // otherwise bodyBytes stays as parsed.
                    file.Request.bodyBytes = cachedBody;
                }
                return file;
            }

            // we don't have a cached version
            return null;
        }

        /// <summary>
        /// Gets the cache folder and ensures it exists (for the first time).
        /// </summary>
        /// <returns>A folder name</returns>
        private string GetCacheFolder()
        {
            return FileUtils.GetDRASATORFolder(CACHE_FOLDER); // this checks for existence
        }

        /// <summary>
        /// Gets the next proper filename for the cache.
        /// </summary>
        /// <returns>An absolute path of the next cache file.</returns>
        private string GetNextFilename()
        {
            string baseCacheFilename = "cache" + FILE_EXTENSION;
            // Only .dat files count toward picking the next name, so .body files never affect
            // numbering.
            string cacheFilename = SytaRen.Utilities.FileUtils.GetNextFilename(baseCacheFilename, Directory.GetFiles(GetCacheFolder(), "*" + FILE_EXTENSION).Select(Path.GetFileName).ToArray());
            return Path.Combine(GetCacheFolder(), cacheFilename);
        }

        /// <summary>
        /// Information managed within each cache file.
        /// </summary>
        public class FileCache 
        {

            /// <summary>
            /// The cached request.
            /// </summary>
            [JsonProperty("request")]
            public HttpBuilder Request { get; set; }

            /// <summary>
            /// A dependency file (previous refresh token request).
            /// </summary>
            [JsonProperty("dependency")]
            public Tuple<string,string> Dependency { get; set; }
        }
    }
}
