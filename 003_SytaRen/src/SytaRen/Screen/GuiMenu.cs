/*
 * A Unity menu overlay in which a logo button shows and hides a container of option buttons,
 * optionally behind a cover that hides the logo until it is clicked. SetOptions rebuilds the
 * option list from MenuOption values and wires each one to an EventManager event or a screen
 * transition. Show resets the content to hidden and records whether the cover applies.
 * ToggleContent reads that flag so the cover comes back whenever the content is hidden.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace SytaRen.Screen
{
	public class GuiMenu : MonoBehaviour
	{
		public enum MenuOption
		{
			Logout,
			Calibrate,
			Exit,
			EndReading,
			Read,
			ViewOwnStudent,
			DisplayArea
		}

		[SerializeField]
		private GuiMenuItem itemPrefab = null;
		[SerializeField]
		private TMP_Text header = null;
		[SerializeField]
		private Button logo = null;
		[SerializeField]
		private Button logoCover = null;
		[SerializeField]
		private Image logoCoverBg = null;
		[SerializeField]
		private RectTransform container = null;
		[SerializeField]
		private LayoutGroup options = null;

		/// <summary>
		/// Set only by Show. ToggleContent reads it to decide whether hiding the content should
		/// restore the cover.
		/// </summary>
		private bool covered = false;

		[ScreenTransition]
		public static ScreenTransition TransitionCalibrate()
		{
			return ScreenTransition.CreatePushTransition<GuiCalibration>();
		}

		[ScreenTransition]
		public static ScreenTransition TransitionStudent(User user)
		{
			return ScreenTransition.CreatePushTransition<GuiStudent, User>(user);
		}

		[ScreenTransition]
		public static ScreenTransition TransitionTrackerPosition()
		{
			return ScreenTransition.CreatePushTransition<GuiTrackerPosition>();
		}

		[Zenject.Inject]
		public EventManager EventManager { private get; set; }
		[Zenject.Inject]
		public ILoginManager Login { private get; set; }

		public void Awake()
		{
		}

		private void Start()
		{
			logo.onClick.AddListener(OnLogoClicked);
			logoCover.onClick.AddListener(OnLogoCoveredClicked);
		}

		private void Update()
		{
			// The IsShowingMenu check means Escape can only close the menu, because OnLogoClicked
			// toggles and the container is open at this point.
			if (Input.GetKeyUp(KeyCode.Escape) && IsShowingMenu())
			{
				OnLogoClicked();
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);
			// Hide turns off both the GameObject and the Canvas, and Show turns both back on.
			this.GetComponent<Canvas>().enabled = false;
			ToggleContent(false);
		}

		public void Show(bool logoCovered)
		{
			header.text = SmartLocalization.LanguageManager.Instance.GetTextValue("menu.header");
			ToggleContent(false);
			this.covered = logoCovered;
			logoCover.gameObject.SetActive(logoCovered);
			logoCoverBg.gameObject.SetActive(logoCovered);
			gameObject.SetActive(true);
			this.GetComponent<Canvas>().enabled = true;
		}

		public void SetOptions(MenuOption[] menuOptions)
		{
			// Clearing first stops repeated calls from stacking items. Duplicate entries in
			// menuOptions still produce duplicate buttons.
			options.transform.Clear(false);
			menuOptions.ForEach(o => this.AddOption(o));
		}

		public bool IsShowingMenu()
		{
			return container.gameObject.activeInHierarchy;
		}

		public void Dismiss()
		{
			ToggleContent(false);
		}

		public Image GetLogo()
		{
			return logo.GetComponent<Image>();
		}

		private void AddOption(MenuOption option)
		{
			switch (option)
			{
				case MenuOption.Calibrate:
					this.AddOption("menu.calibrate", () => this.EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionCalibrate()));
					break;

				case MenuOption.EndReading:
					this.AddOption("menu.endreading", () => EventManager.TriggerEvent(EventManager.Event.TerminateBook));
					break;

				case MenuOption.Logout:
					this.AddOption("menu.logout", () => EventManager.TriggerEvent(EventManager.Event.OnLogout));
					break;

				case MenuOption.Exit:
					this.AddOption("menu.quit", () => QuitApplication());
					break;

				case MenuOption.Read:
					this.AddOption("menu.read", () => EventManager.TriggerEvent(EventManager.Event.OnStudentLoggedIn));
					break;
				case MenuOption.ViewOwnStudent:
					// Login.CurrentUser is read inside the lambda, so it is taken when the item is
					// clicked, not when SetOptions runs.
					this.AddOption("menu.ownstudent", () => EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionStudent(Login.CurrentUser)));
					break;
				case MenuOption.DisplayArea:
					// Unlike Calibrate and ViewOwnStudent, this transition is raised with a null
					// sender.
					this.AddOption("menu.displayarea", () => EventManager.TriggerEvent(EventManager.Event.InvokeTransition, null, TransitionTrackerPosition()));
					break;

				// All seven declared members are handled above, so only an out-of-range value,
				// such as a cast integer, reaches this warning.
				default:
					Debug.LogWarningFormat("No action ready for MenuOption.{0}", option);
					break;
			}
		}

		private void QuitApplication()
		{
			EventManager.TriggerEvent(EventManager.Event.OnApplicationQuit);
			Dismiss();
		}

		private void AddOption(string text, UnityEngine.Events.UnityAction onClick)
		{
			GuiMenuItem btn = Instantiate<GuiMenuItem>(itemPrefab);
			// Passing false keeps the prefab's local transform so the LayoutGroup can position the
			// new item.
			btn.transform.SetParent(options.transform, false);
			btn.SetText(SmartLocalization.LanguageManager.Instance.GetTextValue(text));
			btn.SetClick(onClick);
		}

		private void OnLogoCoveredClicked()
		{
			// Clicking the cover opens the content and removes the cover in a single step.
			container.gameObject.SetActive(true);
			logoCover.gameObject.SetActive(false);
			logoCoverBg.gameObject.SetActive(false);
		}

		private void OnLogoClicked()
		{
			// activeInHierarchy is also false when this menu's own GameObject is inactive.
			bool isShowing = container.gameObject.activeInHierarchy;
			ToggleContent(!isShowing);
		}

		private void ToggleContent(bool toShow)
		{
			container.gameObject.SetActive(toShow);
			// With covered true, hiding the content (toShow false) shows the cover and showing the
			// content hides it. With covered false, the cover always stays hidden.
			logoCover.gameObject.SetActive(covered && !toShow);
			logoCoverBg.gameObject.SetActive(covered && !toShow);
		}
	}
}
