/*
 * A slide-up drawer with a feedback text field and an optional contact field. Show clears both
 * fields, activates the drawer and tweens it up by its own height plus yOffset. Hide tweens it
 * back to local y 0, then deactivates it. The send button builds a UserFeedback from the trimmed
 * text, the logged-in user and the current screen key. It passes that to the server API and hides
 * the drawer whatever the outcome. A successful send raises OnDataSaved.
 */
using DG.Tweening;
using SytaRen;
using SytaRen.Extensions;
using SytaRen.Screen.Controller;
using SytaRen.Services;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

/// <summary>
/// An input box for feedback.
/// </summary>
public class FeedbackBox : MonoBehaviour {
	[SerializeField]
	private TMP_InputField inputFeedback = null;
	[SerializeField]
	private TMP_InputField inputReply = null;
	[SerializeField]
	private Button btnFeedback = null;

	[SerializeField]
	private float yOffset = 25f;

	/// <summary>
	/// Show calls Start directly and Unity calls it again later. This flag keeps the setup from
	/// running twice.
	/// </summary>
	private bool isStarted = false;
	[Inject]
	public ILoginManager Login { private get; set; }
	[Inject]
	public IServerAPI Server { private get; set; }
	[Inject]
	public IScreenInfo ScreenInfo { private get; set; }
	[Inject]
	public EventManager EventManager { private get; set; }

	/// <summary>
	/// The duration a full drawer-toggle shall take.
	/// </summary>
	private const float FEEDBACK_DRAWER_TIME_OUT = 1.0f;
	/// <summary>
	/// The duration an 'in'-drawer-toggle shall take.
	/// </summary>
	private const float FEEDBACK_DRAWER_TIME_IN = 0.5f;

	void Start() {
		if (!isStarted) {
			inputFeedback.SetPlaceholder(LanguageManager.Instance.GetTextValue("footer.feedback.placeholder"));
			inputReply.SetPlaceholder(LanguageManager.Instance.GetTextValue("footer.feedback.reply"));
			btnFeedback.GetComponentInChildren<TMP_Text>().SetTextSafe(LanguageManager.Instance.GetTextValue("footer.feedback.send"));
			// Registering this twice would send each feedback twice per click.
			btnFeedback.onClick.AddListener(OnSendClicked);
			isStarted = true;
		}
	}

	/// <summary>
	/// Checks if the feedback box is open and the player is currently typing some feedback.
	/// </summary>
	public bool IsSelected() {
		return inputFeedback.IsSelected();
	}

	/// <summary>
	/// Visibility is activeSelf, so during the hide tween, while the object is still active, Toggle
	/// calls Hide again.
	/// </summary>
	public void Toggle() {
		if (IsVisible()) {
			Hide();
		} else {
			Show();
		}
	}

	public void Show() {
		Start();
		var toggleRectRoot = GetComponent<RectTransform>();
		// Both fields are cleared on every Show, so an earlier unsent draft is dropped.
		inputFeedback.SetText(string.Empty);
		inputReply.SetText(string.Empty);
		gameObject.SetActive(true);
		inputFeedback.Select();
		// For example, a height of 200 and a yOffset of 25 give a target y of 225.
		float y = toggleRectRoot.sizeDelta.y + yOffset;
		toggleRectRoot
			.DOLocalPos(new Vector3(toggleRectRoot.localPosition.x, y, toggleRectRoot.localPosition.z), FEEDBACK_DRAWER_TIME_OUT)
			.SetEase(Ease.OutExpo)
			.Play();
	}

	public void Hide(bool immediately = false) {
		// An inactive object, or a request to hide immediately, skips the tween and deactivates at
		// once.
		if (gameObject.activeInHierarchy && !immediately) {
			transform.GetComponent<RectTransform>()
				.DOLocalMoveY(0, FEEDBACK_DRAWER_TIME_IN)
				.SetEase(Ease.OutExpo)
				.OnComplete(() => gameObject.SetActive(false))
				.Play();
		} else {
			gameObject.SetActive(false);
		}
	}

	private void OnSendClicked() {
		string text = inputFeedback.text.Trim();
		User user = Login.CurrentUser;

		// Whitespace-only text, or no logged-in user, sends nothing, but the drawer still hides.
		if (!string.IsNullOrEmpty(text) && user != null) {
			UserFeedback feedback = new UserFeedback {
				UserId = user.Id,
				Timestamp = System.DateTimeOffset.UtcNow,
				AtScreen = ScreenInfo.GetCurrentScreen().GetScreenNameKey(),
				Text = text,
				Contact = inputReply.text.Trim()
			};
			
			Server.SendFeedback(feedback, OnFeedbackSent);
		}

		Hide();
	}

	/// <summary>
	/// Only success raises an event. A failure, whatever its status, gives no feedback here.
	/// </summary>
	private void OnFeedbackSent(bool success, HttpStatusCode status) {
		if (success) {
			EventManager.TriggerEvent(EventManager.Event.OnDataSaved, this, null);
		}
	}

	private bool IsVisible() {
		return gameObject.activeSelf;
	}

}
