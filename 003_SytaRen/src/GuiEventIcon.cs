/*
 * One timeline marker. It shows a text label for its session event, runs the supplied callback
 * when clicked, and compares by event time so lists of markers sort chronologically.
 */
using SytaRen;
using SytaRen.Extensions;
using SytaRen.TransferModel.Session;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class GuiEventIcon : MonoBehaviour, System.IComparable<GuiEventIcon> {

	[SerializeField]
	private TMP_Text label = null;
	[SerializeField]
	private Image image = null;

	private SessionData.SessionEvent sessionEvent = null;
	private Button button = null;

	[Inject]
	public EventManager EventManager { private get; set; }

	void Start() {

	}

	void Update() {

	}

	public SessionData.SessionEvent GetEvent() {
		return sessionEvent;
	}

	public void SetEvent(SessionData.SessionEvent sessionEvent, object text, System.Action onClick) {
		// Icons come back from a cache, so the previous click listener is dropped first.
		this.sessionEvent = sessionEvent;
		SetText(text);
		button = this.SecureComponent<Button>();
		// Pooled icons keep their Button, so old listeners are cleared before the new callback is
		// added.
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() => onClick());
	}

	public void SetHighlighted(bool isHighlighted) {
		SetTextColor(isHighlighted ? DRASATORConstants.COLOR_GRAY_REPLAY_SECONDARY : DRASATORConstants.COLOR_GRAY_TEXT);
	}

	private void SetText(object obj) {
		// An int page number becomes its digits, for example 3 gives "3".
		SetText(obj.ToString());
	}

	private void SetText(string text) {
		// Text and sprite modes are exclusive: each shows one child and hides the other.
		image.gameObject.SetActive(false);
		label.gameObject.SetActive(true);
		label.text = text;
	}

	private void SetTextColor(Color color) {
		label.color = color;
	}

	private void SetSprite(string resourcePath) {
		image.gameObject.SetActive(true);
		label.gameObject.SetActive(false);
		image.SetSprite(resourcePath);
	}

	public int CompareTo(GuiEventIcon other) {
		return this.sessionEvent.Time.CompareTo(other.sessionEvent.Time);
	}
}
