/*
 * Answers layout questions about a BookLayout, whose data maps page numbers to page layouts of
 * measured words. Words are found by WordIndex with a linear scan over pages in GetPage, which
 * GetWord, GetLine and GetCoordinate call first unless they are given a page. Lines are not
 * stored: they are rebuilt on each call by clustering a page's words on integer Y. The remaining
 * methods are hit tests by point, by segment and by x position within a word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Utilities;
using SytaRen.Utilities.Extensions;

namespace SytaRen.TransferModel.Extensions
{
    public static class BookLayoutExtensions
    {
        public static WordMeasure GetWord(this BookLayout layout, int index)
        {
            int page = GetPage(layout, index);
            // GetPage gives -1 when no page holds the word. Unless a page is keyed -1, that fails
            // this check and the method returns null.
            if (layout.data.ContainsKey(page))
            {
                return layout.data[page][index];
            }
            return null;
        }

        public static int GetPage(this BookLayout layout, int wordIndex)
        {
            // Pages are tried in the enumeration order of data. With no match, FirstOrDefault
            // gives a default pair whose Value is null.
            KeyValuePair<int, PageLayout> pair = layout.data.FirstOrDefault(kv => kv.Value.Words.Any(w => w.WordIndex == wordIndex));
            if(pair.Value != null) {
                return pair.Key;
            }
            return -1;
        }

        public static PageLayout GetPageLayout(this BookLayout layout, int page)
        {
            if(layout != null && layout.data.ContainsKey(page)) {
                return layout.data[page];
            }
            return null;
        }

        public static int GetLastPage(this BookLayout layout)
        {
            // This is the highest page key, not a page count: keys 0, 2 and 5 give 5.
            if(layout == null || layout.data == null || layout.data.IsEmpty()) {
                return -1;
            }
            return layout.data.Keys.Max();
        }

        public static float GetLineCenter(this BookLayout layout, int page, int lineNumber)
        {
            if(lineNumber < 0) {
                throw new IndexOutOfRangeException("Index was outside the bounds of the " +
                    "array. Index " + lineNumber);
            }
            float[] lineCenters = layout.GetLineCenters(page);
            if(lineNumber >= lineCenters.Length) {
                throw new IndexOutOfRangeException("Index was outside the bounds of the " +
                    "array. Index " + lineNumber + " Length " + lineCenters.Length);
            }
            return lineCenters[lineNumber];
        }

        public static float[] GetLineCenters(this BookLayout layout, int page)
        {
            return layout.ClusterWordsByLine(page).Select(t => t.First).ToArray();
        }

        private static List<JsonTuple<float, List<WordMeasure>>> ClusterWordsByLine(
            this BookLayout layout, int page)
        {
            // Words are ordered by TokenIndex, then keyed by Rect.Y truncated to int, so Y values
            // 100.2 and 100.9 share key 100 while 101.1 gets 101. Each cluster keeps its words and
            // the mean of their Rect.Center.Y. The page must exist: GetPageLayout returns null for
            // an unknown page, and .Words then throws.
            return layout.GetPageLayout(page).Words.OrderBy(w => w.TokenIndex).ClusterBy(w => (int)w.Rect.Y)
                .Select(g => new JsonTuple<float, List<WordMeasure>>(g.Average(w => w.Rect.Center.Y), g.ToList())).ToList();
        }

        public static int[] GetLine(this BookLayout layout, int index)
        {
            int page = layout.GetPage(index);
            List<JsonTuple<float, List<WordMeasure>>> groups = layout.ClusterWordsByLine(page);
            // The result is [line, position in line] on the word's page, so the third word of the
            // second line gives {1, 2}. It is null when no line holds the word.
            int groupIndex = groups.IndexOf(l => l.Second.Any(w => w.WordIndex == index));
            if(groupIndex < 0) {
                return null;
            }
            int innerIndex = groups.Skip(groupIndex).First().Second.IndexOf(w => w.WordIndex == index);
            return new int[] { groupIndex, innerIndex };
        }

        public static JsonVector2 GetCoordinate(this BookLayout layout, int index, JsonVector2 relative, int page = -1)
        {
            // A negative page triggers the scan over all pages; a caller that already knows the
            // page passes it to skip that scan.
            if(page < 0) {
                page = layout.GetPage(index);
            }
            JsonRect rect = layout.data[page][index].Rect;
            return rect.RelativeInside(relative.X, relative.Y);
        }

        public static WordMeasure GetWord(this BookLayout layout, JsonVector2 globalPoint, int pageNumber)
        {
            List<WordMeasure> words = layout.data[pageNumber].Words;
            if (words == null || words.IsEmpty())
            {
                return null;
            }
            return words.MinBy(w => w.Rect.Distance(globalPoint));
        }

        public static List<JsonTuple<int, JsonVector2[]>> GetIndicesCrossed(this BookLayout layout, int page, JsonVector2 firstGlobal, JsonVector2 secondGlobal)
        {

            List<JsonTuple<int, JsonVector2[]>> retVal = new List<JsonTuple<int, JsonVector2[]>>();
            foreach (WordMeasure meas in layout.data[page].Words)
            {
                JsonVector2[] intersections = meas.Rect.Intersections(firstGlobal, secondGlobal).ToArray();
                // Only words whose rect yields exactly two points for the segment are kept, each
                // paired with those two points.
                if (intersections.Length == 2)
                {
                    retVal.Add(new JsonTuple<int, JsonVector2[]>(meas.WordIndex, intersections));
                }
            }
            return retVal;
        }

        public static WordLayout GetWordLayout(this BookLayout layout, int index)
        {
            return new WordLayout(layout, index);
        }

        public static int GetCharacterIndex(this WordMeasure word, float globalX)
        {
            if(word == null || word.Rect == null || word.CharacterWidths == null) {
                return -1;
            }
            float curX = word.Rect.X;
            int index = 0;
            if(globalX < curX) {
                return -1;
            }
            // Walks the character widths from Rect.X and returns the first character whose right
            // edge is at or past globalX. With X 10 and widths [4, 6], 12 and 14 give 0 and 15
            // gives 1. 21 runs past the end and 9 lies left of the word, so both give -1.
            foreach(float width in word.CharacterWidths) {
                curX += width;
                if(globalX <= curX) {
                    return index;
                }
                ++index;
            }
            return -1;
        }
    }
}
