/*
 * Rebuilds token strings from a precomputed BookLayout rather than from book text: each index is
 * resolved in the page whose token bounds contain it and answered with the measured word, a page
 * end, an image token or a break. A null result marks an index outside every page and ends
 * enumeration through MoveNext. Bold and italic come not as tokens but per word through
 * GetOpenScopes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen.Books {
    public class LayoutTokenLoader : ITokenLoader {
        
        private BookLayout layout;
        
        private int curIndex;
        private bool isDisposed;
        
        public LayoutTokenLoader(BookLayout bookLayout) {
            layout = bookLayout;
            isDisposed = false;
            Reset();

            Debug.Log("LayoutTokenLoader initialized.");
        }

        public string this[int index] {
            get {
                CheckDisposed();

                PageLayout page = GetPageWithToken(index);
                if (page == null) return null;

                // Linear search by TokenIndex; WordRaw is preferred over Word when set.
                WordMeasure wordMeasure = page.Words.FirstOrDefault(w => w.TokenIndex == index);
                if (wordMeasure != null) {
                    if (wordMeasure.WordRaw != null) {
                        return wordMeasure.WordRaw;
                    } else {
                        return wordMeasure.Word;
                    }
                } else if (page.TokenBounds.Second == index) { //If we are on the last bound
                    return DrasatorBookUtils.TOKEN_PAGE;
                } else if (page.ImageKey != null && index == GetFirstUnknownToken(page)) {
                    return DrasatorBookUtils.GetImageToken(page.ImageKey).First();
                } else return DrasatorBookUtils.TOKEN_BREAK;
            }
        }

        private int GetFirstUnknownToken(PageLayout page) {
            // First throws InvalidOperationException if every scanned index belongs to a word.
            return PrimitiveUtils.Range(page.TokenBounds.First, page.TokenBounds.Second).First(i => {
                return !page.Words.Any(w => {
                    return w.TokenIndex == i;
                });
            });
        }

        public IEnumerable<string> GetRange(int firstIndex, int lastIndex) {
            // Both ends are inclusive, so GetRange(3, 5) yields three tokens.
            for (int i = firstIndex; i < lastIndex + 1; i++) {
                yield return this[i];
            }
        }

        public string Current => this[curIndex];

        object IEnumerator.Current => Current;

        public void Dispose() {
            isDisposed = true;
            layout = null;
            // After Dispose the layout is gone and the indexer throws ObjectDisposedException.
            curIndex = -1;
        }

        public bool MoveNext() {
            curIndex++;
            return Current != null;
        }

        public void Reset() {
            curIndex = -1;
        }

        public bool SetCurrentIndex(int index) {
            curIndex = index;
            return this[curIndex] != null;
        }

        public int GetCurrentIndex() {
            return curIndex;
        }

        public IEnumerable<string> GetOpenScopes(int index) {
            PageLayout page = GetPageWithToken(index);
            HashSet<string> scopes = new HashSet<string>();
            // Expects an index inside some page's bounds; only measured words carry scopes, so
            // page, image and break tokens give an empty set.
            WordMeasure wordMeasure = page.Words.FirstOrDefault(w => w.TokenIndex == index);
            if (wordMeasure != null) {
                if (wordMeasure.IsBold) {
                    scopes.Add("b");
                }

                if (wordMeasure.IsItalic) {
                    scopes.Add("i");
                }
            }
            return scopes;
        }

        private void CheckDisposed() {
            if (isDisposed) {
                throw new ObjectDisposedException("Tried to access LayoutTokenLoader after being disposed.");
            }
        }

        private PageLayout GetPageWithToken(int tokenIndex) {
            // Linear scan over all pages; the first page whose bounds contain the index wins.
            return layout.data.Values.FirstOrDefault(p => p.ContainsToken(tokenIndex));
        }
    }
}
