/*
 * Lays out child RectTransforms as a grid of rows and columns inside a Unity UI LayoutGroup. Each
 * child is placed by the row, column and spans of its TableLayoutElement; a child without one goes
 * into the first free cell. CalculateLayoutInputHorizontal does all the measuring. It rebuilds the
 * cell map, the column minimum and preferred widths and the row heights, also taking width wishes
 * from the children of other listed tables. It then shares the available width into columnWidths
 * and applies the excess-height rule. SetLayoutHorizontal and SetLayoutVertical read those lists
 * to position each child inside its spanned cells, so they rely on that input pass having run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SytaRen.Extensions;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Table
{
	using Screen = UnityEngine.Screen;
	[RequireComponent(typeof(RectTransform))]
	public partial class TableLayoutGroup : LayoutGroup, ILayoutSelfController
	{
		/// <summary>
		/// None keeps the measured row heights, GiveExcessToLastRow adds any height left over in
		/// this rect to the last row, and ResizeSelfToContent sets this rect's height to the
		/// content plus vertical padding.
		/// </summary>
		public enum HeightRule
		{
			None,
			GiveExcessToLastRow,
			ResizeSelfToContent
		}

		public RectTransform RectTransform
		{
			get
			{
				return GetComponent<RectTransform>();
			}
		}

		/// <summary>
		/// Going by the code, spacing.x is added between columns, and spacing.y is added only after
		/// rows whose height is not approximately zero.
		/// </summary>
		[Tooltip("The spacing between rows (X) and columns (Y) in pixels.")]
		[SerializeField]
		public Vector2 spacing = Vector2.zero;

		/// <summary>
		/// Width still left after all columns are served is added to this column index. A negative
		/// value instead splits it evenly over the non-weak columns.
		/// </summary>
		[Tooltip("Excess width will be given to the column. Set to -1 to reward no column.")]
		[SerializeField]
		private int remainingWidthToCol = 0;

		/// <summary>
		/// When set, every column minimum is raised to the largest column minimum before the width
		/// is shared.
		/// </summary>
		[Tooltip("Set to true to set all column to have the same width.")]
		[SerializeField]
		private bool equalizeWidthLongest = false;

		[Tooltip("The rule for handling any excess height.")]
		[SerializeField]
		private HeightRule excessHeightRule = HeightRule.None;

		[Tooltip("Listeners for the event of this table having been relayouted.")]
		[SerializeField]
		public UnityEvent onRelayouted = new UnityEvent();

		/// <summary>
		/// Children of these tables add their minimum and preferred widths to this table's columns,
		/// but never claim cells or change row heights here.
		/// </summary>
		[Tooltip("Another table whose childrens' wishes for width this table should also comply to.")]
		[SerializeField]
		private List<TableLayoutGroup> measureOtherChildrenToo = new List<TableLayoutGroup>();

		/// <summary>
		/// Copied into columnMinWidths at the start of every horizontal pass, so the table has at
		/// least this many columns.
		/// </summary>
		[Tooltip("The initially set minimum column widths. Can be expanded by elements' preferences.")]
		[SerializeField]
		public float[] minimumColWidths = new float[0];

		public partial class ArrayComparer<T> : IEqualityComparer<T[]>
		{
			/// <summary>
			/// Combines element hashes in order, so equal arrays hash alike. For {1, 2} with int
			/// hashes equal to the value: 17*23+1 = 392, then 392*23+2 = 9018.
			/// </summary>
			public int GetHashCode(T[] obj)
			{
				int hash = 17;
				for (int i = 0; i < obj.Length; i++)
				{
					hash = hash * 23 + obj[i].GetHashCode();
				}
				return hash;
			}
		}

		/// <summary>
		/// Maps a {row, column} key to the child occupying that cell. Keys are new arrays each
		/// time, so lookups rely on ArrayComparer for value equality. Rebuilt on every horizontal
		/// pass.
		/// </summary>
		private Dictionary<int[], RectTransform> cellTaken;

		/// <summary>
		/// Columns listed here get width only after all other columns have taken their share.
		/// </summary>
		private HashSet<int> weakColumns = new HashSet<int>();

		/// <summary>
		/// Per-column minimums, raised by children's minimum widths. Like the other three lists, it
		/// is recreated on every horizontal pass.
		/// </summary>
		private List<float> columnMinWidths;

		private List<float> columnPrefWidths;

		/// <summary>
		/// Final widths after sharing; read by SetLayoutHorizontal and the query methods.
		/// </summary>
		private List<float> columnWidths;

		private List<float> rowHeights;

		/// <summary>
		/// Sums row heights only, without row spacing or padding; 0 before the first pass.
		/// </summary>
		public override float preferredHeight
		{
			get
			{
				return rowHeights != null ? rowHeights.Sum() : 0f;
			}
		}

		public override float preferredWidth
		{
			get
			{
				return columnPrefWidths != null ? columnPrefWidths.Sum() : 0f;
			}
		}

		/// <summary>
		/// A width change alters the width that gets shared out, so the layout is marked dirty.
		/// Inactive objects are skipped.
		/// </summary>
		protected override void OnRectTransformDimensionsChange()
		{
			if (!gameObject.activeInHierarchy)
			{
				return;
			}

			base.OnRectTransformDimensionsChange();

			MarkChanged();
		}

		public override void CalculateLayoutInputHorizontal()
		{
			base.CalculateLayoutInputHorizontal();

			// Everything is rebuilt from scratch here; any values set through SetColumnWidths or
			// SetRowHeights are replaced.
			cellTaken = new Dictionary<int[], RectTransform>(new ArrayComparer<int>());

			columnMinWidths = minimumColWidths.ToList();
			columnPrefWidths = new List<float>();
			rowHeights = new List<float>();
			List<RectTransform> orphanedChildren = new List<RectTransform>();

			// Children with a smaller span area are measured first, so single cells set the column
			// and row sizes before wider spans only add what they still lack. A negative row or
			// column span sorts last with int.MaxValue. Children of the other tables are merged in here,
			// so their widths shape these columns as well.
			IEnumerable<RectTransform> children =
                rectChildren
                .Union(GetOthersChildren())
                .OrderBy(rt => GetCellSpan(GetCell(rt)))
                .ThenBy(rt => rt.GetSiblingIndex());
			
			foreach (RectTransform child in children)
			{
                // Inactive children are skipped, so they take no cell and add no size.
                if (child.gameObject == null || !child.gameObject.activeInHierarchy )
                {
                    continue;
                }

				LayoutElement le = child.GetComponent<LayoutElement>();
                TableLayoutElement tle = child.GetComponent<TableLayoutElement>();

                if (tle != null && (le == null || !le.ignoreLayout) && child.gameObject != null)
                {
                    if (IsMyChild(child))
                    {
                        // A negative rowSpan covers 1 + (rows measured so far) - row rows. For
                        // example, row 2 with 5 rows so far gives 4 rows, 2 through 5. Columns at
                        // the next line work the same way. Only the first child to claim a cell
                        // keeps it.
                        for (int rows = tle.rowSpan >= 0 ? tle.rowSpan : 1 + rowHeights.Count - tle.row, iRow = tle.row; iRow < tle.row + rows; iRow++)
                        {
                            for (int cols = tle.columnSpan >= 0 ? tle.columnSpan : 1 + columnMinWidths.Count - tle.column, iCol = tle.column; iCol < tle.column + cols; iCol++)
                            {
                                int[] cell = new int[] { iRow, iCol };
                                if (!cellTaken.ContainsKey(cell))
                                {
                                    cellTaken.Add(cell, child);
                                }
                            }
                        }
                    }
                    int[] c = GetCell(child);
                    if (!tle.ignoreSizePreferences)
                    {
                        if (IsMyChild(child))
                        {
                            AdjustCell(c, child);
                        }
                        else
                        {
                            // Dimension 0 means only widths are adjusted, so the other tables'
                            // children never change this table's row heights.
                            AdjustCell(c, child, 0);
                        }
                    }
                }
                else
                {
                    if (IsMyChild(child))
                    {
                        orphanedChildren.Add(child);
                    }
                }
			}

			// Children without a table element are placed only after every positioned child has
			// claimed its cells, so they fill the gaps in row-major order.
			foreach (RectTransform child in orphanedChildren)
			{
				int[] c = FirstEmptyCell();
				cellTaken.Add(new int[] { c[0], c[1] }, child);
				AdjustCell(c, child);
			}

			if (equalizeWidthLongest && columnMinWidths.Count > 0)
			{
				float max = columnMinWidths.Max();
				for (int i = 0; i < columnMinWidths.Count; i++) columnMinWidths[i] = max;
			}

			columnWidths = new List<float>();

			// Non-weak columns are served first.
			int[] stretchyColumns = PrimitiveUtils.Range(0, columnMinWidths.Count - 1).Where(i => !weakColumns.Contains(i)).ToArray();
			// Width available to columns is the rect width minus the left and right padding and
			// one spacing.x per gap. For example, width 500, padding 10 and 10, spacing 5 and 3
			// columns give 500 - 20 - 10 = 470.
			float workingWidth = rectTransform.rect.width - padding.left - padding.right - spacing.x * (columnMinWidths.Count - 1);

			// Whatever the first share leaves over becomes the working width for the weak columns.
			float excessWidthToGive = ServeColumnWidth(stretchyColumns, workingWidth);
			excessWidthToGive = ServeColumnWidth(weakColumns, excessWidthToGive);

            if (excessWidthToGive > 0) {
                if (remainingWidthToCol >= 0) {
                    columnWidths.Set(remainingWidthToCol, columnWidths.TryGet(remainingWidthToCol) + excessWidthToGive);
                }
                else {
                    // Splits evenly over stretchy columns only; weak columns get nothing more
                    // here.
                    float portion = excessWidthToGive / stretchyColumns.Length;
                    foreach (int stretchy in stretchyColumns)
                    {
                        columnWidths[stretchy] += portion;
                    }
                }
            }

			// Includes spacing.y after every non-zero row except the last.
			float totalHeight = TotalHeight(0, rowHeights.Count, rowHeights);
			float fullHeight = totalHeight + padding.top + padding.bottom;

			RectTransform rt = GetComponent<RectTransform>();

            switch (excessHeightRule) {
                case HeightRule.ResizeSelfToContent: {
                    Vector2 newSize = new Vector2(rt.sizeDelta.x, fullHeight);
                    rt.sizeDelta = newSize;
                    // The preferred height is written to a LayoutElement on this object, so a
                    // parent layout sees the new content height. The minimum width is set to zero.
                    LayoutElement le = this.SecureComponent<LayoutElement>();
                    le.preferredHeight = newSize.y;
                    le.minWidth = 0f;
                } break;
                case HeightRule.GiveExcessToLastRow: {
                    if (rowHeights.Count > 0) {
                        int lastRowIndex = rowHeights.Count -1;
                        // Only a positive gap between the rect height and the content plus padding
                        // grows the last row; a table taller than its rect is left as is.
                        float excessHeight = rt.Size().y - fullHeight;
                        if (excessHeight > 0f) {
                            rowHeights[lastRowIndex] += excessHeight;
                        }
                    }
                } break;
            }
			// else, give no excess to any row.

			onRelayouted.Invoke();
		}

		/// <summary>
		/// Row heights were already measured in the horizontal pass, which leaves nothing to do
		/// here.
		/// </summary>
		public override void CalculateLayoutInputVertical() { }

		public override void SetLayoutHorizontal()
		{
			// The driven-properties tracker is cleared only here. SetLayoutVertical adds its
			// entries afterward without clearing, so both axes stay driven.
			m_Tracker.Clear();
			foreach (RectTransform child in rectChildren)
			{
				int[] cell = GetCell(child);
				if (cell != null)
				{
					// For a cell at column 1 spanning 2, with widths [150, 200, 100] and spacing.x
					// 5, it begins at padding.left + 150 + 5. Its width is 300 plus 5 for one
					// inner gap, giving 305.
					float nonExpandedColBeginning = GetColumnBeginning(cell[1]);
					float nonExpandedColWidth = TotalWidth(cell, columnWidths);
					nonExpandedColWidth += (LastColumn(cell, columnWidths) - cell[1]) * spacing.x; // note spacing of top and bottom padding will not be calculated from here. Add it in GetColumnBeginning.
					TableLayoutElement.HorizontalAlignment horizontalAlignment = TableLayoutElement.HorizontalAlignment.Stretch;
					TableLayoutElement element = child.GetComponent<TableLayoutElement>();
					// The child's preferred width, else its minimum width, else the full span,
					// capped at the span width.
					float finalWidth = GetFinalWidth(child, nonExpandedColWidth);

					if (element != null)
					{
						horizontalAlignment = element.horizontalAlignment;
					}
					float beginning = nonExpandedColBeginning;
					float width = finalWidth;
					// Stretch fills the spanned width; the other alignments place the capped width
					// at the left, centre or right of the span.
					switch (horizontalAlignment)
					{
						case TableLayoutElement.HorizontalAlignment.Stretch:
						width = nonExpandedColWidth;
						break;
						case TableLayoutElement.HorizontalAlignment.Left:
						break;
						case TableLayoutElement.HorizontalAlignment.Center:
						beginning = nonExpandedColBeginning + (nonExpandedColWidth - finalWidth) * 0.5f;
						break;
						case TableLayoutElement.HorizontalAlignment.Right:
						beginning = nonExpandedColBeginning + nonExpandedColWidth - finalWidth;
						break;
					}
					SetChildAlongAxis(child, 0, beginning, width);
				}
			}
		}

		public override void SetLayoutVertical()
		{
			foreach (RectTransform child in rectChildren)
			{
				int[] cell = GetCell(child);
				if (cell != null)
				{
					// PosOfRow already includes spacing after non-zero rows above, so only the top
					// padding is added.
					float nonExpandedRowBeginning = padding.top + PosOfRow(cell[0]);
					// TotalHeight pads rowHeights with zero rows if the span reaches past the end,
					// so this pass can lengthen the list.
					float nonExpandedRowHeight = TotalHeight(cell, rowHeights);
					nonExpandedRowHeight += GetTotalSpacing(cell[0], cell[0] - cell[2] - 1, rowHeights);
					TableLayoutElement.VerticalAlignment verticalAlignment = TableLayoutElement.VerticalAlignment.Stretch;
					TableLayoutElement element = child.GetComponent<TableLayoutElement>();
					float finalHeight = GetFinalHeight(child, nonExpandedRowHeight);

					if (element != null)
					{
						verticalAlignment = element.verticalAlignment;
					}
					float beginning;
					float height;

					// Any alignment other than Top, Center or Bottom stretches over the full
					// spanned height.
					switch (verticalAlignment)
					{
						case TableLayoutElement.VerticalAlignment.Top:
						beginning = nonExpandedRowBeginning;
						height = finalHeight;
						break;
						case TableLayoutElement.VerticalAlignment.Center:
						beginning = nonExpandedRowBeginning + (nonExpandedRowHeight - finalHeight) * 0.5f;
						height = finalHeight;
						break;
						case TableLayoutElement.VerticalAlignment.Bottom:
						beginning = nonExpandedRowBeginning + nonExpandedRowHeight - finalHeight;
						height = finalHeight;
						break;
						default:
						beginning = nonExpandedRowBeginning;
						height = nonExpandedRowHeight;
						break;
					}
					SetChildAlongAxis(child, 1, beginning, height);
				}
			}
		}

		/// <summary>
		/// True when every child is null or marked to ignore layout.
		/// </summary>
		public bool IsEmpty()
		{
			return !rectChildren.Any(DoesNotIgnoreLayout);
		}

		public void MarkChanged()
		{
			SetDirty();
		}

		public float GetColumnWidth(int col)
		{
			return columnWidths[col];
		}

		public virtual float GetColumnBeginning(int col)
		{
			// Returns -1 before any horizontal pass. A column past the end is clamped to the
			// count, which gives the position just after the last column.
			if (columnWidths == null)
				return -1;

			if (col > columnWidths.Count()) col = columnWidths.Count();
			return padding.left + PosOfColumn(col, columnWidths) + col * spacing.x;
		}

		public int GetColumnCount()
		{
			if (columnWidths == null)
				return 1;
			return columnWidths.Count();
		}

		public List<float> GetColumnWidths()
		{
			return columnWidths;
		}

		/// <summary>
		/// Only the serialized minimums change and no dirty flag is set, so the value takes effect
		/// on the next horizontal pass. A smaller value is ignored unless overrule is true.
		/// </summary>
		public void SetMinWidth(int col, float value, bool overrule = false)
		{
			EnsureDefaultColSize(col);

			if (minimumColWidths[col] < value | overrule)
			{
				minimumColWidths[col] = value;
			}
		}

        public void SetColumnWeak(int col) {
            weakColumns.Add(col);
        }

		public int[] GetCellForPoint(Vector3 screenPos)
		{
			// Points outside the screen are rejected before the table's own rect is checked.
			if (	screenPos.x < 0 || screenPos.x >= Screen.width
				||	screenPos.y < 0 || screenPos.y >= Screen.height
			) {
				return null;
			}

			Rect guiPos = this.GetGUIPosition();
			if (!guiPos.Contains(screenPos) || rowHeights == null || rowHeights.Count == 0 || columnWidths == null || columnWidths.Count == 0)
			{
				return null;
			}
			else
			{
				int[] results = new int[] { -1, -1 };

				// Rows are scanned from the top edge downward. Each step removes the row height
				// plus spacing.y when the row above it is non-zero, and the first row whose lower
				// edge is under the point wins.
				float yCovered = guiPos.yMax;
				for (int r = 0; r < rowHeights.Count; r++)
				{
					yCovered -= rowHeights[r];
					yCovered -= GetTotalSpacing(r - 1, r, rowHeights);
					if (screenPos.y > yCovered)
					{
						results[0] = r;
						break;
					}
				}

				// Column edges are accumulated from the left edge using the column widths alone.
				float xCovered = guiPos.xMin;
				for (int c = 0; c < columnWidths.Count; c++)
				{
					xCovered += columnWidths[c];
					if (screenPos.x < xCovered)
					{
						results[1] = c;
						break;
					}
				}

				if (results[0] < 0 || results[1] < 0)
					return null;

				return results;
			}
		}

		public Vector2 GetRowSize(int row)
		{
			return new Vector2(
				columnWidths.Sum(),
				rowHeights.TryGet(row)
			);
		}

		/// <summary>
		/// Sums the heights of earlier rows and adds spacing.y for each non-zero one. For rows [20,
		/// 0, 30] with spacing 4, row 2 starts at 20 + 0 + 4 = 24.
		/// </summary>
		public float PosOfRow(int row)
		{
			float result = 0;
			for (int prevRow = 0; prevRow < row; prevRow++)
			{
				result += rowHeights.TryGet(prevRow);
			}
			result += GetTotalSpacing(0, row, rowHeights);
			return result;
		}

		public RectTransform GetInCell(int[] cell)
		{
			// Span entries are dropped because cellTaken keys hold only row and column. The map
			// exists only after a horizontal pass.
			if (cell.Length > 2) {
				cell = new int[] { cell[0], cell[1] };
			}
			if (cellTaken.ContainsKey(cell))
			{
				return cellTaken[cell];
			} else
					return null;
		}

		protected void SetColumnWidths(List<float> finalWidths)
		{
			this.columnWidths = finalWidths;
		}

		protected void SetRowHeights(List<float> finalHeights)
		{
			this.rowHeights = finalHeights;
		}

		#region helper methods

		/// <summary>
		/// Larger of the LayoutElement's minimum and preferred width, or 0 without a LayoutElement.
		/// </summary>
		private float GetLayoutWidth(RectTransform rt)
		{
			LayoutElement le = rt.GetComponent<LayoutElement>();
			if (le == null)
				return 0f;
			return Mathf.Max(le.minWidth, le.preferredWidth);
		}

		protected float GetLayoutHeight(RectTransform rt)
		{
			float minHeight = LayoutUtility.GetMinHeight(rt);
			float preferredHeight = LayoutUtility.GetPreferredHeight(rt);
			return Mathf.Max(minHeight, preferredHeight);
		}

		protected virtual float PosOfColumn(int column, List<float> widths)
		{
			float result = 0;
			for (int prevCol = 0; prevCol < column; prevCol++)
			{
				result += widths.TryGet(prevCol);
			}
			return result;
		}

		/// <summary>
		/// The span is rows times columns and is used only to order measurement. A negative rowSpan
		/// or column span sorts last.
		/// </summary>
		protected int GetCellSpan(int[] cell)
		{
			// A rowSpan of 2 and columnSpan of 3 give 6, so that child is measured after any
			// single cell.
			if (cell[2] < 0 || cell[3] < 0)
			{
				return int.MaxValue;
			}
			else
				return cell[2] * cell[3];
		}

		/// <summary>
		/// Returns {row, column, rowSpan, columnSpan}. A child without a table element reports the
		/// cell it was given as a child without one, or {0, 0, 1, 1} before it has one; null means
		/// the child is skipped.
		/// </summary>
		protected int[] GetCell(RectTransform rt)
		{
			LayoutElement le = rt.GetComponent<LayoutElement>();
			TableLayoutElement tle = rt.GetComponent<TableLayoutElement>();
			if (tle != null)
			{
				return new int[] { tle.row, tle.column, tle.rowSpan, tle.columnSpan };
			}
			else if (le == null || !le.ignoreLayout)
			{
				if (cellTaken.ContainsValue(rt))
				{
					// Searches the map linearly for the entry holding this child.
					int[] result = cellTaken.FirstOrDefault(x => x.Value.Equals(rt)).Key;
					return new int[] { result[0], result[1], 1, 1 };
				}
				else
				{
					return new int[] { 0, 0, 1, 1 };
				}
			}
			else
			{
				// table layout should ignore this child element
				return null;
			}
		}

		protected float TotalWidth(int[] cell, List<float> widths)
		{
			return TotalWidth(cell[1], cell[3], widths);
		}

		protected float TotalHeight(int[] cell, List<float> heights)
		{
			return TotalHeight(cell[0], cell[2], heights);
		}

        private IEnumerable<RectTransform> GetOthersChildren() {
            if (measureOtherChildrenToo != null && measureOtherChildrenToo.Count > 0) {
                return
                    measureOtherChildrenToo
                    .Where(t => t != null)
                    .SelectMany(t => t.rectChildren);
            }
            else
                return new RectTransform[] {};
        }

        private bool IsMyChild(RectTransform rt) {
            return rt.transform.parent == transform;
        }

		/// <summary>
		/// Counts the rows in [fromRow, toRow) whose height is not approximately zero and
		/// multiplies by spacing.y. A negative fromRow gives 0.
		/// </summary>
		private float GetTotalSpacing(int fromRow, int toRow, List<float> rowHeights)
		{
			// only non-zero rows have spacing
			if (fromRow >= 0)
			{
				int numNonZeroRows =
					rowHeights
					.Skip(fromRow)
					.Take(toRow - fromRow)
					.Count(f => !Mathf.Approximately(f, 0f));

				return spacing.y * Mathf.Max(0, numNonZeroRows);
			}
			else
			{
				return 0;
			}
		}

		private float ServeColumnWidth(IEnumerable<int> columns, float workingWidth)
		{
			float totalMinWidth = TotalWidthColumns(columns, columnMinWidths);
			// Each column gets its minimum plus this fraction of its preferred-over-minimum width,
			// capped at 1. For example, with 470 available, minimums summing to 300 and an excess
			// of 150, the fraction is min(1, 170/150) = 1.
			float unitOfWidth = Mathf.Min(1, (workingWidth - totalMinWidth) / CalcPrefMoreThanMin(columns));
			foreach (int col in columns)
			{
				columnWidths.Set(col, columnMinWidths.TryGet(col));
				if (columnPrefWidths.TryGet(col) > columnMinWidths.TryGet(col))
				{
					float curPrefWidthAboveMin = columnPrefWidths.TryGet(col) - columnMinWidths.TryGet(col);
					float wantedWidth = unitOfWidth * curPrefWidthAboveMin;
					columnWidths[col] = columnWidths[col] + wantedWidth;
					totalMinWidth += wantedWidth;
				}
			}

			// Leftover width, negative when the minimums alone exceed the working width.
			return workingWidth - totalMinWidth;
		}

		private float GetFinalWidth(RectTransform rt, float defaultWidth)
		{
			float finalWidth = LayoutUtility.GetPreferredWidth(rt);
			if (Mathf.Approximately(finalWidth, 0))
			{
				finalWidth = LayoutUtility.GetMinWidth(rt);
			}
			if (Mathf.Approximately(finalWidth, 0))
			{
				finalWidth = defaultWidth;
			}
			finalWidth = Mathf.Min(finalWidth, defaultWidth);
			return finalWidth;
		}

		private float GetFinalHeight(RectTransform rt, float defaultHeight)
		{
			float finalHeight = LayoutUtility.GetPreferredHeight(rt);
			if (Mathf.Approximately(finalHeight, 0))
			{
				finalHeight = LayoutUtility.GetMinHeight(rt);
			}
			if (Mathf.Approximately(finalHeight, 0))
			{
				finalHeight = defaultHeight;
			}
			finalHeight = Mathf.Min(finalHeight, defaultHeight);
			return finalHeight;
		}

		private float CalcPrefMoreThanMin(IEnumerable<int> columns)
		{
			float totalMore = 0f;
			foreach (int col in columns)
			{
				totalMore += Math.Max(0f, columnPrefWidths.TryGet(col) - columnMinWidths.TryGet(col));
			}
			return totalMore;
		}

		/// <summary>
		/// A negative dim adjusts both axes, 0 adjusts widths only and 1 adjusts heights only.
		/// </summary>
		private void AdjustCell(int[] cell, RectTransform rt, int dim = -1)
		{
			if (dim < 0 || dim == 0)
			{
				float minWidth = LayoutUtility.GetMinWidth(rt);
				float prefWidth = LayoutUtility.GetPreferredWidth(rt);
				AdjustColumn(cell, minWidth, columnMinWidths);
				AdjustColumn(cell, prefWidth, columnPrefWidths);
			}
			if (dim < 0 || dim == 1)
			{
				AdjustRow(cell, GetLayoutHeight(rt), rowHeights);
			}
		}

		private void AdjustColumn(int[] cell, float width, List<float> widths)
		{
			int lastCol = LastColumn(cell, widths);

			// Ensures the list reaches the span's last column before summing.
			if (lastCol >= widths.Count)
			{
				widths.Set(lastCol, 0f);
			}

			float existingWidth = TotalWidth(cell, widths);
			// Only the shortfall is added, and it goes to the span's last column. For widths [40,
			// 30] and a 100-wide child spanning both, the shortfall of 30 makes them [40, 60].
			if (width > existingWidth)
			{
				float delta = width - existingWidth;
				widths.Set(lastCol, widths.TryGet(lastCol) + delta);
			}
		}

		/// <summary>
		/// Works on the rowHeights field regardless of the heights argument. TotalHeight first pads
		/// the list, which keeps the index below in range.
		/// </summary>
		private void AdjustRow(int[] cell, float height, List<float> heights)
		{
			float existingHeight = TotalHeight(cell, rowHeights);
			if (height > existingHeight)
			{
				float delta = height - existingHeight;
				int actualLastRow = LastRow(cell);
				rowHeights[actualLastRow] += delta;
			}
		}

		private int LastColumn(int[] cell, List<float> widths)
		{
			int lastColumn;
			if (cell[3] < 0)
			{
				lastColumn = widths.Count - 1;
			}
			else
			{
				lastColumn = cell[1] + cell[3] - 1;
			}
			return lastColumn;
		}

		private int LastRow(int[] cell)
		{
			int lastRow;
			if (cell[2] < 0)
			{
				lastRow = rowHeights.Count - 1;
			}
			else
			{
				lastRow = cell[0] + cell[2] - 1;
			}
			return lastRow;
		}

		private float TotalWidth(int column, int columnSpan, List<float> widths)
		{
			// Columns past the end of the list count as zero width; no spacing is added here.
			if (columnSpan < 0)
			{
				// every column to the right
				columnSpan = widths.Count - column;
			}
			float result = 0;
			for (int col = column; col < column + columnSpan; col++)
			{
				float next;
				if (col >= widths.Count)
				{
					next = 0;
				}
				else
				{
					next = widths[col];
				}
				result += next;
			}
			return result;
		}

		private float TotalWidthColumns(IEnumerable<int> columns, List<float> widths)
		{
			return columns.Sum(i => widths.TryGet(i));
		}

		private float TotalHeight(int row, int rowSpan, List<float> heights)
		{
			if (rowSpan < 0)
			{
				// every row below
				rowSpan = heights.Count - row;
			}
			float result = 0;
			while (heights.Count < row + rowSpan) heights.Add(0);	// prepare spots for the rows to change
			for (int r = row; r < row + rowSpan; r++)
			{
				result += heights[r];
			}
			result += GetTotalSpacing(row, row + rowSpan - 1, heights);
			return result;
		}

		private int[] FirstEmptyCell()
		{
			int[] result = { 0, 0, 1, 1 };
			// Scans row by row, wrapping at the column count. With 3 columns and cells (0,0) to
			// (0,2) taken, the result is (1,0).
			while (cellTaken.ContainsKey(new int[] { result[0], result[1] }))
			{
				int newCol = (result[1] + 1) % columnMinWidths.Count;
				int newRow = newCol == 0 ? result[0] + 1 : result[0];
				result[0] = newRow;
				result[1] = newCol;
			}
			return result;
		}

		private bool DoesNotIgnoreLayout(RectTransform rt)
		{
			if (rt == null)
			{
				return false;
			}
			LayoutElement le = rt.GetComponent<LayoutElement>();
			if (le != null)
			{
				return !le.ignoreLayout;
			}
			return true;
		}

		private void EnsureDefaultColSize(int col)
		{
			// Grows the array to col + 1 entries and keeps the existing values; new entries start
			// at 0.
			if (col >= minimumColWidths.Length)
			{
				float[] temp = minimumColWidths;
				minimumColWidths = new float[col + 1];
				Array.Copy(temp, 0, minimumColWidths, 0, temp.Length);
			}
		}

		#endregion
	}
}
