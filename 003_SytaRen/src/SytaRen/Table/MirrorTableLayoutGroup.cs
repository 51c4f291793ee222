/*
 * Lays out this table with column widths copied from another table and row heights computed from
 * its own cells. The copied widths are first trimmed by the horizontal distance between the two
 * tables' left edges. When enabled, it listens for the other table's relayout event and reruns
 * both input passes and both layout passes. It skips that rerun while the object is inactive in
 * the hierarchy.
 */
using System;
using System.Collections.Generic;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Table
{
	public class MirrorTableLayoutGroup : TableLayoutGroup
	{
		[Tooltip("The Table whose column widths this Table should mirror.")]
		[SerializeField]
		public TableLayoutGroup toMirror = null;



		protected override void OnEnable()
		{
			base.OnEnable();
			// With no table assigned, no listener is added and the table lays out like a plain
			// TableLayoutGroup.
			if (this.toMirror != null)
			{
				this.toMirror.onRelayouted.AddListener(MirrorChanged);
			}
		}

		public override void CalculateLayoutInputHorizontal()
		{
			base.CalculateLayoutInputHorizontal();

			if (this.toMirror == null || this.toMirror.IsEmpty()) return;

			var selfPos = this.GetGUIPosition();
			var mirrorPos = this.toMirror.GetGUIPosition();
			// A positive offset means this table starts to the right of the mirrored one, so the
			// columns it does not cover are trimmed away.
			float offset = selfPos.xMin  - mirrorPos.xMin;

			List<float> colWidths = new List<float>(this.toMirror.GetColumnWidths());
			this.RemoveWidth(colWidths, offset);
			this.SetColumnWidths(colWidths);
		}

		/// <summary>
		/// Subtracts value from the leading entries in order until it is used up, clamping each at
		/// zero. For example, [30, 50, 40] with 60 becomes [0, 20, 40]. A zero or negative value
		/// leaves the list unchanged.
		/// </summary>
		private void RemoveWidth(List<float> values, float value)
		{
			for (int i = 0; i < values.Count && value > 0; i++)
			{
				float original = values[i];
				values[i] = Math.Max(0, original - value);
				value -= original;
			}
		}

		public override void CalculateLayoutInputVertical()
		{
			if (this.toMirror == null)
				return;
			List<float> rowHeights = new List<float>();

			// Heights only grow, so the first child to need more height in a row decides it, and
			// later children add only what is still missing.
			foreach (var element in this.rectChildren)
			{
				var cell = this.GetCell(element);
				if (cell != null)
				{
					float min = this.GetLayoutHeight(element);
					float current = this.TotalHeight(cell, rowHeights);
					if (min > current)
					{
						float change = min - current;
						// Any shortfall across a spanned range goes entirely to the row at
						// cell[0].
						rowHeights.Set(cell[0], rowHeights.TryGet(cell[0], 0) + change);
					}
				}
			}
			this.SetRowHeights(rowHeights);
		}

		private void MirrorChanged()
		{
			if (!this.gameObject.activeInHierarchy)
				return;
			// Inputs must be calculated before SetLayout uses them.
			this.CalculateLayoutInputHorizontal();
			this.CalculateLayoutInputVertical();
			this.SetLayoutHorizontal();
			this.SetLayoutVertical();
		}
	}
}
