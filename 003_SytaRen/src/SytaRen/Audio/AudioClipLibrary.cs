/*
 * Maps letter-sound names to clip resource paths and loads AudioClips from Resources, caching them
 * by path. Awake parses a tab-separated text asset, skipping its header row. It keeps one row per
 * first-column key and maps that key to the second column's file name without extension.
 * GetSoundClip relies on Awake having already created the cache.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen.Audio
{
    public class AudioClipLibrary : MonoBehaviour, IAudioClipLibrary
    {
        [SerializeField]
        TextAsset soundFileMapping = null;

        Dictionary<string, AudioClip> clipCache;
        Dictionary<string, string> dictSoundFile;

        /// <summary>
        /// This guard lets GetLetterSoundPath call Awake before Unity does, without building the
        /// tables twice.
        /// </summary>
        bool isAwake = false;

        void Awake()
        {
            if (!isAwake) {
                clipCache = new Dictionary<string, AudioClip>();

                // Rows with fewer than two tab-separated columns are dropped.
                var mappingRows = soundFileMapping.text.Split('\n').Skip(1).Select(l => l.Split('\t')).Where(l => l.Length > 1);
                dictSoundFile = LINQExtensions.DistinctBy(mappingRows, l => l.First()).ToDictionary(l => l[0], l => Path.GetFileNameWithoutExtension(l[1].Trim()));

                isAwake = true;
            }
        }

        void Start()
        {

        }

        void Update()
        {

        }

        public string GetLetterSoundPath(string letterSound)
        {
            Awake();
            // Example: the row "a\tclips/a.wav" gives "Audio/LetterSounds/a". A name missing from
            // the table uses the default passed here.
            return string.Format("Audio/LetterSounds/{0}", dictSoundFile.TryGetWithDefault(letterSound, string.Empty));
        }

        public AudioClip GetSoundClip(string path)
        {
            if (!clipCache.ContainsKey(path)) {
                AudioClip clip = Resources.Load<AudioClip>(path);

                // A failed load is not cached, so every later call for that path loads again and
                // logs the warning again.
                if (clip == null) {
                    Debug.LogWarningFormat("No sound found for path '{0}'", path);
                }
                else {
                    clipCache.Add(path, clip);
                }
            }

            return clipCache.ContainsKey(path) ? clipCache[path] : null;
        }
    }
}
