/*
 * Holds one table cell's placement. This covers its start column and row, how far it spans, and
 * how it is aligned within the spanned area. It also holds flags that exclude it from hover
 * backgrounds, sorting or its own size preferences. Both Contains methods test an inclusive range
 * that starts at the element's index and ends at that index plus its span minus one.
 */
using SytaRen.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Table
{
	public class TableLayoutElement : MonoBehaviour
	{
		public enum HorizontalAlignment
		{
			Stretch,
			Left,
			Center,
			Right
		}

		public enum VerticalAlignment
		{
			Stretch,
			Top,
			Center,
			Bottom
		}

		[Tooltip("The row and column where the element should be in.")] [SerializeField]
		public int column = 0;

		[Tooltip("The row and column where the element should be in.")] [SerializeField]
		public int row = 0;

		[Tooltip("How many columns this element should span 'downwards' from the main column.")] [SerializeField]
		public int columnSpan = 1;

		[Tooltip("How many rows this element should span 'rightwards' from the main column.")] [SerializeField]
		public int rowSpan = 1;

		[Tooltip("True if the hover background of TableView should not be shown below this element.")]
		[SerializeField]
		public bool ignoreHoverBackground = false;

		[Tooltip("True if the element should not be moved when sorting the table based on a specific column.")]
		[SerializeField]
		public bool ignoreSorting = false;

		[Tooltip("The horizontal alignment of this element within its columns.")] [SerializeField]
		public HorizontalAlignment horizontalAlignment = HorizontalAlignment.Stretch;

		[Tooltip("The vertical alignment of this element within its rows.")] [SerializeField]
		public VerticalAlignment
			verticalAlignment = VerticalAlignment.Stretch;

		/// <summary>
		/// When set, the element's own size is ignored and it takes its cell's size.
		/// </summary>
		[Tooltip("Makes the element simply adhere to whatever size its cell is.")] [SerializeField]
		public bool ignoreSizePreferences = false;

		public RectTransform RectTransform => GetComponent<RectTransform>();
		public LayoutElement LayoutElement => GetComponent<LayoutElement>();

		public bool ContainsRow(int row)
		{
			// For example, row 2 with rowSpan 3 covers rows 2 through 4. A span of 0 gives the
			// range 2 to 1, which contains no row.
			return row >= this.row && row <= (this.row + rowSpan - 1);
		}

		public bool ContainsColumn(int col)
		{
			// This applies the same inclusive range to columns, so column 1 with columnSpan 2
			// contains columns 1 and 2.
			return col >= this.column && col <= this.column + this.columnSpan - 1;
		}
	}
}
