/*
 * Builds one details row for a planned reading and fills it as soon as it is created. The nested
 * factory instantiates the row prefab through the DI container and then calls SetReading.
 * SetReading collects the planned and performing users and decides whether the edit button stays.
 * It then writes one table row per user, with a replay link for those who performed and an
 * exclusion toggle for those who did not. Toggle changes update the reading's UsersExcluded list
 * and are sent to the server.
 */
using System.Linq;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using Zenject;
using SytaRen.Services;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using SytaRen.Extensions;
using SytaRen.Web;
using SytaRen.Table;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace SytaRen
{
	public class GuiReadingDetailsRow : MonoBehaviour {

		public class Factory: PlaceholderFactory<GuiReadingDetailsRow>
		{
			public class Custom: IFactory<GuiReadingDetailsRow>
			{
				[Inject]
				public DiContainer Container { get; set; }
				
				/// <summary>
				/// Instantiates through the container, so the row's [Inject] properties are filled
				/// before it is returned.
				/// </summary>
				public GuiReadingDetailsRow Create()
				{
					return Container.InstantiatePrefabResourceForComponent<GuiReadingDetailsRow>(
						"Instantiate/General/DRASATORReadingDetailsRow");
				}
			}
			
			/// <summary>
			/// The returned row is already filled, because SetReading runs before any Start of the
			/// new component.
			/// </summary>
			public GuiReadingDetailsRow Create(PlannedReading reading, IEnumerable<User> users)
			{
				var component = Create();
				component.SetReading(reading, users);
				return component;
			}
		}
		
		/// <summary>
		/// Wraps the replay arguments in a push transition; the callbacks in SetReading raise it
		/// through InvokeTransition.
		/// </summary>
		[ScreenTransition]
		public static ScreenTransition TransitionShowReplay(GuiReplay.ReplayArguments args)
		{
			return ScreenTransition.CreatePushTransition<GuiReplay, GuiReplay.ReplayArguments>(args);
		}

		[SerializeField] private DRASATORComboButton editReading = null;
		[SerializeField] private TMP_Text labelHint = null;
		[SerializeField] private RectTransform divider = null;
		[SerializeField] private TableView table = null;
		[SerializeField] private Color colorInferred = Color.gray;
		
		[Inject] public EventManager EventManager { private get; set; }
		[Inject] public IServerAPI Server { private get; set; }
		[Inject] public MarkdownTrigger.Factory MarkdownFactory { private get; set; }
		
		/// <summary>
		/// Only sets localized texts; the row content comes from SetReading, which the factory
		/// calls before this runs.
		/// </summary>
		private void Start() {
			editReading.GetComponentInChildren<TMP_Text>().text = SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.reading.header.edit");
			labelHint.text = SmartLocalization.LanguageManager.Instance.GetTextValue("reading.popup.hint");
		}
		private void Update() {}

		//- Actions
		public Button.ButtonClickedEvent onClick { get { return GetComponent<Button>().onClick; } }
		
		//- Internal

		public void SetReading(PlannedReading reading, IEnumerable<User> users)
		{
			// The query is lazy and runs again at each use below. Every id must exist in users, or
			// First throws. Example: Users {3,5} and MemberPerformed keys {5,7} give {3,5,7}.
			// Those three users are ordered by FullName.
			var allUsers = (reading.MemberPerformed != null ? reading.Users.Union(reading.MemberPerformed.Keys) : reading.Users)
				.Distinct()
				.Select(i => users.First(u => i == u.Id))
				.OrderBy(s => s.FullName);

			// Editing stays offered for a chained reading, when nobody has performed, or when at
			// least one listed user has not performed. Once every user has performed, the button
			// and its divider are hidden.
			if (reading.Chain != null || reading.MemberPerformed == null || !allUsers.All(u => reading.MemberPerformed.ContainsKey(u.Id)))
			{
				editReading.OnClick.RemoveAllListeners();
				editReading.OnClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnEditReading, this, reading));
				editReading.SetIcon("edit_pencil");
			}
			else
			{
				editReading.gameObject.SetActive(false);
				divider.gameObject.SetActive(false);
			}

			if (reading.Chain == null)
			{
				// User rows start at index 2, so the first user goes in row 2 and the next in row
				// 3.
				var rowIdx = 2;
				foreach (var u in allUsers)
				{
					System.Action action = null;

					// Only users with a recorded performance get a clickable name, which opens
					// their replay.
					if (reading.MemberPerformed != null && reading.MemberPerformed.ContainsKey(u.Id))
					{
						var replayArgs = new GuiReplay.ReplayArguments(reading.MemberPerformed[u.Id]);
						action = () => EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(replayArgs));
					}
			
					table.WriteInCell(rowIdx, 1, u.FullName, action);
					// A null MemberPerformed means nobody has performed, as the earlier test allows.
					if (reading.MemberPerformed == null || !reading.MemberPerformed.ContainsKey(u.Id))
					{
						var finalUser = u;
						// The toggle starts on unless the user is in UsersExcluded, and each
						// change goes to OnUserExclusionChanged.
						var toggle = table.AddToggleInCell(rowIdx, 2, !reading.UsersExcluded.Contains(u.Id),
							b => OnUserExclusionChanged(reading, finalUser, b), u);
						toggle.SecureComponent<TableLayoutElement>().horizontalAlignment = TableLayoutElement.HorizontalAlignment.Left;
					}
					
					++rowIdx;
				}
			}
			else
			{
				// A chained reading gets no user rows, so the hint is hidden.
				labelHint.gameObject.SetActive(false);
			}
			
			// The help trigger is attached to the edit button even when the button was hidden
			// above.
			var im = MarkdownFactory.Create(editReading.gameObject);
			im.IconAnchor = new Vector2(1f, 0.5f);
			im.TextAssetKey = "help.readings.globaledit";
		}

		private void OnUserExclusionChanged(PlannedReading reading, User user, bool isOn)
		{
			// Turning the toggle on removes the exclusion. Turning it off adds the id only if it
			// is absent, so the list never holds duplicates.
			if (isOn)
			{
				reading.UsersExcluded.Remove(user.Id);
			}
			else if (!reading.UsersExcluded.Contains(user.Id))
			{
				reading.UsersExcluded.Add(user.Id);
			}

			// The server receives the inverse of the toggle, so off means excluded.
			Server.ExcludeUserFromPlannedReading(reading.Id, user.Id, !isOn);
		}
	}
}
