/*
 * Places clickable markers along a session progress bar for page-change and session-change events.
 * Each marker's horizontal anchor is the event time divided by the session length. A thin gray
 * line also marks every session change after the first. SetEvents rebuilds all markers and lines
 * from pooled cache objects. SetTime highlights the newest marker at or before a playback time.
 * Clicks are forwarded through EventManager. The base class first copies the progress bar's
 * position and size onto this object, so anchor fractions line up with the bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SytaRen;
using SytaRen.Cache;
using SytaRen.Extensions;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using Zenject;
using UnityEngine;
using TransferModel = SytaRen.TransferModel;
using UnityEngine.UI;

public class EventIconHandler : ScreenPosMirrorer {
	/// <summary>
	/// Icons are both fetched from and returned to the cache under this path, so the two uses must
	/// match.
	/// </summary>
	private static readonly string ICON_RESOURCE_PATH = "Instantiate/General/EventIcon";

	[SerializeField]
	private RectTransform progressBar = null;
	/// <summary>
	/// Set in OnStart, which runs from Start. SetEvents calls Start first, so the cache exists even
	/// when SetEvents comes before Unity's Start.
	/// </summary>
	private MonoCache cache = null;
	private ISessionData source = null;
	/// <summary>
	/// Kept sorted by event time after SetEvents. SetTime relies on that order when it picks the
	/// last matching icon.
	/// </summary>
	private List<GuiEventIcon> icons = new List<GuiEventIcon>();

	[Inject]
	public EventManager EventManager { private get; set; }
	[Inject]
	public CultureInfo Culture { private get; set; }

	protected override void OnStart() {
		cache = gameObject.SecureComponent<MonoCache>();
	}

	void Update() {

	}

	protected override RectTransform GetPositionTarget() {
		return progressBar;
	}

	public void SetEvents(ISessionData source) {
		// For currently no reason this method might be called before Start is called.
		// For now, the Start method will simply be called here to ensure its work will be done first.
		Start();

		// Hands back every icon and separator image from the previous call, so repeated calls
		// don't stack old markers.
		cache.ReturnAll(ICON_RESOURCE_PATH);
		cache.ReturnAll<Image>();
		icons.Clear();
		this.source = source;
		var events = this.source.GetEvents();
		var visualEvents = events.Where((e) => ToVisualize(e.EventType));
		// Remove start session event if there are any navigation events
		if (visualEvents.Any((e) => e.EventType == TransferModel.Session.SessionData.SessionEventType.SessionChange)) {
			// As soon as any SessionChange exists, only SessionChange events stay. For example,
			// events at SessionChange 0s and PageChange 10s give a single date icon.
			visualEvents = visualEvents.Where((e) => e.EventType == TransferModel.Session.SessionData.SessionEventType.SessionChange);
		}
		foreach (var e in visualEvents) {
			// Local copy captured by the click callback below.
			SessionData.SessionEvent finalE = e;
			var text = GetText(e);
			// If text is null or empty, don't show an icon.
			if (text == null || string.IsNullOrEmpty(text.ToString())) {
				continue;
			}
			GuiEventIcon icon = cache.Get<GuiEventIcon>(ICON_RESOURCE_PATH);
			icon.transform.SetParent(transform, false);
			icon.SetEvent(e, text, () => OnEventClicked(finalE));
			RectTransform iconRT = icon.GetComponent<RectTransform>();
			// The x anchor is a fraction of the bar and y = 1 pins the icon to the top. For
			// example, an event at 30s in a 120s session sits at 0.25.
			iconRT.SetAnchorPoint(new Vector2(GetXOffset(e), 1));
			icons.Add(icon);
		}
		// Orders by event time via GuiEventIcon.CompareTo.
		icons.Sort();
		// Iterates all events, not just the visualized ones. Skip(1) leaves the first session
		// change without a separator.
		foreach (var e in events.Where((e0) => e0.EventType == TransferModel.Session.SessionData.SessionEventType.SessionChange).Skip(1)) {
			Image image = cache.Get<Image>();
			image.transform.SetParent(transform, false);
			image.color = DRASATORConstants.COLOR_GRAY_BOOK_WORD;
			var imageRT = image.GetComponent<RectTransform>();
			var offset = GetXOffset(e);
			// Equal x anchors with y from 0 to 1 stretch the image into a full-height vertical
			// line, one unit wide.
			imageRT.anchorMin = new Vector2(offset, 0);
			imageRT.anchorMax = new Vector2(offset, 1);
			imageRT.sizeDelta = new Vector2(1f, 1f);
		}
	}

	private void OnEventClicked(SessionData.SessionEvent sessionEvent) {
		// Should be safe since it's only used for LateReadings
		EventManager.TriggerEvent(EventManager.Event.OnSessionEventClicked, this, sessionEvent);
	}

	/// <summary>
	/// Returns an int page number, a formatted date string, or an empty string. The caller only
	/// calls ToString on it.
	/// </summary>
	private object GetText(SessionData.SessionEvent e) {
		switch (e.EventType) {
			case TransferModel.Session.SessionData.SessionEventType.PageChange: {
				var b = source.GetEventBefore(e);
				// If there's a book navigation event shortly before and no navigation occurred, return null (don't show
				// any icon).
				if (b != null && b.EventType == TransferModel.Session.SessionData.SessionEventType.SessionChange && b.Time >= e.Time - 2f) {
					return null;
				}
				// The stored value counts from zero, so page value 0 is shown as 1.
				return e.GetValueInt() + 1;
			}
			case TransferModel.Session.SessionData.SessionEventType.SessionChange:
				return source.GetInfo(e.Time).GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_MONTHDAY_SHORT, Culture);
			default:
				return string.Empty;
		}
	}

	public void SetTime(float relativeTime) {
		// Returns null when relativeTime is earlier than every icon; then no icon is highlighted.
		GuiEventIcon latest = icons.LastOrDefault((i) => i.GetEvent().Time <= relativeTime);
		foreach (var icon in icons) {
			icon.SetHighlighted(icon == latest);
		}
		if (latest != null) {
			// Moving the icon to the end of its sibling list draws it above any overlapping icons.
			latest.transform.SetAsLastSibling();
		}
	}

	private bool ToVisualize(SytaRen.TransferModel.Session.SessionData.SessionEventType eType) {
		return eType == TransferModel.Session.SessionData.SessionEventType.PageChange ||
					 eType == TransferModel.Session.SessionData.SessionEventType.SessionChange;
	}

	private float GetXOffset(SessionData.SessionEvent e) {
		var size = GetComponent<RectTransform>().sizeDelta;
		var xOffset = e.Time / source.LengthSeconds;
		return xOffset;
	}

	/// <summary>
	/// Index 2 gives 'C'.
	/// </summary>
	private char GetLetter(int alphabetIndex) {
		return Char.ToUpper((char) ('A' + alphabetIndex));
	}

}
