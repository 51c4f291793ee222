/*
 * Buckets a numeric book property into integer ranges {low, high}, checked inclusively, via
 * PrimitiveUtils.Bin over the observed min and max with COUNT_GROUPS requested. A book's value is
 * rounded to the nearest integer before comparison. With zeroIsNull, zero values are left out of
 * min and max and an extra {0, 0} range is appended last, labelled nullLabel when one is given.
 */
using SytaRen.TransferModel.Book;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SytaRen
{
    public class BookFilterFloat : BookFilterAbstract<int[]>
    {
        private const int COUNT_GROUPS = 5;
        private readonly Func<BookInfo, float> bookToFloat;

        private readonly string valueUnit;
        private readonly bool titleInValue;
        private readonly bool zeroIsNull;
        private readonly string nullLabel;

        public BookFilterFloat(string filterTitleKey, Func<BookInfo, float> bookToFloat, string valueUnit = "",
            bool titleInValue = true, bool zeroIsNull = false, string nullLabel = null) : base(filterTitleKey)
        {
            this.bookToFloat = bookToFloat;
            this.valueUnit = valueUnit;
            this.titleInValue = titleInValue;
            this.zeroIsNull = zeroIsNull;
            this.nullLabel = nullLabel;
        }

        protected override List<int[]> GetRanges(IEnumerable<BookInfo> books)
        {
            // discard 0 values when zeroIsNull = true
            IEnumerable<BookInfo> intBooks = books;
            if (zeroIsNull)
            {
                // With zeroIsNull, zeros are left out of min/max so they do not stretch the first
                // bin; if every value is zero, only the zero option is offered.
                intBooks = books.Where(b => bookToFloat(b) > 0);
                if (!intBooks.Any())
                {
                    // Example: every book's value is 0, so the single option is {0, 0}.
                    return new List<int[]> { new int[] { 0, 0 } };
                }
            }
            // Min and Max throw on an empty sequence, so at least one book is needed here.
            float min = intBooks.Min(bookToFloat);
            float max = intBooks.Max(bookToFloat);
            List<int[]> ranges = PrimitiveUtils.Bin(min, max, COUNT_GROUPS).ToList();
            if (zeroIsNull)
            {
                // Appended after the bins, so the zero row is always the last row.
                ranges.Add(new int[] { 0, 0 });
            }
            return ranges;
        }

        protected override string RangeToString(int[] t)
        {
            if (zeroIsNull && !string.IsNullOrEmpty(nullLabel) && t.All(i => i == 0))
            {
                return nullLabel;
            }

            string filterTitle = titleInValue ? string.Format("{0} ", GetName()) : string.Empty;
            // Example: name "Lix", range {20, 30}, empty unit gives "Lix 20 - 30"; with
            // titleInValue false it is "20 - 30".
            return string.Format("{0}{1} - {2}{3}", filterTitle, t[0], t[1], valueUnit);
        }

        protected override IEnumerable<int> BookInRanges(BookInfo book, IEnumerable<int[]> ranges)
        {
            return ranges.IndexesOf(r => ValueInRange(GetBookIntValue(book), r));
        }

        private bool ValueInRange(int value, int[] range)
        {
            // Both ends are inclusive.
            return value >= range[0] && value <= range[1];
        }

        private int GetBookIntValue(BookInfo book)
        {
            // Mathf.RoundToInt rounds halves to the even integer, so 2.5 gives 2 and 3.5 gives 4.
            return Mathf.RoundToInt(bookToFloat(book));
        }
    }
}
