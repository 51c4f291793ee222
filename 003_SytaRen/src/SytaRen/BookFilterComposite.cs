/*
 * Combines child filters with AND: a book passes only when every child accepts it. When any child
 * changes, each child's counts are recomputed against allBooks narrowed by all the other children,
 * and the composite then raises its own change event. Clear mutes child events while clearing and
 * then recalculates once.
 */
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace SytaRen
{
    public class BookFilterComposite : IBookFilter
    {
        private List<IBookFilter> children;
        private readonly IEnumerable<BookInfo> allBooks;
        private bool sendEvents = true;

        public BookFilterComposite(IEnumerable<BookInfo> allBooks)
        {
            children = new List<IBookFilter>();
            OnFilterChanged = new UnityEvent();
            this.allBooks = allBooks;
        }

        public void AddBookFilter(IBookFilter filter)
        {
            filter.OnFilterChanged.AddListener(OnChildFilterChanged);
            children.Add(filter);
        }

        private void OnChildFilterChanged()
        {
            if (sendEvents)
            {
                ValidBooks(allBooks);
                OnFilterChanged.Invoke();
            }
        }

        #region interface
        public UnityEvent OnFilterChanged { get; private set; }

        public bool Evaluate(BookInfo book)
        {
            return children.All(c => c.Evaluate(book));
        }

        public void ValidBooks(IEnumerable<BookInfo> books)
        {
            foreach(IBookFilter c in children)
            {
                // Leaving c out means its counts show how many books each of its options would
                // yield under the other filters. Example: with a genre and a length filter, the
                // length counts are taken over books passing the genre filter only.
                IEnumerable<IBookFilter> otherFilters = children.Except(c).ToList();
                // Materialized with ToList so the child reads a fixed list rather than re-running
                // every other filter on each enumeration.
                IEnumerable<BookInfo> subFiltered = books.Where(b => otherFilters.All(f => f.Evaluate(b))).ToList();
                c.ValidBooks(subFiltered);
            }
        }

        public void Clear()
        {
            // While sendEvents is false, each child's change is ignored, so one recalculation and
            // one event follow instead of one per child.
            sendEvents = false;
            children.ForEach(f => f.Clear());
            sendEvents = true;
            OnChildFilterChanged();
        }

        public bool IsClear
        {
            get
            {
                return children.All(c => c.IsClear);
            }
        }
        #endregion
    }
}
