/*
 * Shows the edit buttons for one report. SetReport keeps the report and clones the edit button
 * once per included user, sorted by name, so each clone opens the report for its own user. The
 * original button opens it with no user. Both paths go through EditReportClicked, which pushes the
 * report screen with the report and the optional user.
 */
using System.Linq;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using Zenject;
using SytaRen.Services;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.User;
using SytaRen.Extensions;
using SytaRen.Web;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
	public class GuiReportDetailsRow : MonoBehaviour {
		
		public class Factory: PlaceholderFactory<GuiReportDetailsRow>
		{
			public class Custom: IFactory<GuiReportDetailsRow>
			{
				[Inject]
				public DiContainer Container { get; set; }
				
				public GuiReportDetailsRow Create()
				{
					return Container.InstantiatePrefabResourceForComponent<GuiReportDetailsRow>(
						"Instantiate/Report/DRASATORReportDetailsRow");
				}
			}
			
			/// <summary>
			/// Fills the row immediately, before Start sets the template button's icon and text.
			/// </summary>
			public GuiReportDetailsRow Create(ReportInfo report)
			{
				var component = Create();
				component.SetReport(report);
				return component;
			}
		}
		
		[ScreenTransition]
		public static ScreenTransition TransitionShowReport(ReportInfo report, User user = null)
		{
			return ScreenTransition.CreatePushTransition<GuiReport, ReportInfo, User>(report, user);
		}
		
		[SerializeField] private DRASATORComboButton editReport = null;
		[SerializeField] private LayoutGroup buttonArea = null;
		
		[Inject] public EventManager EventManager { private get; set; }
		[Inject] public MarkdownTrigger.Factory MarkdownFactory { private get; set; }
		
		private ReportInfo report;

		private void Start() {
			editReport.SetIcon("edit_pencil");
			editReport.SetText(SmartLocalization.LanguageManager.Instance.GetTextValue("report.edit"));
		}
		private void Update() {}

		//- Actions
		public Button.ButtonClickedEvent onClick { get { return GetComponent<Button>().onClick; } }
		
		//- Internal
		
		public void SetReport(ReportInfo report) {
			
			this.report = report;
			
			// set up edit buttons
			editReport.OnClick.RemoveAllListeners();
			var users = report.InclUsers.OrderBy(u => u.FullName);
			// The counter starts at 2 only so that the first clone can be recognised, and that
			// clone alone gets the per-user help trigger.
			var i = 2;
			foreach (var finalStudent in users)
			{
				var callback = new System.Action(() => EditReportClicked(finalStudent));
				// Each clone copies the template while it has no runtime listener, so each clone
				// gets only its own callback below.
				var button = Instantiate(editReport);
				button.gameObject.SetActive(true);
				button.SetText(finalStudent.FullName);
				button.SetIcon("edit_pencil");
				button.OnClick.RemoveAllListeners();
				button.OnClick.AddListener(callback.Invoke);
				// Passing false keeps the clone's local layout values instead of its world
				// position.
				button.transform.SetParent(buttonArea.transform, false);
				if(i == 2)
				{
					MarkdownFactory.PlaceMarkdownTrigger (button.gameObject, "help.reports.useredit");
				}
				i++;
			}
			// The template itself is wired last and opens the report with a null user.
			editReport.OnClick.AddVisibleListener(EditReportButtonClicked);
			MarkdownFactory.PlaceMarkdownTrigger (editReport.gameObject, "help.reports.globaledit");
			// Forces an immediate layout pass so the added buttons are sized at once.
			Canvas.ForceUpdateCanvases();
		}
		private void EditReportButtonClicked()
		{
			EditReportClicked(null);
		}
		
		private void EditReportClicked(User student = null)
		{
			UnityDebug.LogMethod(student);
			EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReport(report, student));
		}
	}
}
