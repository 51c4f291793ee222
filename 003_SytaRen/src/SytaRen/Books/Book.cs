/*
 * Defines the common base for a readable book: subclasses supply metadata, chapters of string
 * tokens and images, and the base adds chapter-range shortcuts, front-page tokens built from the
 * cover id, and a word lookup that skips markup. GetWord walks the title tokens followed by the
 * tokens from the first to the last real chapter.
 */
using System;
using System.Collections.Generic;
using SytaRen.Utilities.BBCode;
using System.Linq;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using SytaRen.TransferModel.Book;

namespace SytaRen.Books {

    public abstract class Book : IImageResolver {

        public abstract string Title { get; }

        public abstract string Creator { get; }

        public abstract string Year { get; }

        public abstract string Publisher { get; }

        public abstract string Description { get; }

        public abstract string Subject { get; }

        public abstract float Lix { get; }

        public abstract int WordCount { get; }

        public abstract string CoverId { get; }


        /// <summary>
        /// Keeps the filter query over the real chapters, not its results, so each enumeration
        /// applies the filter to the chapter tokens again.
        /// </summary>
        private IEnumerable<string> allWords = null;

        private BookInfo _info = null;
        public BookInfo Info {
            // Without a stored BookInfo, every read builds a new one from the abstract metadata
            // properties; Id and FileVersion are not set here, and edits to the returned object
            // are not kept.
            get => _info ?? new BookInfo() {
                Metadata = new ZipBookMeta() {
                    CoverRef = CoverId,
                    Creator = Creator,
                    Description = Description,
                    Lix = Lix,
                    Publisher = Publisher,
                    Title = Title,
                    WordCount = WordCount,
                },
                IsDeleted = false,
            };
            private set => _info = value;
        }

        public long BookId => Info.Id;
        public int Version => Info.FileVersion;

        public Book(BookInfo bookInfo) {
            Info = bookInfo;
        }

        public abstract int GetChapterCount();

        public abstract IEnumerable<string> GetChapterTokens(int fromIndex, int toIndex);

        public IEnumerable<string> GetChapterTokens(int index) => GetChapterTokens(index, index);
        public IEnumerable<string> GetChapterTokens() => GetChapterTokens(0, GetChapterCount() - 1);

        public virtual IEnumerable<string> GetTitleTokens() {
            //We need to load at least the cover id,
            IEnumerable<string> result = DrasatorBookUtils.GetImageToken(CoverId)
                //When we've loaded that tokeN, the next token to return should be a the page end tag
                .Union(DrasatorBookUtils.TOKEN_PAGE); //We need to manually add the first page token
            return result;
        }

        public virtual string GetWord(int index) {
            // The index counts only non-markup tokens, title tokens first; a negative index acts
            // as 0, and one past the end makes First throw InvalidOperationException.
            return GetAllWords().Skip(index).First();
        }

        private IEnumerable<string> GetAllWords() {
            if (allWords == null) {
                allWords = GetChapterTokens(GetFirstRealChapter(), GetLastRealChapter())
                    .Where(s => !s.Contains("["));
            }
            // Any token containing "[" counts as markup and is dropped, on the title side as well
            // as in the chapters.
            return GetTitleTokens().Where(s => !s.Contains("[")).Concat(allWords);
        }

        public abstract Sprite GetImage(string id);

        public virtual void GetImageAsync(string id, SpriteDelegate onResponse) {
            onResponse(id, GetImage(id));
        }

        public abstract IEnumerable<string> GetImageIds();

        public abstract byte[] GetBytes();

        public abstract int GetFirstRealChapter();

        public abstract int GetLastRealChapter();

        public abstract void Load();
    }

}
