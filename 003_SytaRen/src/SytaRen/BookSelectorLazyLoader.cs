using System;
using System.Collections.Generic;
using System.Linq;
using static SytaRen.Screen.Wizard.GuiWizBookSelector;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;

namespace SytaRen
{
    /// <summary>
    /// This class is used by the BookSelector class from the GuiWizard pack
    /// in order to support dynamically lazy loading book data on demand.
    /// 
    /// This class does this by paginating the lazy loaded data by a constant.
    /// 
    /// This requires significant configuration to the BookSelector from the wiz pack
    /// </summary>
    public class BookSelectorLazyLoader
    {
        /// <summary>
        /// Page size for GetBooks(page): page 2 skips 30 books and returns at most 15.
        /// </summary>
        const int BATCH_SIZE = 15;
        private IEnumerable<BookInfo> books;
        private ColumnSelector<BookInfo>[] columns;
        private IBookFilter filter;

        // the following determines how the data in the table should be sorted
        // Tuple1 = column index, Tuple2 = ascending (true)/descending(false)
        private Tuple<int, bool> orderBy;
        private Tuple<int, bool> thenOrderBy;

        /// <summary>
        /// Resets sorting to column 0 ascending with no secondary sort. Column indexes used later
        /// must be valid in the columns array, or the sort will throw when the result is
        /// enumerated.
        /// </summary>
        public void Initialize(IEnumerable<BookInfo> books, params ColumnSelector<BookInfo>[] columns)
        {
            this.books = books;
            this.columns = columns;

            orderBy = new Tuple<int, bool>(0, true);
            thenOrderBy = null;
        }

        public void AddFilter(IBookFilter filter)
        {
            this.filter = filter;
        }

        public void SetSorting(Tuple<int, bool> primaryOrdering, Tuple<int, bool> secondaryOrdering)
        {
            orderBy = primaryOrdering;
            thenOrderBy = secondaryOrdering;
        }

        /// <summary>
        /// A negative secondCol means "no secondary sort". A negative firstCol is not checked here.
        /// </summary>
        public void SetSorting( int firstCol, bool firstAsc, int secondCol, bool secondAsc)
        {
            orderBy = new Tuple<int, bool>(firstCol, firstAsc);
            thenOrderBy = secondCol < 0? null : new Tuple<int, bool>(secondCol, secondAsc);
        }

        public IEnumerable<BookInfo> GetBooks()
        {
            return GetFilteredBooks();
        }

        /// <summary>
        /// The query is lazy, so the filter and sort run again each time the result is enumerated,
        /// using whatever filter and sorting are set at that moment. A page past the end gives an
        /// empty sequence.
        /// </summary>
        public IEnumerable<BookInfo> GetBooks(int page)
        {
            // Without data there are no pages, and returning early avoids using a null source.
            // GetBooks() and GetBookCount() have no such guard.
            if (books == null) return new BookInfo[0];

            var filteredBooks = GetFilteredBooks();

            var orderedBooks = orderBy.Item2 ?
                  filteredBooks.OrderBy(b => columns[orderBy.Item1].SortKey(b), columns[orderBy.Item1].Comparer)
                : filteredBooks.OrderByDescending(b => columns[orderBy.Item1].SortKey(b), columns[orderBy.Item1].Comparer);

            if (thenOrderBy != null)
                orderedBooks = thenOrderBy.Item2 ?
                      orderedBooks.ThenBy(b => columns[thenOrderBy.Item1].SortKey(b), columns[thenOrderBy.Item1].Comparer)
                    : orderedBooks.ThenByDescending(b => columns[thenOrderBy.Item1].SortKey(b), columns[thenOrderBy.Item1].Comparer);

            return orderedBooks
                    .Skip(page * BATCH_SIZE)
                    .Take(BATCH_SIZE);
        }

        private IEnumerable<BookInfo> GetFilteredBooks()
        {
            // A null filter lets every book through. The filter field is read when the query runs,
            // not when it is built.
            return books.Where(b => filter == null || filter.Evaluate(b));
        }

        public int GetPageSize()
        {
            return BATCH_SIZE;
        }

        public int GetBookCount()
        {
            var count = GetFilteredBooks().Count();

            return count;
        }
    }

    // special class for handling null IComparer values
    public class BoolNullableComparer : IComparer<IComparable>
    {
        /// <summary>
        /// Null sorts before any value, and two nulls count as equal, so keys that may be null can
        /// still be ordered.
        /// </summary>
        public int Compare(IComparable first, IComparable second)
        {
            if (first == null && second == null) return 0;
            if (first == null) return -1;
            if (second == null) return 1;

            return first.CompareTo(second);
        }
    }
}
