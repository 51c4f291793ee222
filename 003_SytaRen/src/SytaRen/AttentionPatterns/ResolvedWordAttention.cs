using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using UnityEngine;

using SytaRen.Extensions;

namespace SytaRen.AttentionPatterns
{
	/// <summary>
	/// Resolves a single-word attention using its own start and end times and word index.
	/// </summary>
	public class ResolvedWordAttention : ResolvedAttention
	{

		WordAttention wAtt; // The Attention from which this object was derived.

		/// <summary>
		/// Construct a Resolved object. Performs a lazy load of the concrete Fixation object.
		/// </summary>
		/// <param name="att">Fixation Attention.</param>
		/// <param name="session">Session to use for information retriebal (not stored).</param>
		public ResolvedWordAttention (WordAttention att, ISessionData session)
				: base(att, session) {
			this.wAtt = att;
		}

		/// <summary>
		/// True iff the resolved object has relevant and non-null data.
		/// </summary>
		public override bool IsValid () {
			// A null word index compares as false, so it counts as invalid.
			return GetFocusWordIndex() >= 0;
		}

		/// <summary>
		/// Get the color with which to 
		/// </summary>
		/// <param name="time">Time.</param>
		public override Color GetColor (float time) {
			return DRASATORConstants.COLOR_RED_REPLAY_FOCUS;
		}

		/// <summary>
		/// The index of the focus word for that Attention (or null), (in text, not screen space)
		/// </summary>
		public override int? GetFocusWordIndex () {
			return wAtt.WordIndex;
		}

		/// <summary>
		/// Gets the start time in seconds.
		/// </summary>
		public override float GetStartTime () {
			return wAtt.StartTime;
		}

		/// <summary>
		/// Get the text word index at (or null if unable).
		/// </summary>
		/// <param name="time">Time.</param>
		public override int? GetWordIndex (float time) {
			if (IsTimeWithin(time) && wAtt.WordIndex >= 0) {
				return wAtt.WordIndex;
			} else {
				return null;
			}
		}

		/// <summary>
		/// True iff the specified time is part of the Attention. This is used for 'Episodic' attentions.
		/// </summary>
		/// <param name="time">Time in seconds.</param>
		public override bool IsTimeWithin (float time) {
			// Open interval plus approximate matches at either edge, so boundary times count
			// despite float rounding.
			return 
				(time > this.wAtt.StartTime && time < this.wAtt.EndTime) || 
				time.TimeApprox(wAtt.StartTime) || time.TimeApprox(wAtt.EndTime);
		}

	}
}
