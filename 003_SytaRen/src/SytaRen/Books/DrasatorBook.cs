/*
 * Reads a book packed as a zip archive held in memory: meta.json supplies the metadata and names
 * the content entry, whose text is split into tokens, while image entries are decoded into sprites
 * on request. Nothing is parsed until Load runs, either from the constructor with loadNow or on
 * the first GetChapterTokens or GetImage call; the metadata properties read the parsed meta, so
 * Load must have run before they are used. All content forms one chapter, index 0.
 */
using System;
using System.Collections.Generic;
using SytaRen.Utilities.BBCode;
using System.Linq;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using UnityEngine;
using System.IO;
using Ionic.Zip;
using SytaRen.TransferModel.Book;

namespace SytaRen.Books {

    public class DrasatorBook : Book {

        public const string FILE_EXTENSION = ".ejrbook";

        private byte[] source;
        private ZipFile zip;
        private IEnumerable<string> tokens = null;
        private Dictionary<string, Sprite> imageCache = null;
        private ZipBookMeta meta;
        private bool isLoaded = false;

        public override string CoverId => meta.CoverRef;
        public override string Creator => meta.Creator;
        public override string Description => meta.Description;
        public override string Publisher => meta.Publisher;
        public override string Subject => "Unknown";
        public override string Title => meta.Title;
        public override string Year => "Unknown";
        public override float Lix => meta.Lix;
        public override int WordCount => meta.WordCount;

        /// <summary>
        /// The archive is opened before the private constructor runs, so with loadNow set, Load has
        /// finished before source is assigned.
        /// </summary>
        public DrasatorBook(byte[] bytes, BookInfo bookInfo, bool loadNow = false)
            : this(ZipFile.Read(new MemoryStream(bytes)), bookInfo, loadNow) {
            this.source = bytes;
        }

        private DrasatorBook(ZipFile zip, BookInfo bookInfo, bool loadNow = false) : base(bookInfo) {
            this.zip = zip;
            imageCache = new Dictionary<string, Sprite>();
            if (loadNow) {
                Load();
            }
        }

        public override void Load() {
            if (isLoaded) {
                return;
            }

            ZipEntry metaEntry = zip["meta.json"];
            meta = JsonConvert.DeserializeObject<ZipBookMeta>(EntryToString(metaEntry));
            string content = EntryToString(zip[meta.ContentRef]);
            tokens = DrasatorBookUtils.StringToTokens(content);
            isLoaded = true;
        }

        public override int GetChapterCount() {
            return 1;
        }

        public override IEnumerable<string> GetChapterTokens(int fromIndex, int toIndex) {
            Load();
            // Only fromIndex decides: 0 returns the whole token list whatever toIndex is, any
            // other value returns null.
            if (fromIndex == 0) return tokens;
            return null;
        }

        public override int GetFirstRealChapter() => 0;

        public override int GetLastRealChapter() => 0;

        public override Sprite GetImage(string id) {
            Load();
            if (id == null || id.Length == 0) return null;
            if (!imageCache.ContainsKey(id)) {
                ZipEntry entry = zip[id];
                // A missing entry is not cached, so every later request looks it up in the archive
                // again.
                if (entry == null) {
                    return null;
                }

                // LoadImage resizes the 0x0 texture to the decoded image; Clamp keeps edge pixels
                // from sampling the opposite edge.
                Texture2D texture = new Texture2D(0, 0);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.LoadImage(EntryToBytes(entry));
                imageCache.Add(id, Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero));
            }
            return imageCache[id];
        }

        public override IEnumerable<string> GetImageIds() {
            // Returns entry names as stored in the archive, the same ids GetImage looks up; the
            // extension test ignores case.
            return zip.Entries.Select(e => e.FileName).Where(f => f.ToLower().EndsWithAny(".png", ".jpg", ".jpeg"));
        }

        public override byte[] GetBytes() {
            return source;
        }

        private string EntryToString(ZipEntry entry) {

            using (MemoryStream mem = new MemoryStream()) {
                using (StreamReader sr = new StreamReader(mem)) {
                    entry.Extract(mem);
                    // The reader was created before extraction but reads only after the stream is
                    // rewound; disposing it also closes the stream.
                    mem.Position = 0;
                    return sr.ReadToEnd();
                }
            }
        }

        private byte[] EntryToBytes(ZipEntry entry) {
            using (MemoryStream mem = new MemoryStream()) {
                entry.Extract(mem);
                mem.Position = 0;
                return mem.ToArray();
            }
        }


    }

}
