using SytaRen.TransferModel.Book;
using System.Collections.Generic;
using UnityEngine.Events;

namespace SytaRen
{
    /// <summary>
    /// A filter on the books offered for selection.
    /// </summary>
    public interface IBookFilter
    {
        UnityEvent OnFilterChanged { get; }

        bool IsClear { get; }

        bool Evaluate(BookInfo book);

        void ValidBooks(IEnumerable<BookInfo> books);

        void Clear();
    }
}
