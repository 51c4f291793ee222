/*
 * Lays out attention icons along this handler's rect, each at its normalized start time times the
 * rect's width. AddAttention builds icons through the injected factory and keeps them in
 * allAttentions. ReflectAttentionTypeToggle shows or hides icons by type id, then rebuilds
 * grouping from scratch, merging showing icons that lie close to a cluster's average offset into
 * factory-made groups. An OnAttentionHide event marks the attention hidden, destroys its icon and
 * remembers a sibling in ensureShowing so the next regroup opens that sibling's group.
 */
using Zenject;
using SytaRen.AttentionPatterns;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace SytaRen
{
	public class AttentionIconHandler : ScreenPosMirrorer
	{
		[Inject]
		public IFactory<GuiAttention> AttentionFactory { private get; set; }

		[Inject]
		public IFactory<GuiAttentionGroup> AttentionGroupFactory { private get; set; }

		[Inject]
		public EventManager EventManager { private get; set; }

		[SerializeField]
		private RectTransform progressBar = null;
		/// <summary>
		/// Holds every icon made by AddAttention, shown or hidden; it stays null until Awake runs,
		/// which is why RemoveAttentions and ReflectAttentionTypeToggle check for null.
		/// </summary>
		private List<GuiAttention> allAttentions;
		private bool isAwake = false;

		protected override void Awake()
		{
			// Guarded by isAwake so AddAttention can call it before Unity does, while the list and
			// the OnAttentionHide subscription are still set up only once.
			if (!isAwake)
			{
				allAttentions = new List<GuiAttention>();
				EventManager.SubscribeTo(EventManager.Event.OnAttentionHide, OnHideAttention);
				isAwake = true;
			}
		}

		protected override void OnStart()
		{
		}

		void Update()
		{
		}

		protected override RectTransform GetPositionTarget()
		{
			return progressBar;
		}

		public void AddAttention(ResolvedAttention att, Action<ResolvedAttention> onClick)
		{
			Awake();
			// Hidden attentions get no icon, which is why ShownAndEnabled, ClickAttention and
			// ToggleAttentionGroup check Hidden before looking one up.
			if (att.Attention.Hidden)
			{
				return;
			}

			GuiAttention attentionIcon = AttentionFactory.Create();
			attentionIcon.transform.SetParent(transform, false);
			attentionIcon.SetAttention(att);
			if (onClick != null)
			{
				// The lambda captures att, so the callback receives the attention this icon was
				// created for.
				attentionIcon.onClick.AddListener(() => onClick(att));
			}
			attentionIcon.SetHidable(true);
			PositionAttention(attentionIcon);
			allAttentions.Add(attentionIcon);
		}

		public void RemoveAttentions()
		{
			if (allAttentions != null)
			{
				allAttentions.Clear();
				transform.Clear(false);
			}
		}

		/// <summary>
		/// toggled lists the type ids to show; an icon whose TypeId is absent is hidden, so an
		/// empty list hides all of them.
		/// </summary>
		public void ReflectAttentionTypeToggle(List<long> toggled)
		{
			if (allAttentions == null || allAttentions.Count == 0)
			{
				return;
			}
			Start();
			foreach (var att in allAttentions)
			{
				if (toggled.Any(t => t == att.GetAttention().Attention.TypeId))
				{
					att.Show();
				}
				else
				{
					att.Hide();
				}
			}

			// Icons are moved back under this transform before the old groups are destroyed, so
			// destroying a group does not take its icons with it.
			allAttentions.ForEach(a => RemoveFromGroup(a));
			transform.GetChildren<GuiAttentionGroup>().ForEach(g => Destroy(g.gameObject));
			var activeAttentions = allAttentions.Where(a => a.IsShowing());
			var groups = GroupAttentions(activeAttentions);
			foreach (var group in groups)
			{
				// A lone icon sits at its own offset; two or more go into a new group placed at
				// the average offset of its members.
				if (group.Count == 1)
				{
					PositionAttention(group[0]);
				}
				else
				{
					GuiAttentionGroup attGroup = AttentionGroupFactory.Create();
					group.ForEach(a => attGroup.PlaceAttention(a));
					PositionGroup(attGroup.GetComponent<RectTransform>(), attGroup);
				}
			}
			

			// After regrouping, the sibling chosen by MakeGroupShown is looked up in its new
			// group, that group is opened once, and the field is cleared.
			if (ensureShowing != null)
			{
				GuiAttentionGroup grp = GetGroup(ensureShowing);
				if (grp != null)
				{
					grp.ToggleContainer(true);
				}
				ensureShowing = null;
			}
		}

		public bool ShownAndEnabled(ResolvedAttention att)
		{
			if (att.Attention.Hidden)
			{
				return false;
			}

			GuiAttention icon = GetGuiAttention(att);
			return icon.IsShowing() && icon.IsActive();
		}

		public IEnumerable<ResolvedAttention> GetAttentions()
		{
			return allAttentions.Select(a => a.GetAttention());
		}

		public GuiAttention GetAttentionIcon(ResolvedAttention att)
		{
			return allAttentions.FirstOrDefault(i => i.GetAttention().Attention.Id == att.Attention.Id);
		}

		public IEnumerable<GuiAttention> GetAttentionIcons(ResolvedAttention att)
		{
			return allAttentions;
		}

		public void ClickAttention(ResolvedAttention att)
		{
			if (att.Attention.Hidden)
			{
				return;
			}

			GuiAttention guiAtt = GetGuiAttention(att);
			guiAtt.onClick.Invoke();
		}

		public void ToggleAttentionGroup(ResolvedAttention att, bool toShow)
		{
			if (att.Attention.Hidden)
			{
				return;
			}

			GuiAttentionGroup grp = GetGroup(GetGuiAttention(att));
			if (grp != null)
			{
				grp.ToggleContainer(toShow);
			}
		}

		private GuiAttention GetGuiAttention(ResolvedAttention att)
		{
			// Matches by reference, not by Id as GetAttentionIcon does, so only the same
			// ResolvedAttention instance passed to AddAttention finds its icon.
			return allAttentions.FirstOrDefault(dot => (object)dot.GetAttention() == (object)att);
		}

		private bool ShouldBeGrouped(List<GuiAttention> group, GuiAttention att)
		{
			// The icon's offset is compared with the group's average using the icon's width as the
			// tolerance for BasicUtils.Approx; for members at 100 and 120 the average is 110, so a
			// new icon at 130 is checked against 110.
			float avgOffset = group.Average(a => GetXOffset(a.GetAttention()));
			float thisOffset = GetXOffset(att.GetAttention());
			return BasicUtils.Approx(avgOffset, thisOffset, att.GetComponent<RectTransform>().Size().x);
		}

		private void PositionAttention(GuiAttention att)
		{
			PositionAttention(att.GetComponent<RectTransform>(), att.GetAttention());
		}

		private void PositionGroup(RectTransform rt, GuiAttentionGroup group)
		{
			PositionChild(rt, group.GetAttentions().Average(a => GetXOffset(a.GetAttention())));
		}

		private void PositionAttention(RectTransform rt, ResolvedAttention att)
		{
			PositionChild(rt, GetXOffset(att));
		}

		private void PositionChild(RectTransform rt, float xOffset)
		{
			// Reparents without keeping world position, then sets local x to the offset with y at
			// 0, so icons and groups share one horizontal line.
			rt.transform.SetParent(transform, false);
			rt.transform.localPosition = new Vector2(xOffset, 0);
		}

		private float GetXOffset(ResolvedAttention att)
		{
			Vector2 ownerScales = GetComponent<RectTransform>().sizeDelta;

			// Example: a normalized start of 0.25 on a rect 400 wide gives an offset of 100.
			float xOffset = att.GetNormalizedStartTime();
			return xOffset * ownerScales.x;
		}

		private void RemoveFromGroup(GuiAttention att)
		{
			if (att.transform.parent != transform)
			{
				att.transform.SetParent(transform, false);
			}
		}

		private GuiAttentionGroup GetGroup(GuiAttention att)
		{
			// An icon not parented directly to this transform was placed into a group, so the
			// group is searched for from its parent upward.
			if (att.transform.parent != transform)
			{
				var grp = att.transform.parent.gameObject.GetComponentInParent<GuiAttentionGroup>();
				return grp;
			}
			return null;
		}

		private List<List<GuiAttention>> GroupAttentions(IEnumerable<GuiAttention> activeAttentions)
		{
			List<List<GuiAttention>> groupedAttentions = new List<List<GuiAttention>>();

			foreach (var att in activeAttentions)
			{
				// Greedy and order-dependent: each icon joins the first group whose current
				// average is close enough, otherwise it starts a new one; since averages shift as
				// icons join, a different order can cluster differently.
				var attGroup = groupedAttentions.FirstOrDefault(l => ShouldBeGrouped(l, att));
				if (attGroup != null)
				{
					attGroup.Add(att);
				}
				else
				{
					var list = new List<GuiAttention>();
					list.Add(att);
					groupedAttentions.Add(list);
				}
			}

			return groupedAttentions;
		}

		GuiAttention ensureShowing = null;
		void OnHideAttention(MonoBehaviour source, object payload)
		{
			ResolvedAttention resolvedAtt = payload as ResolvedAttention;
			// First throws if no icon has the payload's Id.
			GuiAttention att = allAttentions.First(d => d.GetAttention().Attention.Id == resolvedAtt.Attention.Id);
			var attention = att.GetAttention().Attention;
			attention.Hidden = true;
			EventManager.TriggerEvent(EventManager.Event.OnAttentionChanged, this, att.GetAttention().Attention);
            // Runs before the icon is removed and destroyed because GetGroup reads the icon's
            // parent to find its group.
            MakeGroupShown(att);
            allAttentions.Remove(att);
            UnityEngine.GameObject.Destroy(att.gameObject);
			EventManager.TriggerEvent(EventManager.Event.OnAttentionPatternChange);
		}

        void MakeGroupShown(GuiAttention att)
        {
            GuiAttentionGroup grp = GetGroup(att);
            if (grp == null)
            {
                ensureShowing = null;
                return;
            }

            // Picks another member of the group, skipping destroyed objects through Unity's null
            // check and the icon being removed.
            var group = grp.GetAttentions().FirstOrDefault(a => a.gameObject != null && a != att);
            ensureShowing = group;
        }
	}
}
