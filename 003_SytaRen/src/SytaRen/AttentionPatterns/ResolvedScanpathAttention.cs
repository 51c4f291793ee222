using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using SytaRen.Extensions;
using SytaRen.TransferModel.Extensions;
using SegmentationModel = SytaRen.TransferModel.Session;
using ScanpathPoint = SytaRen.TransferModel.Session.SessionData.ScanpathPoint;
using SytaRen.TransferModel.Session;

namespace SytaRen.AttentionPatterns
{
	/// <summary>
	/// Resolves a scanpath attention to scanpath points, looking each link up lazily and caching
	/// it.
	/// </summary>
	public class ResolvedScanpathAttention : ResolvedAttention
	{
		ScanpathAttention sAtt; // The session Attention from which this object is derived.
		ScanpathPoint[] linkObjects = null; // The actual session Links that this Attention represents.

		/// <summary>
		/// Construct a Resolved object. Performs a lazy load of the concrete Fixation object.
		/// </summary>
		/// <param name="att">Patten to base this object on.</param>
		/// <param name="session">Session to use for information retriebal. (Not stored.)</param>
		public ResolvedScanpathAttention (ScanpathAttention att, ISessionData session)
				: base(att, session) {
			this.sAtt = att;
		}

		/// <summary>
		/// True iff the resolved object has relevant and non-null data.
		/// </summary>
		public override bool IsValid () {
			return GetLinks().Count > 0;
		}

		/// <summary>
		/// Get the time in seconds that the Attention type happens.
		/// </summary>
		public override float GetStartTime () {
			ScanpathPoint row = this.GetLink(0);
			if (row != null) {
				return row.StartTime;
			} else {
				Debug.LogWarningFormat("No first link found for attention (id={0}, sessionId={1}). ScanpathLength={2}", sAtt.Id, Data.GetInfo(0f).Id, Data.GetScanpath().Count());
				return 0f;
			}
		}

		/// <summary>
		/// Get the gaze text word index at the time in seconds. (multiple words if present)
		/// </summary>
		/// <param name="time">Time in seconds.</param>
		public override int? GetWordIndex (float time) {
			ScanpathPoint row = this.GetLink(time);
			if (row != null && row.WordIndex >= 0) {
				return row.WordIndex;
			} else {
				return null;
			}
		}

		/// <summary>
		/// Gets the focus word index, (in case of multi-word fixations, the outermost).
		/// </summary>
		public override int? GetFocusWordIndex () {
			// -1 is turned into the last link index by GetLink.
			int idx = -1; // Last element in list denotes the focus word.
			return this.GetLink(idx)?.WordIndex;
		}

		/// <summary>
		/// True iff the specified time is part of the Attention. This is used for 'Episodic' attentions.
		/// </summary>
		/// <param name="time">Time in seconds.</param>
		public override bool IsTimeWithin (float time) {
			return GetLink(time) != null; // Necessary for single-link patterns ~ Fixation-like patterns
																		// So, if a point is above another one (In the link indices list), we check for the one above.
		}

		public override Color GetColor (float relativeTime) {
			ScanpathPoint row = this.GetLink(relativeTime);
			return IsFocus(row) ? DRASATORConstants.COLOR_RED_REPLAY_FOCUS : DRASATORConstants.COLOR_GRAY_REPLAY_SECONDARY;
		}

		private bool IsFocus (ScanpathPoint row) {
			// Compared by reference to the cached last link, so a null row counts as focus when
			// the last link could not be resolved.
			return this.GetLink(-1) == row;
		}

		private List<ScanpathPoint> GetLinks () {
			for (int i = 0; i < sAtt.Links.Count; i++) {
				this.GetLink(i);
			}
			// Entries whose gaze index lies past the scanpath end stay null in the cache and are
			// still counted here.
			return linkObjects.ToList();
		}

		private ScanpathPoint GetLink (int index) {
			if (index == -1) {
				index = sAtt.Links.Count - 1; // Get the last link
			}
			// Lazy, but safe (gets updated upon any fact that a session can be different)
			if (linkObjects == null || linkObjects.Length != sAtt.Links.Count) {
				linkObjects = new ScanpathPoint[sAtt.Links.Count];
			}
			// Only warns; the indexing below then throws for an index past the end.
			if (index >= linkObjects.Count()) {
				Debug.LogWarningFormat("Looking for Link (index={0}) in ResolvedScanpathAttention beyond its length ({1})", index, linkObjects.Count());
			}
			// Lazy, but safe.
			if (linkObjects[index] == null) {
				var scanpath = GetScanpath();
				if (scanpath == null) {
					throw new InvalidOperationException("GetLink(index) can not be called before SetScanpath() has been called on the MatchResult.");
				}
				int gazePointIndex = sAtt.Links[index];
				// A link past the scanpath end is left null and is looked up again on the next
				// call.
				if (scanpath.Count() > gazePointIndex) { // Not found if there are less points, (so the path is singular => Fixation style)
					linkObjects[index] = scanpath.ElementAt(gazePointIndex);
				}
			}
			return linkObjects[index];
		}

		private ScanpathPoint GetLink (float time) {
			// Scans every link in order and returns the first whose span contains the time.
			return GetLinks().FirstOrDefault(p => p != null && p.IsTimeWithin(time));
		}

		private IEnumerable<ScanpathPoint> GetScanpath () {
			return Data.GetScanpath();
		}

	}
}
