/*
 * Filters on a string property: one row per distinct non-empty value, sorted, and a book matches
 * the row equal to its value. A book with a null or empty value matches no row, so it fails once
 * any row is ticked.
 */
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen
{
    public class BookFilterString : BookFilterAbstract<string>
    {
        private readonly Func<BookInfo, string> bookToString;

        public BookFilterString(string filterTitleKey, Func<BookInfo, string> bookToString) : base(filterTitleKey)
        {
            this.bookToString = bookToString;
        }

        protected override List<string> GetRanges(IEnumerable<BookInfo> books)
        {
            // Empty values are dropped, so no row stands for books without a value.
            return books.Distinct(bookToString).Where(s => !string.IsNullOrEmpty(s)).OrderBy(s => s).ToList();
        }

        protected override string RangeToString(string value)
        {
            return value;
        }

        protected override IEnumerable<int> BookInRanges(BookInfo book, IEnumerable<string> ranges)
        {
            string value = bookToString(book);
            if (!string.IsNullOrEmpty(value))
            {
                // Yields at most one index, since the range values are distinct.
                int match = ranges.IndexOf(r => r == value);
                if (match >= 0)
                {
                    yield return match;
                }
            }
        }
    }
}
