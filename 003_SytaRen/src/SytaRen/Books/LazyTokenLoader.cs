/*
 * Serves a book's tokens by index, loading the front-page tokens at construction and whole
 * chapters only once higher indices are asked for. All indices run over one growing list, so
 * chapter tokens start after the title tokens, and MoveNext, SetCurrentIndex and GetOpenScopes can
 * all trigger chapter loads through the indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities;
using SytaRen.Utilities.BBCode;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen.Books {
    public class LazyTokenLoader : ITokenLoader {

        private Book book;

        private List<string> loadedTokens = null;

        private int curIndex;

        private int lastLoadedChapter;

        private bool isDisposed = false;

        public LazyTokenLoader(Book book) {
            this.book = book;
            lastLoadedChapter = -1;
            isDisposed = false;
            Reset();

            Debug.Log("LazyTokenLoader initialized.");
        }

        public string this[int index] {
            get {
                CheckDisposed();

                // Example: with 2 title tokens, a 100-token chapter 0 and last real chapter 0,
                // index 50 loads chapter 0, the count becomes 102 and chapter token 48 is
                // returned; a negative index loads nothing and gets null.
                while (loadedTokens.Count <= index && !HasLoadedLastChapter()) {
                    LoadNextChapter();
                }

                if (index >= 0 && loadedTokens.Count > index) {
                    return loadedTokens[index];
                } else return null;
            }
        }

        public IEnumerable<string> GetRange(int firstIndex, int lastIndex) {
            for (int i = firstIndex; i < lastIndex + 1; i++) {
                yield return this[i];
            }
        }

        public string Current => this[curIndex];
        object IEnumerator.Current => Current;

        public void Dispose() {
            isDisposed = true;
            book = null;
            loadedTokens = null;
        }

        public bool MoveNext() {
            curIndex++;
            return Current != null;
        }

        public void Reset() {
            curIndex = -1;

            // Only the first call builds the list and loads the front page; later resets rewind
            // the cursor and keep the loaded tokens.
            if (loadedTokens == null) {
                loadedTokens = new List<string>();
                LoadFrontPage();
            }
        }

        public bool SetCurrentIndex(int index) {
            curIndex = index;
            return this[curIndex] != null;
        }

        public int GetCurrentIndex() {
            return curIndex;
        }

        public IEnumerable<string> GetOpenScopes(int index) {
            string[] allTokens = BBToken.GetAllTokenNames();
            Dictionary<string, bool> activeTokens = new Dictionary<string, bool>();

            
            int i = index;
            // Walks back from index so the nearest tag of each name decides its state, stopping at
            // token 0 or once every known tag name has been seen.
            while (i >= 0 && activeTokens.Count < allTokens.Length) {
                var token = BBToken.Parse(this[i]);
                if (token != null && !activeTokens.ContainsKey(token.Name)) {
                    // Example: for [b] one [i] two [/i] three, asked at the last token, [/i] marks
                    // i closed before [i] is reached and [b] marks b open, so only b is returned.
                    activeTokens.Add(token.Name, !token.IsClosed);
                }
                i--;
            }

            return activeTokens.Where(kv => kv.Value).Select(kv => kv.Key);
        }

        private void LoadFrontPage() {

            //We need to load at least the cover if, then when we've loaded that token
            //The next token to return should be a the page end tag
            loadedTokens.AddRange(book.GetTitleTokens());


            return;
        }

        private void CheckDisposed() {
            if (isDisposed) {
                throw new ObjectDisposedException("Tried to access LayoutTokenLoader after being disposed.");
            }
        }

        private void LoadNextChapter() {
            int next;
            // lastLoadedChapter is -1 before any load, so the first load starts at the book's
            // first real chapter rather than 0.
            if (lastLoadedChapter < 0) {
                next = book.GetFirstRealChapter();
            } else {
                next = lastLoadedChapter + 1;
            }
            loadedTokens.AddRange(book.GetChapterTokens(next));
            lastLoadedChapter = next;
        }

        private bool HasLoadedLastChapter() {
            return lastLoadedChapter >= book.GetLastRealChapter();
        }
    }
}
