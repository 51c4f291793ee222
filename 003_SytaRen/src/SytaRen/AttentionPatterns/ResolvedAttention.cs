using System;
using SytaRen.TransferModel;
using UnityEngine;
using SytaRen.Extensions;
using SytaRen.TransferModel.Extensions;


using Session = SytaRen.TransferModel.Session;

namespace SytaRen.AttentionPatterns
{
	/// <summary>
	/// Binds a session Attention to the session data so the replay can ask for times, word indices
	/// and colours.
	/// </summary>
	public abstract class ResolvedAttention
	{
		private Session.Attention att; // The Attention to resolve

		protected Session.ISessionData Data { get; private set; } // The Session that it refers to

		// True iff the resolved object has relevant and non-null data.
		public abstract bool IsValid ();
		// The time in seconds that the Attention type forms.
		public abstract float GetStartTime ();
		// True iff it is part of the Attention.
		public abstract bool IsTimeWithin (float time);
		// Get the text word index at (or null if unable).
		public abstract int? GetWordIndex (float time);
		// The index of the focus word for that 
		public abstract int? GetFocusWordIndex ();
		// the color used to display this type of Attention
		public abstract Color GetColor (float time);

		public Session.Attention Attention {
			get {
				return att;
			}
		}

        public ResolvedAttention (Session.Attention att, Session.ISessionData session) {
			this.att = att;
			this.Data = session;
		}

		/// <summary>
		/// Returns null and logs a warning when there is no focus index or the layout at the start
		/// time has no word there.
		/// </summary>
		public string GetFocusWord () {
			int? n = GetFocusWordIndex();
			if (n != null && Data.GetBookLayout(GetStartTime()).GetWord(n.Value) != null) {
				return Data.GetBookLayout(GetStartTime()).GetWord(n.Value).Word;
			} else {
				Debug.LogWarningFormat("Unable to GetFocusWord for Att={0} which points at WordIndex={1}", Attention.Id, n);
				return null;
			}
		}

        public int GetPageIndex () {
			return Data.GetPreviousPageChange(GetStartTime()).GetValueInt();
		}

		// Get the surveyNormalized value. (between 0 and 1)
		public float GetNormalizedStartTime () {
			// Divides by the session length, so it is only within 0..1 while the start time lies
			// inside the session and is not the -1 used for no fixations.
			return GetStartTime() / Data.LengthSeconds;
		}

		public override string ToString () {
			return String.Format("{0}: attType={1}, start={2}, focusWordIdx={3}, focusWord={4}, page={5}", GetType().Name, att.TypeId, GetStartTime(), GetFocusWordIndex(), GetFocusWord(), GetPageIndex());
		}

	}
}
