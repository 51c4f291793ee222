using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.Utilities.Ejrbook;

namespace SytaRen.Books {

    // This book is meant for a live store where we allways fetch the bookcontent from the server (and use a cache layer if needed)
    // As we don't have the zip file, we use the bookInfo for most request and the content for the actual content.
    // Not the most intuative class, so be carefull 

    public class DrasatorThinBook : Book {
        /// <summary>
        /// Metadata comes from the book info, since the package itself is never present.
        /// </summary>
        public override string Title => this.Info.Metadata.Title;

        public override string Creator => this.Info.Metadata.Creator;

        public override string Year => "Unknown";

        public override string Publisher => this.Info.Metadata.Publisher;

        public override string Description => this.Info.Metadata.Description;

        public override string Subject => "Unknown";

        public override float Lix => Info.Metadata.Lix;

        public override int WordCount => Info.Metadata.WordCount;

        /// <summary>
        /// The cover is asked for with a fixed tag that the server image resolver maps.
        /// </summary>
        public override string CoverId => ServerImageResolver.COVER_TAG;

        private IEnumerable<string> tokens;

        private IImageResolver imageResolver;

        public DrasatorThinBook(string content, BookInfo info, ServerImageResolver.Factory ImageFactory = null) : base(info) {
            this.tokens = DrasatorBookUtils.StringToTokens(content);
            // Without a factory there is no resolver, and image requests then never call back.
            this.imageResolver = ImageFactory?.Create(info, null);
        }

        public override byte[] GetBytes() {
            // Thin books have no local package, images or image list; only async image loading is
            // supported.
            throw new NotSupportedException();
        }

        public override int GetChapterCount() {
            return 1;
        }

        public override IEnumerable<string> GetChapterTokens(int fromIndex, int toIndex) {
            // All chapter ranges return the same single token list.
            return this.tokens;
        }

        public override int GetFirstRealChapter() => 0;

        public override UnityEngine.Sprite GetImage(string id) {
            throw new NotSupportedException();
        }

        public override IEnumerable<string> GetImageIds() {
            throw new NotSupportedException();
        }

        public override int GetLastRealChapter() => 0;

        public override void Load() {
        }

        public override void GetImageAsync(string key, SpriteDelegate onResponse) {
            imageResolver?.GetImageAsync(key, onResponse);
        }
    }
}
