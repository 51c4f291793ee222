/*
 * Static path and file helpers, mostly for folders under the application's persistent data folder.
 * That base path is read once, when the class is first used, and kept in PERSISTENT_DATA_PATH. The
 * listing methods resolve a named subfolder through GetDRASATORFolder, create it with SecureFolder
 * if it is missing, and return bare file or folder names, not full paths.
 */
using System;
using System.IO;
using System.Linq;

using UnityEngine;

namespace SytaRen {
    public static class FileUtils {

        private static string PERSISTENT_DATA_PATH = Application.persistentDataPath;

        public static string SanitizeForFilename(string str) {
            foreach (char c in Path.GetInvalidFileNameChars()) {
                // Each invalid character is turned into a one-character string and removed; for
                // example "a/b" becomes "ab" because '/' is invalid on every platform.
                str = str.Replace($"{string.Empty}{c}", string.Empty);
            }
            return str;
        }

        public static void DeleteDirectory(string target_dir) {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files) {
                // Normal attributes are set first so that read-only files can also be deleted.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs) {
                DeleteDirectory(dir);
            }

            // Non-recursive delete; it succeeds because the files and subfolders were already
            // removed above.
            Directory.Delete(target_dir, false);
        }

        public static string CombinePaths(params string[] paths) {
            // The fold starts from an empty string, so ("a", "b", "c") becomes "a/b/c" with the
            // platform separator. A rooted segment later in the list drops everything before it,
            // as Path.Combine does.
            return paths.Aggregate(string.Empty, (acc, p) => Path.Combine(acc, p));
        }

        // The path of the folder that holds the application's data folder, ending in a directory separator.
        public static string GetRootFolder() {
            return $"{Directory.GetParent(Application.dataPath)}{Path.DirectorySeparatorChar}";
        }

        // The folder in which application data is written and accessed by DRASATOR, for example when opening data folders from Options.
        public static string GetDRASATORDataFolder() {
            // The trailing separator lets callers append a file name directly.
            return $"{Path.Combine(PERSISTENT_DATA_PATH, "DRASATOR Data")}{Path.DirectorySeparatorChar}";
        }

        public static string GetDRASATORFolder(string subfolderName) {
            return Path.Combine(GetDRASATORDataFolder(), subfolderName);
        }

        public static System.Collections.Generic.IEnumerable<string> GetFoldersInFolder(string subfolderName) {
            string folder = GetDRASATORFolder(subfolderName);
            SecureFolder(folder);
            return Directory.GetDirectories(folder).Select((s) => Path.GetFileName(s));
        }

        public static System.Collections.Generic.IEnumerable<string> GetFilesInFolder(string subfolderName) {
            string folder = GetDRASATORFolder(subfolderName);
            SecureFolder(folder);
            return Directory.GetFiles(folder).Select((s) => Path.GetFileName(s));
        }

        public static System.Collections.Generic.IEnumerable<string> GetFilesInFolder(string subfolderName, string searchPattern) {
            string folder = GetDRASATORFolder(subfolderName);
            SecureFolder(folder);
            return Directory.GetFiles(folder, searchPattern).Select((s) => Path.GetFileName(s));
        }

        public static void SecureFolder(string path) {
            // Creates the folder, including any missing parents, only when it is not already
            // there.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        public static string GetParent(string path) {
            return Directory.GetParent(path).FullName;
        }

        public static string RemoveFileExtension(string filename) {
            if (!filename.Contains('.')) return filename;
            // Only the text after the last dot is cut, so "archive.tar.gz" becomes "archive.tar".
            return filename.Substring(0, filename.LastIndexOf('.'));
        }

        public static string GetFileExtension(string filename) {
            if (!filename.Contains('.')) return string.Empty;
            // The result has no dot: "archive.tar.gz" gives "gz", and a name without a dot gives
            // an empty string.
            return filename.Substring(filename.LastIndexOf('.') + 1);
        }
    }

}
