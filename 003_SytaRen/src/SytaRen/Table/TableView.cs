using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SytaRen.Table
{
	/// <summary>
	/// Acts as an ILayoutElement by forwarding every size query to the content RectTransform, so
	/// the two CalculateLayoutInput methods have nothing to compute.
	/// </summary>
	public class TableView : MonoBehaviour, ILayoutElement
	{
		/// <summary>
		///   <para>Called by the layout system.</para>
		/// </summary>
		public int layoutPriority { get { return 0; } }

		/// <summary>
		///   <para>Called by the layout system.</para>
		/// </summary>
		public void CalculateLayoutInputHorizontal()
		{ }

		/// <summary>
		///   <para>Called by the layout system.</para>
		/// </summary>
		public void CalculateLayoutInputVertical()
		{ }

		// Events
		public SortColumnEvent OnSort { get; } = new SortColumnEvent();
		/// <summary>
		/// Arguments are (row, column, previous row, previous column), with rows counted from the
		/// first data row and -1 meaning no cell.
		/// </summary>
		public TableHoverEvent OnTableHover { get; } = new TableHoverEvent();
		/// <summary>
		/// Raised with (column, isOn) whenever the global toggle of a column's ToggleGroup changes;
		/// see SetHeaderToggle.
		/// </summary>
		public HeaderToggleClickedEvent OnHeaderToggleClicked { get; } = new HeaderToggleClickedEvent();

		// Private/ Hidden
		[Tooltip("The prefab for a header in the table.")]
		[SerializeField] private TableHeader headerPrefab = null;
		[Tooltip("The prefab for a text written in a cell.")]
		[SerializeField] private TMP_Text cellTextPrefab = null;
		[Tooltip("The prefab for an input field to put in a cell.")]
		[SerializeField] private TMP_InputField cellInputPrefab = null;
		[Tooltip("The prefab for a dropdown to put in a cell.")]
		[SerializeField] private TMP_Dropdown cellDDPrefab = null;
		[Tooltip("The prefab for a toggle to put in a cell.")]
		[SerializeField] private Toggle cellTogglePrefab = null;
		[Tooltip("The prefab for a button to put in a cell.")]
		[SerializeField] private Button cellButtonPrefab = null;
		/// <summary>
		/// Only read by the ILayoutElement size properties in the Layout region.
		/// </summary>
		[Tooltip("The object which is the combined content of the table. Used for determining layout preferences.")]
		[SerializeField] private RectTransform content = null;
		/// <summary>
		/// Awake falls back to the main table when this is unset, so headers and data then share
		/// one layout group.
		/// </summary>
		[Tooltip("The Table which will hold the headers (can be the same).")]
		[SerializeField] private TableLayoutGroup headerTable = null;
		[Tooltip("The main Table of this TableView.")]
		[SerializeField] private TableLayoutGroup table = null;
		[Tooltip("(Optional) An image which will be resized and placed under the row which is currently being hovered over.")]
		[SerializeField] private Image hoverBackground = null;
		[Tooltip("True if the TableView should show the hover background.")]
		[SerializeField] private bool displayHoverBackground = false;

		/// <summary>
		/// Raw cell coordinates from the last Update, with the header as row 0; SetRowActive
		/// overwrites it with a sentinel so the next Update sees a change and raises OnTableHover
		/// again.
		/// </summary>
		private int[] lastTableHit = null;
		/// <summary>
		/// Every header and cell this view has placed; Clear, DeleteElement and Resort keep it in
		/// step with the table, and elements added straight to the transform are invisible to all
		/// queries.
		/// </summary>
		private HashSet<TableLayoutElement> childrenCache = new HashSet<TableLayoutElement>();
		/// <summary>
		/// Primary sort as (column, ascending); null means sorting is off, and then Resort does
		/// nothing and header min widths drop the arrow space.
		/// </summary>
		private Tuple<int, bool> curOrder = null;
		/// <summary>
		/// The primary order that was replaced when a different column became primary; Resort uses
		/// it as the tie-breaking key.
		/// </summary>
		private Tuple<int, bool> prevOrder = null;
		/// <summary>
		/// Per-column key selector plus optional comparer set by SetCustomSorting; columns without
		/// an entry sort by cell text with AdvancedTextComparer.
		/// </summary>
		private Dictionary<int, Tuple<Func<TableLayoutElement, IComparable>, IComparer<IComparable>>> columnTypes = new Dictionary<int, Tuple<Func<TableLayoutElement, IComparable>,IComparer<IComparable>>>();
		/// <summary>
		/// A hidden copy of the header prefab whose label measures header text widths; it only
		/// exists when headerPrefab is set.
		/// </summary>
		private TableHeader headerMeasurer = null;
		private bool started = false;
		/// <summary>
		/// Cleared at the start of every Update, so OnTableRelayouted forces the parent layout at
		/// most once between two Updates.
		/// </summary>
		private bool hasCalledRelayout = false;
		/// <summary>
		/// Callbacks queued before Start; Update runs each distinct delegate once and then clears
		/// the list, so three calls of SetHeadersSortable queue the same method group three times
		/// but UpdateHeaderMinWidths runs only once.
		/// </summary>
		private List<Action> toDoAfterStarted = new List<Action>();
		/// <summary>
		/// Because this is false, the first click on a new column sorts it descending.
		/// </summary>
		private static readonly bool SORT_COLUMN_DEFAULT_ASCENDING = false;

		/// <summary>
		/// Runs again from ClearHeader when headerTable is still null, so both lookups must stay
		/// repeatable.
		/// </summary>
		private void Awake()
		{
			// If the table wasn't given, then use the child.
			if (this.table == null) this.table = this.GetComponentInChildren<TableLayoutGroup>();
			if (this.headerTable == null) this.headerTable = this.table;
		}

		/// <summary>
		/// The started guard lets Clear call Start early while Unity's own later call adds no
		/// second relayout listener and no second measurer.
		/// </summary>
		private void Start()
		{
			if (!this.started)
			{
				if (this.headerPrefab != null)
				{
					// The measurer is stretched over this view by its 0..1 anchors and kept
					// inactive; UpdateHeaderMinWidths switches it on only while measuring.
					this.headerMeasurer = Instantiate(this.headerPrefab);
					this.headerMeasurer.transform.SetParent(this.transform, false);
					this.headerMeasurer.name = "HeaderMeasurer";
					this.headerMeasurer.RectTransform.anchorMin = new Vector2(0, 0);
					this.headerMeasurer.RectTransform.anchorMax = new Vector2(1, 1);
					this.headerMeasurer.gameObject.SetActive(false);
				}

				// This cannot happen usefully when awake because it will show an error msg.
				this.table.onRelayouted.AddListener(this.OnTableRelayouted);

				this.started = true;
			}
		}

		/// <summary>
		/// Per frame: run queued work, hit-test the pointer, place the hover background, then
		/// compare with lastTableHit to raise OnTableHover.
		/// </summary>
		private void Update()
		{
			this.hasCalledRelayout = false;

			// Queued work waits until started is true, since UpdateHeaderMinWidths needs the
			// measurer that Start creates.
			if (this.started && this.toDoAfterStarted.Count > 0)
			{
				foreach (Action action in this.toDoAfterStarted.Distinct())
				{
					action();
				}

				this.toDoAfterStarted.Clear();
			}

			// Stays null while this object is inactive or while the object returned for the
			// pointer position lies outside the table's hierarchy, so other UI in front suppresses
			// hovering.
			int[] tableHit = null;
			if (this.gameObject.activeInHierarchy)
			{
				GameObject htUI = DRASATORUtils.GetTopUI(Input.mousePosition);
				if (htUI == null || this.IsDescendantOrAncestor(htUI))
				{
					tableHit = this.table.GetCellForPoint(Input.mousePosition);

					// Hover background stuff
					if (this.displayHoverBackground && tableHit != null)
					{
						// An element flagged ignoreHoverBackground hides the background instead of
						// moving it, while empty cells still get highlighted.
						RectTransform cell = this.table.GetInCell(tableHit);
						TableLayoutElement tle = cell == null ? null : cell.GetComponent<TableLayoutElement>();
						if (tle == null || !tle.ignoreHoverBackground)
						{
							this.hoverBackground.gameObject.SetActive(true);
							this.hoverBackground.SetAlpha(true);
							RectTransform rt = this.hoverBackground.rectTransform;
							// PosOfRow is negated to turn it into a local y offset; the raw row is
							// used, so hovering the header row highlights the header row too.
							rt.localPosition = new Vector3(0, -this.table.PosOfRow(tableHit[0]));
							rt.sizeDelta = this.table.GetRowSize(tableHit[0]);
						}
						else
						{
							this.hoverBackground.SetAlpha(false);
						}
					}
				}
			}

			// Now communication
			var differentCheck = (tableHit == null && this.lastTableHit == null) ? false : ((tableHit == null && this.lastTableHit != null) || (tableHit != null && this.lastTableHit == null)) ? true : !tableHit.SequenceEqual(this.lastTableHit);
			if (differentCheck)
			{
				// Converts the stored raw row to a data row: raw [3,1] is reported as row 2,
				// column 1, and a header hit (raw 0) is reported as -1 like no cell at all.
				int lastRow = this.lastTableHit == null ? -1 : this.lastTableHit[0]-1,
					lastCol = this.lastTableHit == null ? -1 : this.lastTableHit[1];
				if (tableHit != null)
				{
					this.OnTableHover.Invoke(tableHit[0]-1, tableHit[1], lastRow, lastCol);
				}
				else
				{
					this.OnTableHover.Invoke(-1, -1, lastRow, lastCol);
				}

				this.lastTableHit = tableHit;
			}
			if (tableHit == null)
			{
				if (this.hoverBackground == null)
				{
					Debug.LogWarningFormat("hoverBackground missing! {0}", this.GetBreadcrumb());
				}
				// Whenever nothing is hovered, this hides hoverBackground even with the
				// display flag off. The warning above names the object when the field is unset.
				else
				{
					this.hoverBackground.SetAlpha(false);
				}
			}
		}
		/// <summary>
		/// Hides the hover background so it does not reappear at an old row when the view is
		/// enabled again.
		/// </summary>
		private void OnDisable()
		{
			this.hoverBackground?.SetAlpha(false);
		}

		/// <summary>
		/// Resort calls this after every reorder, so a sort always returns the view to scroll
		/// position 0.
		/// </summary>
		public void ResetScroll()
		{
			this.table.RectTransform.SetScrollPosition(0);
		}

		/// <summary>
		/// Called after searches hide rows, clamping any scroll position above 1 back to 1.
		/// </summary>
		public void EnsureScrollValid()
		{
			if (this.table.RectTransform.GetScrollPosition() > 1)
			{
				this.table.RectTransform.SetScrollPosition(1);
			}
		}

		public void ScrollToRow(int row)
		{
			this.ScrollToRow(row, 0f);
		}

		public void ScrollToRow(int row, float animateTime)
		{
			this.ScrollToRows(row, row, animateTime);
		}

		/// <summary>
		/// Example: ScrollToRows(4, 4, t) shifts to table row 5 and asks for the area between
		/// PosOfRow(5) and PosOfRow(6), which is the whole of that row.
		/// </summary>
		public void ScrollToRows(int rowMin, int rowMax, float animateTime)
		{
			// It must be shifted because the header row counts.
			rowMin += 1;
			rowMax += 1;
			this.table.CalculateLayoutInputHorizontal(); // seems to need this for accurracy? If missing, sometimes the table won't scroll to the designated row
			float top = this.table.PosOfRow(rowMin);
			float bot = this.table.PosOfRow(rowMax + 1); // posOfRow doesn't work very well for the last row, so use the one after instead.

			this.table.RectTransform.ScrollToVerticalArea(top, bot, animateTime);
		}

		/// <summary>
		/// Delegates to the GameObject extension; nothing here checks that the object belongs to
		/// this table.
		/// </summary>
		public void ScrollToElement(GameObject go, float animateTime)
		{
			go.ScrollToElement(animateTime);
		}

		/// <summary>
		/// A number representing percentage of the content which the user has scrolled down (0 = At top of table, 1 = At bottom of table).
		/// </summary>
		public float GetScrollProgress()
		{
			// Looks up the nearest ScrollRect among the table's ancestors each call.
			var scrollRect = this.table.GetSubclassComponentInAncestors<ScrollRect>();
			float normInverse = 1 - scrollRect.verticalNormalizedPosition;
			float h = scrollRect.GetComponent<RectTransform>().Size().y;
			// Example with viewport 200 and content 1000: at the top normInverse is 0 and the
			// result is 0.2, halfway it is (200 + 0.5 * 800) / 1000 = 0.6, and at the bottom it is
			// 1, because the value tracks the viewport's lower edge.
			float ph = this.table.preferredHeight;
			/// Completely scrolled down, (h + normInverse * (ph - h)) = (h + (ph - h)) = (ph);
			/// so it is:
			/// 
			/// ph / ph;
			return (h + normInverse * (ph - h)) / ph;
		}

		#region Layout

		/// <summary>
		/// All six values come from LayoutUtility applied to the content RectTransform, so this
		/// view reports the combined size of its headers and cells.
		/// </summary>
		public float minWidth { get { return LayoutUtility.GetMinWidth(this.content); } }
		public float preferredWidth { get { return LayoutUtility.GetPreferredWidth(this.content); } }
		public float flexibleWidth { get { return LayoutUtility.GetFlexibleWidth(this.content); } }
		public float minHeight { get { return LayoutUtility.GetMinHeight(this.content); } }
		public float preferredHeight { get { return LayoutUtility.GetPreferredHeight(this.content); } }
		public float flexibleHeight { get { return LayoutUtility.GetFlexibleHeight(this.content); } }

		#endregion
		#region Cell Event Listening

		/// <summary>
		/// Registers a listener that is never removed; the null check skips elements Unity has
		/// destroyed, and onRowHover only fires on transitions: true on entering the element's
		/// rows, false on leaving them.
		/// </summary>
		public void OnTableHoverRows(GameObject element, Action<bool> onRowHover)
		{
			this.OnTableHover.AddListener(delegate (int r, int c, int lr, int lc)
			{
				if (element != null)
				{
					TableLayoutElement tle = element.GetComponent<TableLayoutElement>();
					// r and lr are data rows while tle.row is raw, so the element covers data rows
					// tle.row-1 up to tle.row+rowSpan-2; row 3 with rowSpan 2 covers data rows 2
					// and 3.
					var curNow = tle.row - 1 <= r && tle.row + tle.rowSpan - 1 > r;
					var prev = tle.row - 1 <= lr && tle.row + tle.rowSpan - 1 > lr;
					if (curNow != prev)
					{
						onRowHover(curNow);
					}
				}
			});
		}

		/// <summary>
		/// Like OnTableHoverRows, but the pointer must be inside both the row span and the column
		/// span, and moving between cells of the same span does not fire.
		/// </summary>
		public void OnTableHoverCells(GameObject element, Action<bool> onCellHover)
		{
			this.OnTableHover.AddListener(delegate (int r, int c, int lr, int lc)
			{
				if (element != null)
				{
					TableLayoutElement tle = element.GetComponent<TableLayoutElement>();
					// The column test uses column+columnSpan as an exclusive bound, so a span of
					// n matches all n of its columns.
					var curNow = tle.row - 1 <= r && tle.row + tle.rowSpan - 1 > r &&
								 tle.column <= c && tle.column + tle.columnSpan > c;
					var prev = tle.row - 1 <= lr && tle.row + tle.rowSpan - 1 > lr &&
							   tle.column <= lc && tle.column + tle.columnSpan > lc;
					if (curNow != prev)
					{
						onCellHover(curNow);
					}
				}
			});
		}

		#endregion
		#region (All) Wrapping ScrollRect Event

		/// <summary>
		/// Returns null when no ScrollRect or subclass sits above the table, so callers must check
		/// before adding listeners.
		/// </summary>
		public ScrollRect.ScrollRectEvent OnScroll
		{
			get
			{
				var scrollRect = this.table.GetSubclassComponentInAncestors<ScrollRect>();
				return scrollRect?.onValueChanged;
			}
		}

		#endregion
		#region Generic Headers Stuff

		/// <summary>
		/// Replaces all row-0 elements of headerTable, puts one header per title at column i, and
		/// switches sorting off, which also queues a header width update.
		/// </summary>
		public void SetHeaders(params string[] titles)
		{
			this.ClearHeader();

			for (int i = 0; i < titles.Length; i++)
			{
				TableHeader t = Instantiate(this.headerPrefab);
				t.SetText(titles[i]);
				TableLayoutUtils.PlaceInCell(0, i, 1, 1, t, this.headerTable, null);
				this.childrenCache.Add(t.GetComponent<TableLayoutElement>());
			}

			this.SetHeadersSortable(false);
		}

		/// <summary>
		/// Finds the header by cache lookup on row 0 and the given column; returns null when that
		/// column has no header.
		/// </summary>
		public TableHeader GetHeader(int index)
		{
			TableLayoutElement tle = this.childrenCache.FirstOrDefault(p => p.row == 0 && p.column == index);
			if (tle != null)
			{
				return tle.GetComponent<TableHeader>();
			}
			return null;
		}

		public bool HasHeaders()
		{
			return this.childrenCache.Any(p => p.row == 0);
		}
		#endregion
		#region Clickable Headers

		/// <summary>
		/// Assumes a header exists at col; it only activates the header's image and returns it for
		/// the caller to configure.
		/// </summary>
		public Image SetHeaderImageButton(int col)
		{
			TableHeader th = this.GetHeader(col);
			GameObject go = th.gameObject;

			var i = th.GetImage();
			i.gameObject.SetActive(true);
			return i;
		}

		#endregion
		#region Toggle Header (TWEAK)

		/// <summary>
		/// False when the header has no toggle or when its toggle object is inactive, which
		/// SetHeaderToggle causes when the group reports a limit of 1.
		/// </summary>
		public bool HasHeaderToggle(int index)
		{
			var tog = this.GetHeaderToggle(index);
			if (tog == null) return false;
			else return tog.gameObject.activeSelf;
		}

		/// <summary>
		/// Matches on the header's own column, then returns the first Toggle anywhere under that
		/// header.
		/// </summary>
		public Toggle GetHeaderToggle(int index)
		{
			var header = this.GetHeaders().FirstOrDefault(e => e.TableLayout.column == index);
			if (header == null) return null;
			else
			{
				var toggle = header.GetComponentInChildren<Toggle>();
				return toggle;
			}
		}

		/// <summary>
		/// Reuses a toggle already under the header, so only the first call instantiates one;
		/// data-cell toggles join the group later through AddToggleInCell.
		/// </summary>
		public void SetHeaderToggle(int index)
		{
			var th = this.GetHeader(index);
			if (th != null)
			{
				// Find out if a toggle already exists for it. If it doesn't, then add it in.
				Toggle thToggle = th.GetComponentInChildren<Toggle>();
				if (thToggle == null)
				{
					thToggle = Instantiate(this.cellTogglePrefab);
					thToggle.isOn = false;
					th.AddToHeader(thToggle.gameObject);
				}

				// Use a toggle group to allow all the other toggles in the column to be controlled by it. Sub toggles are not interactable. Main toggle can toggle whether they are checked or not (and none are checkable until it is on).
				ToggleGroup tg = th.SecureComponent<ToggleGroup>();
				tg.SetGlobalToggle(thToggle);
				tg.SetGlobalChangePolicy(ToggleGroup.GlobalChangePolicy.OnlyActive);
				// The header toggle stays visible except when OnToggleLimitChanged reports exactly
				// 1.
				tg.OnToggleLimitChanged.AddListener(i => thToggle.gameObject.SetActive(i != 1));
				// The index is captured, so the event names the column this call was made for.
				tg.OnGlobalToggleChanged.AddListener(b => this.OnHeaderToggleClicked.Invoke(index, b));

				// The column then sorts by each cell's toggle state (a boxed bool, or null when
				// the cell has no Toggle) using BoolNullableComparer.
				this.SetCustomSorting(index, this.FindToggleInElement, new BoolNullableComparer());
			}
			else
			{
				Debug.LogWarningFormat("No header found for column index {0} so unable to make it a Toggle.", index);
			}
		}

		/// <summary>
		/// Uses the same SecureComponent call as SetHeaderToggle, so it refers to that group; a
		/// missing header throws here.
		/// </summary>
		public ToggleGroup GetColumnToggleGroup(int col)
		{
			return this.GetHeader(col).SecureComponent<ToggleGroup>();
		}

		/// <summary>
		/// Setting isOn raises the toggle's onValueChanged, so the column's ToggleGroup listeners
		/// react as if the user had clicked it.
		/// </summary>
		public void SetHeaderToggleOn(int index, bool isOn)
		{
			TableLayoutElement tle = this.childrenCache.FirstOrDefault(e => e.row == 0 && e.column == index);
			if (tle != null)
			{
				Toggle toggle = tle.GetComponentInChildren<Toggle>();
				if (toggle != null)
				{
					toggle.isOn = isOn;
				}
				else
				{
					Debug.LogWarningFormat("No Toggle in header, so unable to set it.");
				}
			}
			else
			{
				Debug.LogWarningFormat("No header found for column index {0} so unable to find its Toggle.", index);
			}
		}

		#endregion
		#region Non Table Layout Elements!?

		/// <summary>
		/// Places the toggle at data row `row`; it joins the column header's ToggleGroup only if
		/// SetHeaderToggle already ran for that column.
		/// </summary>
		public Toggle AddToggleInCell(int row, int col, bool selected = false, Action<bool> onToggleChanged = null, object tag = null)
		{
			Toggle t = Instantiate(this.cellTogglePrefab);
			this.childrenCache.Add(t.SecureComponent<TableLayoutElement>());
			t.isOn = false; // To help invoke the toggle in the case that it starts as true

			// Used to toggle multiple toggles at once
			TableHeader header = this.GetHeader(col);
			if (header != null)
			{
				ToggleGroup tg = header.GetComponent<ToggleGroup>();
				if (tg != null)
				{
					tg.AddSlaveToggle(t);
				}
			}

			// The selected state is set after joining the group so the group sees the change, but
			// before onToggleChanged is attached, so the caller's callback is not called for the
			// initial value.
			t.isOn = selected;

			if (onToggleChanged != null)
			{
				t.onValueChanged.AddListener(v => onToggleChanged(v));
			}

			this.AddTag(t.gameObject, tag);
			// row + 1 skips the header row.
			TableLayoutUtils.PlaceInCell(row + 1, col, 1, 1, t, this.table, null);
			return t;
		}

		/// <summary>
		/// Lazy query: it is re-evaluated on every enumeration and only counts data rows whose
		/// element itself carries a Toggle that is on.
		/// </summary>
		public IEnumerable<TableLayoutElement> GetToggledElements(int col)
		{
			return this.childrenCache.Where(le => le.column == col)
									 .Where(le => le.row > 0)
									 .Where(le => le.GetComponent<Toggle>() != null)
									 .Where(le => le.GetComponent<Toggle>().isOn);
		}

		/// <summary>
		/// Returns zero-based data rows in the cache's enumeration order, not sorted.
		/// </summary>
		public IEnumerable<int> GetToggledRows(int col)
		{
			return this.GetToggledElements(col).Select(le => le.row - 1);
		}

		/// <summary>
		/// Toggled elements without a tag are skipped, so untagged rows never appear in the result.
		/// </summary>
		public IEnumerable<object> GetToggledTags(int col)
		{
			return this.GetToggledElements(col).Select(le => le.GetComponent<TableViewTag>())
											   .Where(tvt => tvt != null)
											   .Select(tvt => tvt.Tag);
		}

		/// <summary>
		/// A null tags list selects every tagged toggle in the column; untagged toggles are never
		/// touched, and each isOn change raises that toggle's listeners.
		/// </summary>
		public void ToggleRowsByTags<T>(int col, bool newValue, IEnumerable<T> tags) where T : class
		{
			HashSet<T> set = tags == null ? null : new HashSet<T>(tags);
			var count = 0;
			var toggles = this.childrenCache.Where(le => le.column == col)
                                            .Where(le => le.GetComponent<Toggle>() != null);
            foreach (var le in toggles)
			{
				object tag = le.GetComponent<TableViewTag>()?.Tag;
				if (tag != null && (set == null || set.Contains<object>(tag)))
				{
					le.GetComponent<Toggle>().isOn = newValue;
					count++;
				}
			}
		}

		/// <summary>
		/// Matches on Tag.Equals(tagValue) across all columns, so every data-row toggle whose tag
		/// equals the value is changed.
		/// </summary>
		public void SetToggleInteractable<T>(T tagValue, bool isInteractable)
		{
			IEnumerable<TableLayoutElement> toggles = this.childrenCache.Where(le => le.row > 0)
																		.Where(le => le.GetComponent<Toggle>() != null)
																		.Where(le => le.GetComponent<TableViewTag>() != null && le.GetComponent<TableViewTag>().Tag.Equals(tagValue));

			foreach (TableLayoutElement le in toggles)
			{
				le.GetComponent<Toggle>().interactable = isInteractable;
			}
		}

		#endregion
		#region Table Structure

		/// <summary>
		/// One past the highest column any element reaches; with an empty cache LINQ's Max throws.
		/// </summary>
		public int Columns { get { return this.childrenCache.Max(tle => tle.column + tle.columnSpan); } }

		/// <summary>
		/// The highest raw row in use, which equals the number of data rows because the header is
		/// row 0; for data in raw rows 1 to 5 this is 5, and 0 for an empty cache.
		/// </summary>
		public int Rows { get { return this.PrivateGetLastRow(); } }

		/// <summary>
		/// Zero-based index of the last data row: with raw rows 1 to 5 this returns 4.
		/// </summary>
		public int GetLastRow()
		{
			return this.PrivateGetLastRow() - 1;
		}

		/// <summary>
		/// Zero-based index of the first gap: with raw rows 1, 2 and 4 used it returns 2.
		/// </summary>
		public int GetEmptyRow()
		{
			return this.PrivateGetEmptyRow() - 1;
		}

		public void SetMinColumnWidth(int col, float value)
		{
			this.table.SetMinWidth(col, value, false);
		}

		public void SetColumnWeak(int col)
		{
			this.table.SetColumnWeak(col);
		}

		/// <summary>
		/// Removes every element not in row 0 from the main table, keeping the headers.
		/// </summary>
		public void Clear()
		{
			this.Clear(p => p.row != 0);
		}

		public void Clear(Func<TableLayoutElement, bool> selector)
		{
			this.Clear(selector, this.table);
		}

		#endregion
		#region Table Layout

		/// <summary>
		/// row is zero-based; the shift targets the raw table row.
		/// </summary>
		public void InsertEmptyRow(int row)
		{
			TableLayoutUtils.InsertEmptyRow(row + 1, this.table);
		}

		/// <summary>
		/// A negative row is ignored, so DeleteRow(tag) with an unknown tag (row -1) does nothing;
		/// cached elements are removed first, then TableLayoutUtils removes the row.
		/// </summary>
		public void DeleteRow(int row)
		{
			if (row < 0) return;
			this.Clear(l => l.row == row + 1);
			TableLayoutUtils.DestroyRow(row + 1, this.table);
		}

		public void DeleteRow(object tag)
		{
			this.DeleteRow(this.GetRowOfTag(tag));
		}

		/// <summary>
		/// Only elements in the cache are destroyed; any other object is left alone.
		/// </summary>
		public void DeleteElement(GameObject go)
		{
			var le = this.childrenCache.FirstOrDefault(e => e.gameObject == go);
			if (le != null)
			{
				DestroyImmediate(go);
				this.childrenCache.Remove(le);
			}
		}

		/// <summary>
		/// Elements without a tag are skipped, and element order follows the cache.
		/// </summary>
		public IEnumerable<object> GetTags(int col)
		{
			return this.GetElementsInColumn(col).Select(t => t.GetComponent<TableViewTag>())
												.Where(t => t != null)
												.Select(t => t.Tag);
		}

		/// <summary>
		/// Returns the zero-based row of the first cached element whose tag equals the argument, or
		/// -1 when none does.
		/// </summary>
		public int GetRowOfTag(object tag)
		{
			GameObject go = this.GetElementWithTag(tag);
			if (go == null || go.GetComponent<TableLayoutElement>() == null) return -1;
			else
			{
				TableLayoutElement tle = go.GetComponent<TableLayoutElement>();
				return tle.row-1;
			}
		}

		/// <summary>
		/// The first tag of type T among the row's elements wins; default(T) when none matches.
		/// </summary>
		public T GetTagOfRow<T>(int row)
		{
			foreach (GameObject go in this.GetElementsInRow(row))
			{
				TableViewTag tvt = go.GetComponent<TableViewTag>();
				if (tvt != null && tvt.Tag is T)
				{
					return (T) tvt.Tag;
				}
			}
			return default(T);
		}

		/// <summary>
		/// When several elements share an equal tag, which one is returned depends on the cache's
		/// enumeration order.
		/// </summary>
		public GameObject GetElementWithTag(object tag)
		{
			TableViewTag tvt = this.childrenCache.Select(t => t.GetComponent<TableViewTag>())
										   .Where(t => t != null)
										   .Where(t => t.Tag.Equals(tag))
										   .FirstOrDefault();
			if (tvt != null)
			{
				return tvt.gameObject;
			}
			return null;
		}

		/// <summary>
		/// Elements are filtered by tag type before the cast, so the predicate only ever sees T
		/// values.
		/// </summary>
		public IEnumerable<GameObject> GetElementsWithTag<T>(Predicate<T> predicate)
		{
			IEnumerable<TableViewTag> tvts = this.childrenCache.Select(t => t.GetComponent<TableViewTag>())
																.Where(t => t != null)
																.Where(t => t.Tag is T);
			return tvts.Where(t => predicate((T) t.Tag)).Select(t => t.gameObject);
		}

		/// <summary>
		/// row is zero-based; ContainsRow is tested against the raw row, so multi-row elements
		/// count in each row they span.
		/// </summary>
		public IEnumerable<GameObject> GetElementsInRow(int row)
		{
			return this.GetElements(tle => tle.ContainsRow(row + 1)).Select(tle => tle.gameObject);
		}

		public IEnumerable<T> GetElementsInRow<T>(int row)
		{
			return this.GetElementsInRow(row).Select(g => g.GetComponent<T>()).Where(t => t != null);
		}

		public IEnumerable<GameObject> GetElementsInColumn(int col)
		{
			return this.GetElements(tle => tle.ContainsColumn(col)).Select(tle => tle.gameObject);
		}

		public IEnumerable<T> GetElementsInColumn<T>(int col)
		{
			return this.GetElementsInColumn(col).Select(g => g.GetComponent<T>()).Where(t => t != null);
		}

		/// <summary>
		/// The sort key comes from the element's tag through selectorFromTag; with no comparer the
		/// keys are ordered by their own IComparable implementation.
		/// </summary>
		public void SetCustomSortingByTag<T>(int column, Func<T, IComparable> selectorFromTag) // Not sure whether to use these or a normal sort, but if it's numbers, it requires int.Parse(string) style stuff, so this allows to avoid that through the tag
		{
			this.SetCustomSorting(column, tle => selectorFromTag((T)tle.GetComponent<TableViewTag>().Tag));
		}

		/// <summary>
		/// Uses the tag itself as the sort key; rows whose tag is missing or not IComparable get a
		/// null key and end up after all keyed rows.
		/// </summary>
		public void SetCustomSortingByTag(int column)
		{
			this.SetCustomSorting(column, this.GetComparable);
		}

		/// <summary>
		/// Null results here make Resort treat the row as empty rather than fail.
		/// </summary>
		private IComparable GetComparable(TableLayoutElement tle)
		{
			if (tle != null)
			{
				TableViewTag tag = tle.GetComponent<TableViewTag>();
				if (tag != null && tag.Tag is IComparable)
				{
					return tag.Tag as IComparable;
				}
				else
				{
					Debug.LogWarningFormat("Unable to find Comparable as tag of table element: {0}. tag = {1}", tle.gameObject.name, tag == null ? "null" : tag.ToString());
					return null;
				}
			}
			else
			{
				Debug.LogWarningFormat("No element found in sorting cell of table");
				return null;
			}
		}

		public void SetCustomSorting(int column, Func<TableLayoutElement, IComparable> selector)
		{
			this.SetCustomSorting(column, selector, null);
		}

		/// <summary>
		/// Replaces any earlier setting for the column; a null comparator makes LINQ use the
		/// default comparer for the keys.
		/// </summary>
		public void SetCustomSorting(int column, Func<TableLayoutElement, IComparable> selector, IComparer<IComparable> comparator)
		{
			this.columnTypes[column] = Tuple.Create(selector, comparator);
		}

		#endregion
		#region Table Ordering

		/// <summary>
		/// Always queues a header width update, because showing or hiding the sort arrows changes
		/// how much room each header needs.
		/// </summary>
		public void SetHeadersSortable(bool isClickable)
		{
			var headers = this.GetHeaders();

			this.toDoAfterStarted.Add(this.UpdateHeaderMinWidths);

			if (isClickable)
			{
				// Turning sorting on sets the order to column 0 descending without reordering
				// rows; Resort or a header click applies it.
				this.curOrder = this.GetDefaultOrder();

				for (int i = 0; i < headers.Count; i++)
				{
					// Headers with an empty label get no sorting button or click handler.
					if (string.IsNullOrEmpty(headers[i].GetLabel().text))
					{

					}
					else
					{
						var headerColumn = headers[i].TableLayout.column;

						ImageButton ib = headers[i].GetSortingButton();

						if (ib != null)
						{
							// Make an ImageButton for sorting and attach this object's OnSorted event to it
							ib.gameObject.SetActive(isClickable);
							ib.ShowImage(false);

							// A click on the arrow image is forwarded to the label's Button, whose
							// listener sorts by the captured column, so both targets sort the same
							// way.
							Button btn = headers[i].GetLabel().GetComponent<Button>();
							if (btn != null)
							{
								ib.onClick.AddListener(btn.onClick.Invoke);
								btn.enabled = true;
								btn.onClick.AddListener(() => this.OnHeaderClicked(headerColumn));
							}
						}
						else
						{
							Debug.LogWarningFormat("SetHeadersOrderable not available without an ImageButton component on headerPrefab");
						}
					}
				}
			}
			else
			{
				// With curOrder null, Resort does nothing and UpdateHeaderMinWidth strips the
				// arrow width from each header.
				this.curOrder = null;

				foreach (TableHeader th in headers)
				{
					ImageButton ib = th.GetSortingButton();
					// Like the sortable branch, this tolerates a header without a sorting
					// ImageButton.
					if (ib != null)
					{
						ib.gameObject.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// Returns a copy; sorting must be on, since a null curOrder throws here.
		/// </summary>
		public Tuple<int, bool> GetCurrentSorting()
		{
			return new Tuple<int, bool>(this.curOrder.Item1, this.curOrder.Item2);
		}

		public Tuple<int, bool> GetCurrentSecondarySorting()
		{
			if (this.prevOrder == null)
			{
				return null;
			}
			else return new Tuple<int, bool>(this.prevOrder.Item1, this.prevOrder.Item2);
		}

		/// <summary>
		/// Sets the secondary column as primary first, so the next call sees a different column and
		/// moves it into prevOrder: SortByColumn(2, true, 0, false) ends with prevOrder (0, false)
		/// and curOrder (2, true).
		/// </summary>
		public void SortByColumn(int col, bool asc, int thenByCol, bool thenAsc)
		{
			this.curOrder = new Tuple<int, bool>(thenByCol, thenAsc);

			this.SortByColumn(col, asc);
		}

		/// <summary>
		/// Re-sorting the current column only changes direction and keeps the existing secondary
		/// order.
		/// </summary>
		public void SortByColumn(int col, bool asc)
		{
			// The current column which we use for prevOrder is one that isn't curOrder.
			if (col != this.GetCurOrderCol())
			{
				this.prevOrder = this.curOrder;
			}

			this.curOrder = new Tuple<int, bool>(col, asc);

			this.Resort();
		}

		/// <summary>
		/// Reorders data rows by rewriting each element's row number instead of moving objects,
		/// then marks the table for relayout.
		/// </summary>
		public void Resort()
		{
			if (this.curOrder != null)
			{
				this.OnSort.Invoke(this.curOrder.Item1, this.curOrder.Item2); // Call on sort, usually just to update what the visual arrow at the top looks like

				Dictionary<int, int> newIndexMap = new Dictionary<int, int>();

				//Get by 1 rowspan (for now, cannot order if it's not 1 to avoid accidentally losing a row in a rowspan) and given it doesn't have arbitrary sorting/ using row 0 as the header
				var inRow = from t in this.childrenCache
							where t.row > 0 && t.rowSpan == 1 && !t.ignoreSorting
							group t by t.row;

				var mapper = this.GetColumnMapper(this.curOrder.Item1);

				Tuple<Func<TableLayoutElement, IComparable>, IComparer<IComparable>> secondMapper = null;

				if (this.prevOrder != null)
				{
					secondMapper = this.GetColumnMapper(this.prevOrder.Item1);
				}

				// Each row becomes (raw row, primary key from the element at the current column,
				// secondary key from the element at the previous column).
				List<JsonTuple3<int, IComparable, IComparable>> mapped = this.GetComparableElements(inRow, this.GetCurOrderCol(), mapper.Item1,
																									this.GetPrevOrderCol(), secondMapper == null ? null : secondMapper.Item1).ToList();

				// Rows whose primary key is null are left out of the ordering here and added after
				// all keyed rows.
				var items = this.OrderByFirstPriority(mapped, mapper.Item2);
				var finalOrdering = this.ThenOrderBySecondPriority(items, secondMapper == null ? null : secondMapper.Item2);

				//Map each starting index to an ending index (displaying row #s)
				for (int i = 0; i < finalOrdering.Count; i++)
				{
					// Example ascending: raw rows 1, 2, 3 with keys "b", "a" and null give
					// ordering [2, 1], so row 2 becomes 1 and row 1 becomes 2.
					newIndexMap[finalOrdering[i].First] = i + 1; // + 1 due to the header row which doesn't sort
				}

				// Add the empty rows after all non empty ones
				var emptyRows = from e in mapped
								where e.Second == null
								select e;
				foreach (var empEl in emptyRows)
				{
					// Continuing the example, the empty row 3 gets Count + 1 = 3, so empty rows
					// keep their relative order at the bottom.
					newIndexMap[empEl.First] = newIndexMap.Count + 1;
				}

				// Assign the end results from the dictionary
                foreach (TableLayoutElement tle in this.childrenCache.Where(p => p.row > 0))
                {
                    // Elements in rows missing from the map, such as rows made only of multi-row
                    // or ignoreSorting elements, keep their row number.
                    int currentRow = tle.row;
                    if (newIndexMap.ContainsKey(currentRow))
                    {
                        tle.row = newIndexMap[tle.row];
                    }
                    else
                    {

                    }
                }

				// Rows are renumbered in place, so the table must be told to lay out again.
				this.table.MarkChanged();
				this.ResetScroll();

				// Fix the visual arrows on the headers as well for ascending / descending
				var headers = this.GetHeaders();
				for (int i = 0; i < headers.Count; i++)
				{
					ImageButton arrow = headers[i].GetSortingButton();
					if (arrow != null)
					{
						// Compares the list position with the sort column; GetHeaders is ordered
						// by column, so these agree when headers fill columns 0..n-1 without gaps.
						if (i == this.curOrder.Item1)
						{
							arrow.ShowImage(true);
							arrow.SetState(this.curOrder.Item2 ? "asc" : "desc");
						}
						else
						{
							arrow.ShowImage(false);
						}
					}
				}
			}
		}
		#endregion
		#region Search & Active Rows

		/// <summary>
		/// Searches the table and returns matching rows.
		/// </summary>
		/// <param name="query">The query to look for.</param>
		/// <returns>Returns the rows which match.</returns>
		public IEnumerable<int> SearchTable(string query)
		{
			// Matching is a case-insensitive substring test on lowercased text, so an empty query
			// matches every text cell.
			query = query.ToLower();

			var validRows = new HashSet<int>();
			foreach (TableLayoutElement prefs in this.childrenCache)
			{
				if (prefs.row == 0)
				{
					continue;
				}
				GameObject obj = prefs.gameObject;
				// Only text or input components on the element itself are searched; a button's
				// child label and dropdown captions are not.
				if (obj.GetComponent<TMP_Text>() != null)
				{
					this.CheckAndAdd(obj.GetComponent<TMP_Text>().text, query, prefs, validRows);
				}
				else if (obj.GetComponent<TMP_InputField>() != null)
				{
					this.CheckAndAdd(obj.GetComponent<TMP_InputField>().text, query, prefs, validRows);
				}
			}

			// The result is a set of zero-based rows with no guaranteed order, unlike the generic
			// overload.
			return validRows;
		}

		/// <summary>
		/// Deeply searches the table of anything that has the generic type T representing an element's tag and returns matching rows.
		/// </summary>
		/// <param name="tagPredicate">A predicate used to find which TableLayoutElements have valid tags</param>
		/// <returns>The rows which match.</returns>
		public IEnumerable<int> SearchTable<T>(Func<T, bool> tagPredicate)
		{
			var validRows = new HashSet<int>();
			foreach (TableLayoutElement prefs in this.childrenCache)
			{
				if (prefs.row == 0)
				{
					continue;
				}
				TableViewTag tag = prefs.GetComponent<TableViewTag>();
				if (tag != null && tag.Tag is T)
				{
					if (tagPredicate((T)tag.Tag))
					{
						// An element spanning several rows adds every row it covers.
						validRows.AddRange(this.GetRowsOfElement(prefs));
					}
				}
			}

			// Unlike the text search, these rows come back sorted ascending.
			return validRows.OrderBy(r => r);
		}

		/// <summary>
		/// Searches the table for the query, activates the matching rows and deactivates the others.
		/// </summary>
		/// <param name="query">The string query to look for in the table.</param>
		/// <returns>The rows which match.</returns>
		public IEnumerable<int> SearchAndActivate(string query)
		{
			// Returns valid rows
			IEnumerable<int> valid;

			// A null or empty query shows every row instead of searching.
			if (query != null && query.Length > 0) // Query sent
			{
				valid = this.SearchTable(query);
				this.SetRowsActive(valid);
			}
			else // Cleared
			{
				this.SetAllRowsActive();
				valid = PrimitiveUtils.Range(0, this.Rows);
			}

			// Hiding rows shrinks the content, so the scroll position is clamped afterwards.
			this.EnsureScrollValid();

			return valid;
		}

        /// <summary>   
        /// Deeply searches the table of anything that has the generic type T representing an element's tag, activates the matching rows and returns them.
        /// </summary>
        /// <param name="tagPredicate">A predicate used to find which TableLayoutElements have valid tags</param>
        /// <returns>Returns the rows of found elements.</returns>
        public IEnumerable<int> SearchAndActivate<T>(Func<T, bool> tagPredicate)
		{
			IEnumerable<int> valid;
			if (tagPredicate != null)
			{
				valid = this.SearchTable(tagPredicate);
				this.SetRowsActive(valid);
			}
			else
			{
				this.SetAllRowsActive();
				valid = PrimitiveUtils.Range(0, this.Rows);
			}

			this.EnsureScrollValid();

			return valid;
		}

		/// <summary>
		/// Every element covering the row is switched, so hiding one row also hides any element
		/// spanning into it from other rows.
		/// </summary>
		public void SetRowActive(int row, bool isActive)
		{
			if (row < 0) return;
			row += 1; // So the header row doesn't count.
			foreach (TableLayoutElement tle in this.childrenCache.Where(p => p.ContainsRow(row)))
			{
				tle.gameObject.SetActive(isActive);
			}
			this.lastTableHit = new [] { -1, -1 }; // Forces a table hit update
		}

		/// <summary>
		/// The table object is inactive during the loop and reactivated at the end.
		/// </summary>
		public void SetRowsActive(IEnumerable<int> toBeActive)
		{
			// Will be called multiple times, so better to turn off the table while doing it. This is still pretty slow for large sets
			this.table.gameObject.SetActive(false);
			// The row count is taken once; toBeActive is probed once per row, which is cheap for
			// the HashSet from SearchTable but re-runs a deferred query each time.
			var rowCount = this.Rows;
            for (var row = 0; row < rowCount; row++)
            {
                this.SetRowActive(row, toBeActive.Contains(row));
            }
            this.table.gameObject.SetActive(true);
		}

		public void SetAllRowsActive()
		{
            // Passes every zero-based row from 0 up to the data row count.
            var rows = this.Rows;
            this.SetRowsActive(Enumerable.Range(0, rows));
		}

		public void SetRowActive(object tag, bool isActive)
		{
			this.SetRowActive(this.GetRowOfTag(tag), isActive);
		}
		#endregion

		#region Fill Rows and Cells

		public int WriteToEmptyRow(Action onClick, object tag, bool createBlanks, params string[] texts)
		{
			// Fills the first gap: with raw rows 1, 2 and 4 used it writes zero-based row 2, which
			// lands in raw row 3.
			int row = this.PrivateGetEmptyRow() - 1; // Include header row offset in the method
			this.WriteToRow(row, onClick, tag, createBlanks, texts);
			return row;
		}

		public int WriteToNewRow(Action onClick, bool createBlanks, params string[] texts)
		{
			return this.WriteToNewRow(onClick, null, createBlanks, texts);
		}

		public int WriteToNewRow(Action onClick, object tag, bool createBlanks, params string[] texts)
		{
			// The highest raw row is used as a zero-based row, which lands one below the last row:
			// last raw row 5 writes raw row 6, and a table with only headers writes raw row 1.
			int row = this.PrivateGetLastRow();
			this.WriteToRow(row, onClick, tag, createBlanks, texts);
			return row;
		}

		public IEnumerable<TMP_Text> WriteToRow(int row, Action onClick, bool createBlanks, params string[] texts)
		{
			return this.WriteToRow(row, onClick, null, createBlanks, texts);
		}

		public IEnumerable<TMP_Text> WriteToRow(int row, Action onClick, object tag, bool createBlanks, params string[] texts)
		{
			List<TMP_Text> result = new List<TMP_Text>();
			// One result slot per text, with null where a blank was skipped, so list indices match
			// column indices.
			for (int i = 0; i < texts.Length; i++)
			{
				if (createBlanks || !string.IsNullOrEmpty(texts[i]))
				{
					TMP_Text t = this.WriteInCell(row, i, texts[i], onClick, tag);
					result.Add(t);
				}
				else
				{
					result.Add(null);
				}
			}

			return result;
		}

		public TMP_Text WriteInCell(int row, int col, string text, Action onClick = null, object tag = null)
		{
			return this.WriteInCell(row, col, 1, 1, text, onClick, tag);
		}

		public TMP_Text WriteInCell(int row, int col, int rowSpan, int colSpan, string text, Action onClick = null, object tag = null)
		{
			// A null text is written as an empty cell.
			if (text == null) text = string.Empty;
			TMP_Text tmp = TableLayoutUtils.WriteToCellPrefab(row + 1 /*incl header row*/, col, rowSpan, colSpan, text, this.cellTextPrefab, this.table, onClick);
			this.childrenCache.Add(tmp.GetComponent<TableLayoutElement>());
			this.AddTag(tmp.gameObject, tag);
			return tmp;
		}

		public GameObject AddInCell(int row, int col, GameObject go, object tag = null)
		{
			return this.AddInCell(row, col, 1, 1, go, tag);
		}

		public GameObject AddInCell(int row, int col, int rowSpan, int colSpan, GameObject go, object tag = null)
		{
			if (go == null)
			{
				return null;
			}
			// Sets the layout coordinates directly and parents the object to the table, unlike the
			// other Add methods that go through TableLayoutUtils; a null object returns null and
			// changes nothing.
			TableLayoutElement tle = go.SecureComponent<TableLayoutElement>();
			tle.row = row + 1;
			tle.column = col;
			tle.rowSpan = rowSpan;
			tle.columnSpan = colSpan;
			this.childrenCache.Add(tle);
			go.transform.SetParent(this.table.transform, false);
			this.AddTag(go, tag);
			return go;
		}

		public TMP_InputField AddInputInCell(int row, int col, string text, string placeholder = null, bool autoResize = true, Action<string> onChanged = null, Action onSubmit = null, object tag = null)
		{
			var input = Instantiate(this.cellInputPrefab);
			this.childrenCache.Add(input.GetComponent<TableLayoutElement>());

			if (onChanged != null)
			{
				input.onValueChanged.AddListener(onChanged.Invoke);
			}
			if (onSubmit != null)
			{
				input.onEndEdit.AddListener(s => onSubmit());
			}

			input.SetPlaceholder(placeholder);
			input.SetText(text);
			this.AddTag(input.gameObject, tag);

			// The preferred width follows the text on every change, and the first measurement for
			// the initial text is deferred to the next frame.
			if (autoResize)
			{
				input.onValueChanged.AddListener((s) => this.UpdateInputPrefWidth(s, input));
				this.StartNextFrame(() => this.UpdateInputPrefWidth(text, input));
			}

			TableLayoutUtils.PlaceInCell(row + 1, col, 1, 1, input, this.table, null);

			return input;
		}

		public TMP_Dropdown AddDropdownInCell(int row, int col, Enum selected, Action<string> onSelectionChanged = null, object tag = null)
		{
			// The options are the enum's names from Enum.GetNames, and the selection is the
			// position of selected's name among them.
			string[] ops = Enum.GetNames(selected.GetType());
			int index = ops.IndexOf(s => s.Equals(Enum.GetName(selected.GetType(), selected)));

			return this.AddDropdownInCell(row, col, ops, index, onSelectionChanged, tag);
		}

		public TMP_Dropdown AddDropdownInCell(int row, int col, string[] options, int selected = 0, Action<string> onSelectionChanged = null, object tag = null)
		{
			var dd = Instantiate(this.cellDDPrefab);
			this.childrenCache.Add(dd.GetComponent<TableLayoutElement>());

			dd.SetOptions(options, true);
			// The value is set before onSelectionChanged is attached, so the caller is not
			// notified of the initial selection, and the width listener below only runs on later
			// changes.
			dd.value = selected;

			if (onSelectionChanged != null)
			{
				dd.onValueChanged.AddListener((i) => onSelectionChanged(dd.options[i].text));
			}

			this.AddTag(dd.gameObject, tag);
			dd.onValueChanged.AddListener((i) => this.UpdateDDPrefWidth(dd, i));

			TableLayoutUtils.PlaceInCell(row + 1, col, 1, 1, dd, this.table, null);

			return dd;
		}

		public Button AddButtonInCell(int row, int col, string text, Action onClick, object tag = null)
		{
			return this.AddButtonInCell(row, col, 1, 1, text, onClick, tag);
		}

		public Button AddButtonInCell(int row, int col, int rowSpan, int colSpan, string text, Action onClick, object tag = null)
		{
			var btn = Instantiate(this.cellButtonPrefab);
			this.childrenCache.Add(btn.SecureComponent<TableLayoutElement>());

			// The caption is the first TMP_Text under the button.
			btn.GetComponentInChildren<TMP_Text>().text = text;
			if (onClick != null)
			{
				btn.onClick.AddListener(onClick.Invoke);
			}

			this.AddTag(btn.gameObject, tag);
			TableLayoutUtils.PlaceInCell(row + 1, col, rowSpan, colSpan, btn, this.table, null);
			return btn;
		}

		public Image AddImageInCell(int row, int col, int rowSpan, int colSpan, string resourcesPath, Action onClick = null, object tag = null)
		{
			Sprite sp = Resources.Load<Sprite>(resourcesPath);
			// A missing sprite only logs a warning; the cell is still created with a null sprite.
			if (sp == null)
			{
				Debug.LogWarningFormat("Unable to load Sprite for Image in TableView with resourcesPath: \"{0}\"", resourcesPath);
			}

			return this.AddImageInCell(row, col, rowSpan, colSpan, sp, onClick, tag);
		}

		public Image AddImageInCell(int row, int col, int rowSpan, int colSpan, Sprite sprite, Action onClick = null, object tag = null)
		{
			GameObject go = new GameObject("TableImage");
			Image i = go.SecureComponent<Image>();
			TableLayoutElement tle = go.SecureComponent<TableLayoutElement>();
			this.childrenCache.Add(tle);

			i.SetSprite(sprite, true);
			i.preserveAspect = true;
			tle.horizontalAlignment = TableLayoutElement.HorizontalAlignment.Center;
			tle.verticalAlignment = TableLayoutElement.VerticalAlignment.Center;
			tle.ignoreSizePreferences = true; // Since the size is set above, otherwise SetSprite is vestigial!
			if (onClick != null)
			{
				go.SecureComponent<Button>().onClick.AddListener(onClick.Invoke);
			}

			this.AddTag(go, tag);
			TableLayoutUtils.PlaceInCell(row + 1, col, rowSpan, colSpan, i, this.table, null);
			return i;
		}
		#endregion

		#region Helper Methods (Private)

        // Secondary order follows the direction of prevOrder, applied after the first priority ordering.
        private List<JsonTuple3<int, IComparable, IComparable>> ThenOrderBySecondPriority(IOrderedEnumerable<JsonTuple3<int, IComparable, IComparable>> firstOrdering, IComparer<IComparable> comparator)
        {
            // Without a previous order the first ordering is returned unchanged, so ties keep the
            // order in which rows were grouped.
            if (this.prevOrder != null)
            {
                if (this.prevOrder.Item2) // ASC
                {
                    if (comparator != null)
                    {
                        return firstOrdering.ThenBy(t => t.Third, comparator).ToList();
                    }
                    else return firstOrdering.ThenBy(t => t.Third).ToList();
                }
                else // DESC
                { 
                    if (comparator != null)
                    {
                        return firstOrdering.ThenByDescending(t => t.Third, comparator).ToList();
                    }
                    else return firstOrdering.ThenByDescending(t => t.Third).ToList();
                }
            }
            else return firstOrdering.ToList();
        }

        /// <summary>
        /// Rows without a primary key are filtered out here; Resort appends them after the sorted
        /// rows.
        /// </summary>
        private IOrderedEnumerable<JsonTuple3<int, IComparable, IComparable>> OrderByFirstPriority(
            IEnumerable<JsonTuple3<int, IComparable, IComparable>> mapped, IComparer<IComparable> comparator)
        {
            // Get the funcs (map), comaprators, and ordering
            if (this.IsCurOrderAsc())
            {
                if (comparator != null)
                {
                    return mapped.Where(t => t.Second != null).OrderBy(t => t.Second, comparator);
                }
                else return mapped.Where(t => t.Second != null).OrderBy(t => t.Second); /* OrderBy here solves table being unsorted when adjectives and adverbs are hidden etc.*/
            }
            else // Desc
            {
                if (comparator != null)
                {
                    return mapped.Where(t => t.Second != null).OrderByDescending(t => t.Second, comparator);
                }
                else return mapped.Where(t => t.Second != null).OrderByDescending(t => t.Second);
            }
        }

		private IEnumerable<JsonTuple3<int, IComparable, IComparable>> GetComparableElements(IEnumerable<IGrouping<int, TableLayoutElement>> inRow, int col, Func<TableLayoutElement, IComparable> selector, int thenCol, Func<TableLayoutElement, IComparable> secondSelector)
		{
			// Keys come from the first element of the row whose column is exactly col, so an
			// element spanning into col from an earlier column is not used; when none matches, the
			// selector receives null.
			return from g in inRow
				   select new JsonTuple3<int, IComparable, IComparable>(g.Key, selector(g.FirstOrDefault(e => e.column == col)), secondSelector == null ? null : secondSelector(g.FirstOrDefault(e => e.column == thenCol)));
		}

		private Tuple<Func<TableLayoutElement, IComparable>, IComparer<IComparable>> GetColumnMapper(int col)
		{
			// The type of this column... Text/ Toggle/ Numeric/ etc
			var result = new Tuple<Func<TableLayoutElement, IComparable >, IComparer<IComparable>>(this.FindTextInElement, new AdvancedTextComparer()); // Defaults
			if (this.columnTypes.ContainsKey(col))
			{
				result = this.columnTypes[col];
			}
			return result;
		}

		private IComparable FindToggleInElement(TableLayoutElement element)
		{
			if (element == null)
			{
				return null;
			}

			Toggle t = element.GetComponent<Toggle>();
			if (t != null)
			{
				// The bool is boxed and returned as the IComparable key.
				return t.isOn;
			}
			return null;
		}

		private IComparable FindTextInElement(TableLayoutElement element)
		{
			if (element == null)
			{
				return null;
			}
			
			TMP_Text t = element.GetComponent<TMP_Text>();
			if (t != null)
			{
				// Only a TMP_Text on the element itself counts; a text in a child object yields
				// null.
				return t.text;
			}
			return null;
		}

		/// <summary>
		/// Forwards table relayouts to the LayoutGroup on this view's parent, if any, so the
		/// surrounding layout picks up the new size.
		/// </summary>
		private void OnTableRelayouted()
		{
			if (!this.hasCalledRelayout)
			{
				/// Since this can be called many times a frame due to dirtiness, but only needs to be called onece per table relayout/ per frame.
				this.hasCalledRelayout = true;

				var lg = this.transform.parent.gameObject.GetSubclassComponent<LayoutGroup>();
				if (lg != null)
				{
					lg.ForceLayout();
				}
			}
		}

		private void CheckAndAdd(string text, string query, TableLayoutElement prefs, HashSet<int> rows)
		{
			// query arrives already lowercased from SearchTable, so only the cell text is lowered
			// here.
			if (text.ToLower().Contains(query))
			{
				rows.AddRange(this.GetRowsOfElement(prefs));
			}
		}

		private IEnumerable<int> GetRowsOfElement(TableLayoutElement te)
		{
			// The arguments are the first and last zero-based data rows the element covers: raw
			// row 3 with rowSpan 2 gives 2 and 3.
			return PrimitiveUtils.Range(te.row - 1 /*header row*/, te.row + te.rowSpan - 2);
		}

		private bool IsDescendantOrAncestor(GameObject obj)
		{
			// Walks all of the table's descendants and ancestors on each call, which Update does
			// every frame while the pointer is over UI.
			return this.table.transform.GetDescendants().Any(t => t.gameObject == obj) || this.table.transform.GetAncestors(false).Any(t => t.gameObject == obj);
		}

		private void Clear(Func<TableLayoutElement, bool> selector, TableLayoutGroup chosenTable)
		{
			// Only the table's direct children are visited; children without a TableLayoutElement
			// are deleted too unless their LayoutElement has ignoreLayout set.
			this.Start(); // Likely being edited during awake, in which case it won't be Started, which is probably where this is called from.
			List<GameObject> toDel = new List<GameObject>();
			foreach (Transform tr in chosenTable.transform)
			{
				TableLayoutElement tle = tr.GetComponent<TableLayoutElement>();
				if (tle == null || selector(tle))
				{
					LayoutElement le = tr.GetComponent<LayoutElement>();
					if (le == null || !le.ignoreLayout)
					{
						this.childrenCache.Remove(tle);
						toDel.Add(tr.gameObject); 
					}
					else
					{
						// Ignored by table layout
					}
				}
				else
				{
					// Not selected to remove
				}
			}
			// Objects are collected first and destroyed after the loop, so the transform being
			// enumerated is not changed during enumeration.
			toDel.ForEach(go => DestroyImmediate(go));
		}

        private IEnumerable<TableLayoutElement> GetElements(Func<TableLayoutElement, bool> selector)
        {
            return this.childrenCache.Where(selector);
        }

		private void ClearHeader()
		{
			// headerTable is restored by calling Awake again before clearing, so Awake's lookups
			// must stay repeatable.
			if (this.headerTable == null) this.Awake(); // For some reason it's still null if the header prefab is not bound until later
			this.Clear(p => p.row == 0, this.headerTable);
		}

		/// <summary>
		/// Needs the measurer from Start, which is why it runs from the queue in Update; only
		/// headers carrying their own TMP_Text are measured.
		/// </summary>
		private void UpdateHeaderMinWidths()
		{
			this.headerMeasurer.gameObject.SetActive(true);
			var headers = this.GetHeaders().Select(p => p.GetComponent<TMP_Text>());
			foreach (TMP_Text h in headers.Where(h => h != null))
			{
				this.UpdateHeaderMinWidth(h);
			}

			this.table.MarkChanged();
            this.headerTable.MarkChanged();
			this.headerMeasurer.gameObject.SetActive(false);
		}

		private float UpdateHeaderMinWidth(TMP_Text header)
		{
			// We should already be auto adjusting for the height of the header
			LayoutElement le = header.SecureComponent<LayoutElement>();

			// Measures with the hidden measurer's label so the real header's layout does not
			// affect the result.
			var measure = this.headerMeasurer.GetLabel().MeasureText(header.text, false);
			float w = measure.LineWidth;

			// With sorting off, the arrow width is removed from the header's right margin (clamped
			// at 0) and from the width.
			if (this.curOrder == null)
			{
				var arrows = header.GetComponentInChildren<ImageButton>();
				if (arrows != null)
				{
					var rt = arrows.GetComponent<RectTransform>();
					float arrowsW = rt.Size().x;
					Vector4 m = header.margin;
					header.margin = new Vector4(m.x, m.y, Mathf.Max(0, m.z - arrowsW), m.w); /* Remove the arrows from the margins where they would be */
					w -= arrowsW;
				}
			}

			// The width is at least the measured height and the LayoutElement's min and preferred
			// heights; for example text 40 minus arrows 12 gives 28, and a height of 30 raises it
			// to 30.
			w = Mathf.Max(new[] { measure.Height, w, le == null ? 0 : le.minHeight, le == null ? 0 : le.preferredHeight });

			// Empty headers get no minimum width.
			if (string.IsNullOrEmpty(header.text))
			{
				w = 0;
			}

			header.GetComponent<LayoutElement>().minWidth = w;
			return w;
		}

		private float ParentPadding(MonoBehaviour mono, int axis)
		{
			RectTransform rt = mono.transform.parent.GetComponent<RectTransform>();
			switch (axis)
			{
				case 0: // Horiz
					{
						// For a stretched rect this is left inset plus right inset: offsetMin.x 5
						// and offsetMax.x -5 give 10. Any axis other than 0 or 1 returns 0.
						return rt.offsetMin.x - rt.offsetMax.x;
					}
				case 1: //Vert
					{
						return rt.offsetMin.y - rt.offsetMax.y;
					}
			}
			return 0;
		}

		private void UpdateInputPrefWidth(string newText, TMP_InputField obj)
		{
			LayoutElement le = obj.GetComponent<LayoutElement>();
			// The width is the text's line width plus the insets of the text component's parent.
			le.preferredWidth = obj.textComponent.MeasureText(newText, false).LineWidth + this.ParentPadding(obj.textComponent, 0);
		}

		private void UpdateDDPrefWidth(TMP_Dropdown dropdown, int newIndex)
		{
			RectTransform captionRect = dropdown.captionText.GetComponent<RectTransform>();
			float pad = captionRect.offsetMin.x - captionRect.offsetMax.x;

			// The width of the selected option's first line plus the caption's left and right
			// insets becomes the preferred width.
			float w = dropdown.captionText.GetTextInfo(dropdown.options[newIndex].text).lineInfo[0].maxAdvance;
			LayoutElement le = dropdown.GetComponent<LayoutElement>();
			le.preferredWidth = w + pad;
		}

		private void AddTag(GameObject obj, object tag)
		{
			// A null tag adds no TableViewTag, so untagged elements never show up in tag queries
			// or tag-based searches.
			if (tag != null)
			{
				var tvt = obj.SecureComponent<TableViewTag>();
				tvt.Tag = tag;
			}
		}

		private List<TableHeader> GetHeaders()
		{
			// Sorted by column; entries whose element Unity has already destroyed are dropped.
			return this.childrenCache.Where(p => p != null && p.row == 0).OrderBy(p => p.column).Select(tle => tle.GetComponent<TableHeader>()).ToList();
		}

		private void OnHeaderClicked(int col)
		{
			// Clicking the current column flips its direction; clicking another column starts it
			// descending, for example (2, desc) then a click on 2 gives (2, asc).
			bool asc = this.GetCurOrderCol() == col ? !this.IsCurOrderAsc() : SORT_COLUMN_DEFAULT_ASCENDING;
			this.SortByColumn(col, asc);
		}

		#region Header Ordering

		private int GetCurOrderCol()
		{
			return this.curOrder == null ? -1 : this.curOrder.Item1;
		}

		private bool IsCurOrderAsc()
		{
			// With no current order this reports true, the opposite of the default direction.
			return this.curOrder == null ? !SORT_COLUMN_DEFAULT_ASCENDING : this.curOrder.Item2;
		}

		private int GetPrevOrderCol()
		{
			return this.prevOrder == null ? -1 : this.prevOrder.Item1;
		}

		private Tuple<int, bool> GetDefaultOrder()
		{
			// Column 0, descending.
			return new Tuple<int, bool>(0, SORT_COLUMN_DEFAULT_ASCENDING);
		}

		private bool IsPrevOrderAsc()
		{
			return this.prevOrder == null ? !SORT_COLUMN_DEFAULT_ASCENDING : this.prevOrder.Item2;
		}

		#endregion

		/// <summary>
		/// Always terminates because the cache is finite; each step rescans the whole cache.
		/// </summary>
		private int PrivateGetEmptyRow()
		{
			var row = 0;
			while (true)
			{
				row++; // Start at the first row (and 1 is #actual first row, since header is 0 and virtual 0th row)
				if (!this.childrenCache.Any(c => c.row == row))
				{
					return row;
				}
			}
		}

		private int PrivateGetLastRow()
		{
			if (this.childrenCache.Count > 0)
			{
				return this.childrenCache.Max(c => c.row);
			}
			else return 0;
		}

		private int GetRow(Transform tf)
		{
			var tle = tf.GetComponent<TableLayoutElement>();
			if (tle == null) return -1;
			else return tle.row;
		}

		#endregion

		#region Inner Classes & Structs

		// Provides a way to store tags in fields of new prefab structures so that all of the Linq functions in this class can still operate on them
		public class TableViewTag : MonoBehaviour
		{
			/// <summary>
			/// Holds an arbitrary object that the tag queries compare with Equals; OnDestroy drops
			/// the reference.
			/// </summary>
			[SerializeField] public object Tag { get; set; }

			public TableViewTag(object tag)
			{
				this.Tag = tag;
			}

			public void OnDestroy()
			{
				this.Tag = null;
			}
		}

		// Used for comparisions of Strings placed in TMPro Text Components for purposes of sorting columns.
		private class AdvancedTextComparer : IComparer<IComparable>
		{
			/// <summary>
			/// Nulls sort first; when both strings parse as floats under the current culture they
			/// compare numerically, so "9" sorts before "10", otherwise they use string comparison,
			/// and then "10" sorts before "abc".
			/// </summary>
			public int Compare(IComparable first, IComparable second)
			{
				if (first == null && second == null)
				{
					return 0;
				}
				else if (first == null)
				{
					return -1;
				}
				else if (second == null)
				{
					return 1;
				}
				else
				{
					float f1, f2;
					var firstIsNumber = float.TryParse((string)first, out f1);
					var secondIsNumber = float.TryParse((string)second, out f2);

					if (firstIsNumber && secondIsNumber)
					{
						return f1.CompareTo(f2);
					}
					else return first.CompareTo(second);
				}
			}
		}

		#endregion

		/// <summary>
		/// Raised with (column, ascending) at the start of Resort, before any row moves.
		/// </summary>
		public class SortColumnEvent : UnityEvent<int, bool> { }
		public class TableHoverEvent : UnityEvent<int, int, int, int> { }
		public class HeaderToggleClickedEvent : UnityEvent<int, bool> { }
	}

}
