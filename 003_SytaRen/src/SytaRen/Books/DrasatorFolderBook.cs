/*
 * Reads a book from an unpacked folder on disk with the same layout as the archive form: meta.json
 * is parsed and the content file it names is tokenized in the constructor, so Load has nothing
 * left to do. Images are read from files in the folder on first request and cached as sprites.
 */
using System;
using System.Collections.Generic;
using SytaRen.Utilities.BBCode;
using System.Linq;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using Newtonsoft.Json;
using System.IO;
using SytaRen.TransferModel.Book;

namespace SytaRen.Books {

    public class DrasatorFolderBook : Book {

        private string folder;

        private IEnumerable<string> tokens = null;
        private Dictionary<string, Sprite> imageCache = null;
        private ZipBookMeta meta;

        /// <summary>
        /// Both files are read eagerly, so a missing meta.json or content file makes the
        /// constructor throw.
        /// </summary>
        public DrasatorFolderBook(string folderPath, BookInfo bookInfo) : base(bookInfo) {

            this.folder = folderPath;

            imageCache = new Dictionary<string, Sprite>();

            string metaPath = Path.Combine(folderPath, "meta.json");
            meta = JsonConvert.DeserializeObject<ZipBookMeta>(File.ReadAllText(metaPath));

            string contentPath = Path.Combine(folderPath, meta.ContentRef);
            tokens = DrasatorBookUtils.StringToTokens(File.ReadAllText(contentPath));
        }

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
        /// There is no archive for a folder book, so callers get null rather than bytes.
        /// </summary>
        public override byte[] GetBytes() {
            return null;
        }

        public override int GetChapterCount() {
            return 1;
        }

        public override IEnumerable<string> GetChapterTokens(int fromIndex, int toIndex) {
            // All tokens are chapter 0; toIndex is ignored and any other fromIndex gives null.
            if (fromIndex == 0) return tokens;
            return null;
        }

        public override int GetFirstRealChapter() => 0;

        public override Sprite GetImage(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            if (!imageCache.ContainsKey(id)) {
                string imagePath = Path.Combine(folder, id);
                // A missing file returns null and is not cached, so it is checked again on the
                // next request.
                if (!File.Exists(imagePath)) return null;
                byte[] bytes = File.ReadAllBytes(imagePath);
                Texture2D texture = new Texture2D(0, 0);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.LoadImage(bytes);
                imageCache.Add(id, Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero));
            }
            return imageCache[id];
        }

        public override IEnumerable<string> GetImageIds() {
            // Entries are paths as returned by Directory.GetFiles, with the folder prefix
            // included; only the top folder is searched.
            var files = Directory.GetFiles(folder).Where(f => f.ToLower().EndsWithAny(".png", ".jpg", ".jpeg"));
            return files;
        }

        public override int GetLastRealChapter() => 0;

        public override void Load() {
            //Do nothing
        }
    }
}
