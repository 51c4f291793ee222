/*
 * Base for book filters shown as an expandable group of toggle rows in a wizard selector, one row
 * per range of type T, each with a label cell and a count cell. PlaceIn adds the group, and its
 * element delegate computes ranges through GetRanges and stores them, so row i belongs to
 * ranges[i]. Toggle listeners are attached on the first expand; each toggle change refreshes the
 * header marker and raises OnFilterChanged. Evaluate passes a book when there are no rows, no row
 * is ticked or no ranges exist, and otherwise when any ticked row's range matches it. ValidBooks
 * rewrites the counts for a given subset and remembers it for the next expand.
 */
using SytaRen.Extensions;
using SytaRen.Table;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static SytaRen.Screen.Wizard.GuiWizSimpleSelector;

namespace SytaRen
{
    public abstract class BookFilterAbstract<T> : IBookFilter
    {
        private readonly string filterTitleKey;
        private ExpandableGroup group;
        /// <summary>
        /// Cached on first use; holds only the count cells (column 1), sorted by row so index j
        /// lines up with ranges[j].
        /// </summary>
        private List<TableLayoutElement> groupCountChildren;
        private bool listenersAdded;
        private string pcsLocal;
        /// <summary>
        /// Stays null until the group's element delegate runs; Evaluate then lets every book pass.
        /// </summary>
        private List<T> ranges = null;
        /// <summary>
        /// Reapplied in OnGroupExpanded so the counts match the latest subset when the group is
        /// opened.
        /// </summary>
        private IEnumerable<BookInfo> lastSubset = null;

        public BookFilterAbstract (string filterTitleKey)
        {
            this.filterTitleKey = filterTitleKey;
            listenersAdded = false;
            OnFilterChanged = new UnityEvent();

            // Unit suffix for counts, looked up once at construction.
            pcsLocal = LanguageManager.Instance.GetTextValue("main.pieces.short");
        }

        #region public methods
        public void PlaceIn(Screen.Wizard.GuiWizSimpleSelector selector, int row, IEnumerable<BookInfo> books)
        {
            // The element delegate receives a callback and feeds it the freshly computed ranges;
            // each range becomes two cells through RangesToCells, its label and its count over the
            // full book list.
            group = selector.AddExpandableAsyncGroup<T>(row, GetName(),
                elemDelegate: a => a(GetAndSaveRanges(books)),
                mapElement: r => RangesToCells(books, r),
                tag: this);
            group.OnGroupExpanded.AddListener(OnGroupExpanded);
        }

        private void OnGroupExpanded(bool isExpanded)
        {
            AddChildrenListeners(isExpanded);
            if (isExpanded && lastSubset != null)
            {
                ValidBooks(lastSubset);
            }
        }
        #endregion

        #region interface IBookFilter method
        public UnityEvent OnFilterChanged { get; private set; }

        public virtual bool Evaluate(BookInfo book)
        {
            if (group.Children.IsEmpty())
            {
                return true;
            }

            // all disabled => no filter
            if (group.GetChildren<Toggle>().All(t => !t.isOn))
            {
                return true;
            }

            if (ranges == null)
            {
                return true;
            }

            IEnumerable<int> matches = BookInRanges(book, ranges);
            // BookInRanges returns indexes into ranges, used directly as indexes into the toggles.
            // Example: a book matching ranges 0 and 2 passes if toggle 0 or toggle 2 is on.
            return matches.Any(i => group.GetChildren<Toggle>()[i].isOn);
        }

        public void ValidBooks(IEnumerable<BookInfo> books)
        {
            lastSubset = books;
            if (group.Children.IsEmpty())
            {
                return;
            }

            List<TableLayoutElement> countChildren = GetCountChildren();
            // The j-th count cell is paired with range j; this relies on the row-sorted cache.
            for (int j = 0; j < countChildren.Count; j++)
            {
                TableLayoutElement child = countChildren[j];
                TMP_Text text = child.GetComponent<TMP_Text>();

                text.SetText(FormatRangeCount(BooksInRange(books, GetRange(j))));
            }
        }
        #endregion

        public void Clear()
        {
            GetChildren().ForEach(t => t.isOn = false);
        }

        public bool IsClear
        {
            get
            {
                return GetChildren().All(t => !t.isOn);
            }
        }

        private List<TableLayoutElement> GetCountChildren()
        {
            if (groupCountChildren == null)
            {
                // Column 1 holds the count, because RangesToCells yields the label first and the
                // count second.
                groupCountChildren = group.Children
                    .Select(m => m.GetComponent<TableLayoutElement>())
                    .Where(l => l != null && l.column == 1)
                    .OrderBy(l => l.row)
                .ToList();
            }
            return groupCountChildren;
        }

        private T GetRange(int index)
        {
            return ranges[index];
        }

        private List<T> GetAndSaveRanges(IEnumerable<BookInfo> books)
        {
            ranges = GetRanges(books);
            return ranges;
        }

        private void AddChildrenListeners(bool isExpanded)
        {
            // Listeners are added once, on the first expand.
            if (!listenersAdded && isExpanded)
            {
                // The flag keeps later expands from adding the listener again, which would make
                // one toggle raise OnFilterChanged several times.
                foreach (Toggle t in GetChildren())
                {
                    t.onValueChanged.AddListener(ChildToggleChanged);
                }
                listenersAdded = true;
            }
        }

        private void ChildToggleChanged(bool isOn)
        {
            UpdateButtonHeader();
            OnFilterChanged.Invoke();
        }

        private void UpdateButtonHeader()
        {
            TMP_Text title = group.Button.GetComponentInChildren<TMP_Text>();
            if (GetChildren().Any(t => t.isOn))
            {
                // A grey asterisk after the name marks a group with at least one ticked row.
                title.SetTextSafe(GetName() + DRASATORUtils.GetColoredText("*", DRASATORConstants.COLOR_GRAY_BOOK_WORD));
            }
            else
            {
                title.SetTextSafe(GetName());
            }
        }

        private List<Toggle> GetChildren()
        {
            return group.GetChildren<Toggle>();
        }

        private IEnumerable<string> RangesToCells(IEnumerable<BookInfo> books, T range)
        {
            yield return RangeToString(range);
            yield return FormatRangeCount(BooksInRange(books, range));
        }

        private string FormatRangeCount(int count)
        {
            // Example: a count of 12 becomes "12 " followed by the localized short unit.
            return string.Format("{0} {1}", count, pcsLocal);
        }

        #region abstract and virtual methods
        //list of ranges that may contain matches
        protected abstract List<T> GetRanges(IEnumerable<BookInfo> books);

        protected abstract string RangeToString(T value);

        protected abstract IEnumerable<int> BookInRanges(BookInfo book, IEnumerable<T> values);
        #endregion

        #region private utils
        private int BooksInRange(IEnumerable<BookInfo> books, T range)
        {
            IEnumerable<T> rangeEnum = new[] { range };
            // Counts books that match this single range, e.g. 3 of 10 books whose value falls in
            // it.
            return books.Count(b => BookInRanges(b, rangeEnum).Count() > 0);
        }

        protected string GetName()
        {
            return LanguageManager.Instance.GetTextValue(filterTitleKey);
        }
        #endregion
    }
}
