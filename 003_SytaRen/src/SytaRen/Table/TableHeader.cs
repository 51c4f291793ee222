/*
 * Builds a table header cell with an optional label, image and sort button. Extra content goes
 * into a child horizontal layout group, and the sort button is kept last. As a layout element, its
 * minimum width follows that group's preferred width and its preferred height is fixed at 40.
 */
using TMPro;
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Table
{
	public class TableHeader : MonoBehaviour, ILayoutElement
	{
		[SerializeField]
		private TMP_Text headerLabel = null;

		[SerializeField]
		private Image headerImage = null;

		[SerializeField]
		private ImageButton sorting = null;

		public RectTransform RectTransform => GetComponent<RectTransform>();
		public TableLayoutElement TableLayout => this.SecureComponent<TableLayoutElement>();

		private HorizontalLayoutGroup HorizontalLayout => GetComponentInChildren<HorizontalLayoutGroup>();

		private void Start()
		{

		}

		private void Update()
		{

		}

		public TMP_Text GetLabel() => this.headerLabel;

		public Image GetImage() => this.headerImage;

		public ImageButton GetSortingButton() => this.sorting;

		public void SetText(string headerText)
		{
			// Hides the label for null or empty text, so an empty label takes no space in the
			// horizontal group.
			this.GetLabel().gameObject.SetActive(!string.IsNullOrEmpty(headerText));
			this.GetLabel().SetTextSafe(headerText);
		}

		public void AddToHeader(GameObject go)
		{
			go.transform.SetParent(this.HorizontalLayout.transform, false);
			// Keeps the sort button, if the header has one, as the rightmost child after any added
			// content.
			if (this.GetSortingButton() != null)
			{
				this.GetSortingButton().transform.SetAsLastSibling();
			}
		}

		public void SetSortable(bool isSortable)
		{
			// The sort button is used here without the null check that AddToHeader makes.
			this.GetSortingButton().gameObject.SetActive(isSortable);
		}

		public virtual float minHeight => 0;
		/// <summary>
		/// Ties the header's minimum width to its child content, so a column is not laid out
		/// narrower than its header's content.
		/// </summary>
		public virtual float minWidth => this.HorizontalLayout.preferredWidth;
		public virtual float preferredHeight => 40;
		public virtual float preferredWidth => 0;
		public virtual float flexibleWidth => 0;
		public virtual float flexibleHeight => 0;
		public virtual int layoutPriority => 0;

		/// <summary>
		/// Both calculate methods are empty because every size above is worked out when it is read.
		/// </summary>
		public void CalculateLayoutInputHorizontal()
		{

		}

		public void CalculateLayoutInputVertical()
		{

		}
	}
}
