using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Extensions;
using UnityEngine;
using SegmentationModel = SytaRen.TransferModel.Session;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.Utilities.Fixation;

using SytaRen.Utilities.Extensions;

namespace SytaRen.AttentionPatterns
{
	/// <summary>
	/// Resolves a fixation attention to the session fixations it lists, keeping one per index.
	/// </summary>
	public class ResolvedFixationAttention : ResolvedAttention
	{
		FixationAttention fAtt; // The Attention from which this object was derived.
		List<Fixation> fixations; // The actual session fixations that represent this 

		/// <summary>
		/// Construct a Resolved object. Loads concrete Fixation object.
		/// </summary>
		/// <param name="att">Fixation Attention.</param>
		/// <param name="session">Session.</param>
		public ResolvedFixationAttention (FixationAttention att, ISessionData session)
				: base(att, session) {
			this.fAtt = att;

      FixationCollection coll = session.GetFixations();
			// Keeps only fixations from this attention's session whose index is listed, dropping
			// duplicate indices; the list order follows the collection.
			fixations = LINQExtensions.DistinctBy(coll
				.Where(f => f.Members.First().Parent.Id == fAtt.SessionId)
                .Where(f => att.FixationIndices.Contains(f.Index))
                , f => f.Index)
				.ToList();
		}

		/// True iff the resolved object has relevant and non-null data.
		public override bool IsValid () {
			return fixations.Count > 0;
		}

		/// The time in seconds that the Attention type forms.
		public override float GetStartTime () {
			if (!fixations.IsEmpty()) {
				return fixations[0].StartTime;
			} else {
				// -1 marks that no fixation matched; callers should check IsValid first.
				return -1;
			}
		}

		/// Get the text (opposed to screen) word index or null (if could not determine).
		public override int? GetWordIndex (float time) {
			Fixation fix = GetFixAtTime(time);
			if (fix != null && fix.WordIndex >= 0) {
				return fix.WordIndex;
			} else {
				return null;
			}
		}

		/// The index of the focus word for that Attention (or null), (in text, not screen space).
		public override int? GetFocusWordIndex () {
			// Assumes at least one fixation; an empty list throws here.
			return fixations[0].WordIndex;
		}

		/// <summary>
		/// True iff the specified time is part of the Attention. This is used for 'Episodic' attentions.
		/// </summary>
		/// <param name="time">Time in seconds.</param>
		/// <returns><c>true</c> if this instance is time within the specified time; otherwise, <c>false</c>.</returns>
		public override bool IsTimeWithin (float time) {
			// Spans from the first fixation's start to the last's end, so gaps between fixations
			// count as within.
			return time >= fixations.First().StartTime && time <= fixations.Last().EndTime;
		}

		public override Color GetColor (float relativeTime) {
			Fixation fix = GetFixAtTime(relativeTime);
			if (fix != null && fix.WordIndex == GetFocusWordIndex()) {
				return DRASATORConstants.COLOR_RED_REPLAY_FOCUS;
			} else {
				return DRASATORConstants.COLOR_GRAY_REPLAY_SECONDARY;
			}
		}

		private Fixation GetFixAtTime (float time) {
			return fixations
				.FirstOrDefault(f => f.StartTime <= time && f.EndTime >= time);
		}

	}
}
