// Stands in for the Unity engine: Resources, assets read from the Resources/ folder under
// Application.dataPath. A path names a file without its extension. Text files give TextAssets,
// images Texture2D or Sprite, .wav files AudioClips; anything else (prefabs, ScriptableObject
// assets, fonts) is not there, so Load gives null. Loaded assets are cached as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".bytes", ".json", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };
        private static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tga" };
        private static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        private static string Root
        {
            // Only this one folder is searched in this stub, whereas Unity merges every folder
            // named Resources anywhere in the project's assets.
            get { return Path.Combine(Application.dataPath, "Resources"); }
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (string file in FindFiles(path))
            {
                Object asset = LoadFile(file, systemTypeInstance);
                if ((object)asset != null)
                {
                    return asset;
                }
            }
            return null;
        }

        /// <summary>Every asset of type T in the folder at path and its subfolders (or the file at path).</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Path.Combine(Root, Normalize(path));
            IEnumerable<string> files = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                : FindFiles(path);
            List<T> assets = new List<T>();
            foreach (string file in files)
            {
                T asset = LoadFile(file, typeof(T)) as T;
                if ((object)asset != null)
                {
                    assets.Add(asset);
                }
            }
            return assets.ToArray();
        }

        private static string Normalize(string path)
        {
            return (path ?? string.Empty).Replace('\\', '/').Trim('/');
        }

        private static IEnumerable<string> FindFiles(string path)
        {
            string relative = Normalize(path);
            string folder = Path.GetDirectoryName(Path.Combine(Root, relative));
            string name = Path.GetFileName(relative);
            if (name.Length == 0 || !Directory.Exists(folder))
            {
                return new string[0];
            }
            // File names are matched with exact case here, while Unity's Resources paths ignore
            // case.
            return Directory.GetFiles(folder)
                .Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta", StringComparison.Ordinal))
                .OrderBy(f => f, StringComparer.Ordinal);
        }

        private static Object LoadFile(string file, Type type)
        {
            string key = file + "|" + type.FullName;
            Object cached;
            if (s_Cache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }
            Object asset = Read(file, type);
            if ((object)asset != null)
            {
                asset.name = Path.GetFileNameWithoutExtension(file);
                s_Cache[key] = asset;
            }
            return asset;
        }

        private static Object Read(string file, Type type)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            // Only text, image and WAV files load in this stub; any other kind of file gives null,
            // where Unity would return the imported asset.
            if (s_TextExtensions.Contains(extension) && type.IsAssignableFrom(typeof(TextAsset)))
            {
                return new TextAsset(File.ReadAllBytes(file));
            }
            if (s_ImageExtensions.Contains(extension))
            {
                if (type == typeof(Sprite))
                {
                    Texture2D texture = ImageConversion.Decode(File.ReadAllBytes(file));
                    return (object)texture == null ? null : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
                if (type.IsAssignableFrom(typeof(Texture2D)))
                {
                    return ImageConversion.Decode(File.ReadAllBytes(file));
                }
            }
            if (extension == ".wav" && type.IsAssignableFrom(typeof(AudioClip)))
            {
                return AudioClip.FromWav(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));
            }
            return null;
        }
    }
}
