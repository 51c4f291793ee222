/*
 * Filters books by bundle: the options are the distinct bundles across all books, unique by Id and
 * ordered by SortOrder, and a book matches every option whose Id appears among its own bundles.
 */
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen
{
    public class BookFilterBookBundle : BookFilterAbstract<BookBundle>
    {
        public BookFilterBookBundle(string filterTitleKey) : base(filterTitleKey)
        {
        }

        protected override IEnumerable<int> BookInRanges(BookInfo book, IEnumerable<BookBundle> values)
        {
            return values.IndexesOf(v => book.BookBundles.Any(bb => bb.Id == v.Id));
        }

        protected override List<BookBundle> GetRanges(IEnumerable<BookInfo> books)
        {
            // Bundles shared by several books collapse to one row by Id.
            return LINQExtensions.DistinctBy(books.SelectMany(b => b.BookBundles), bb => bb.Id).OrderBy(bb => bb.SortOrder).ToList();
        }

        protected override string RangeToString(BookBundle value)
        {
            return value.Name;
        }
    }
}
