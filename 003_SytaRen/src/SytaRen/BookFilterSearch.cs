/*
 * Filters books whose title contains the search field's text, ignoring case, and raises
 * OnFilterChanged on every text change. It shows no per-option counts, so ValidBooks does nothing.
 */
using SytaRen.TransferModel.Book;
using System.Collections.Generic;
using UnityEngine.Events;

namespace SytaRen
{
    public class BookFilterSearch : IBookFilter
    {
        private readonly SearchField search;
        private UnityEvent _onFilterChanged = new UnityEvent();

        public BookFilterSearch(SearchField search)
        {
            this.search = search;
            this.search.onValueChanged.AddListener(s => OnFilterChanged.Invoke());
        }

        public UnityEvent OnFilterChanged
        {
            get
            {
                return _onFilterChanged;
            }
        }

        public bool Evaluate(BookInfo book)
        {
            string searchText = search.Text.ToLower();
            // A book with a null or empty title never passes, even with empty search text; any
            // other title passes empty text, since Contains of "" is true.
            return !string.IsNullOrEmpty(book.Metadata.Title) && book.Metadata.Title.ToLower().Contains(searchText);
        }

        public void ValidBooks(IEnumerable<BookInfo> books)
        {
        }

        public void Clear()
        {
            search.ClearSearch();
        }

        public bool IsClear
        {
            get
            {
                // Empty search text means no narrowing for titled books.
                return string.IsNullOrEmpty(search.Text);
            }
        }
    }
}
