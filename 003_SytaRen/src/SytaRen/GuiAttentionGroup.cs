/*
 * Collapsible container for GuiAttention items: its own Button toggles the layout that holds them,
 * and a label shows how many were placed. Each placement reparents the item and re-sorts all items
 * by start time, then by attention id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Zenject;
using SytaRen.Utilities.Extensions;

namespace SytaRen
{
	[ResourcePath("Instantiate/General/AttentionGroup")]
	public class GuiAttentionGroup : MonoBehaviour
	{
		[SerializeField]
		private TMP_Text numberLabel = null;
		[SerializeField]
		private LayoutGroup attentionLayout = null;

		private List<GuiAttention> attentions;

		void Awake()
		{
			if (this.attentions == null)
			{
				this.attentions = new List<GuiAttention>();
			}
		}

		// Use this for initialization
		void Start () {
			
			var button = GetComponent<Button>();
			button.onClick.AddListener(this.ToggleContainer);
			
		}
		
		// Update is called once per frame
		void Update () {
			
		}

		public void PlaceAttention(GuiAttention att)
		{
			this.attentions.Add(att);
			att.transform.SetParent(this.attentionLayout.transform, false);
			this.UpdateNumber();
			this.OrderAttentions();
		}

		private void OrderAttentions()
		{
			// Sibling indexes follow the sorted order, e.g. start times 5, 3, 3 with ids 7, 9, 2
			// become ids 2, 9, 7 at indexes 0, 1, 2.
			this.attentions
				.OrderBy(a => a.GetAttention().GetStartTime())
				.ThenBy(a => a.GetAttention().Attention.Id)
				.ForEach((i, a) => a.transform.SetSiblingIndex(i));
		}

		public IEnumerable<GuiAttention> GetAttentions()
		{
			return this.attentions;
		}

		public void ToggleContainer()
		{
			// Reads activeInHierarchy, so under an inactive parent the layout counts as hidden and
			// this call shows it.
			this.ToggleContainer(!this.attentionLayout.gameObject.activeInHierarchy);
		}

		public void ToggleContainer(bool toShow)
		{
			this.attentionLayout.gameObject.SetActive(toShow);
		}

		private void UpdateNumber()
		{
			this.numberLabel.text = this.GetAttentions().Count().ToString();
		}
	}
}
