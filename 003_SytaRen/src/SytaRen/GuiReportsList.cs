/*
 * Shows reports for the selected institution, or for one student, through a ReportTableController.
 * SetEnvironment must be called before UpdateReports; without it users is null and UpdateReports
 * only clears the table. UpdateReports starts a loading task with a templates job and a parallel
 * reports job, and OnReportsLoaded passes both lists to the controller. The create button raises
 * OnCreateReport with a new one-week report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using TMPro;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace SytaRen
{
	public class GuiReportsList : MonoBehaviour {

		[SerializeField] private DRASATORComboButton btnCreate = null;
		[SerializeField] private SearchField search = null;
		[SerializeField] private Table.TableView tableReports = null;
		
		[Inject] public EventManager EventManager { private get; set; }
		[Inject] public ILoginManager Login { private get; set; }
		[Inject] public LoadingTask.Factory TaskFactory { private get; set; }
		[Inject] public ReportTableController.Factory TableFactory { private get; set; }
		
		private void Awake() {
		}

		private ReportTableController controller = null;
		private User user = null;
		private Dictionary<long, User> users = null;
		private List<ReportTemplate> templates = null;
		
		private void Start()
		{
			// The null check lets UpdateReports call Start directly before Unity does, without
			// wiring the buttons twice.
			if(controller == null)
			{
				controller = TableFactory.Create(tableReports);
				
				if (btnCreate != null)
				{
					btnCreate.SetText("+");
					btnCreate.SetTextRight(SmartLocalization.LanguageManager.Instance.GetTextValue("report.create"));
					btnCreate.ToggleIcon(false);
					btnCreate.OnClick.AddListener(CreateReportClicked);
				}
				
				if (search != null)
				{
					// Each search edit closes any open popup from the controller, then filters the
					// table.
					search.onValueChanged.AddListener(s => controller.DismissPopup());
					search.onValueChanged.AddListener(s => tableReports.SearchAndActivate(s));
				}
			}
		}

		public void SetEnvironment(IEnumerable<User> users)
		{
			// A null user selects the institution-wide report query in UpdateReports.
			user = null;
			// ToDictionary throws if two users share an Id.
			this.users = users.ToDictionary(u => u.Id, u => u);
		}
		
		public void SetEnvironment(User user, IEnumerable<User> users)
		{
			this.user = user;
			this.users = users.ToDictionary(u => u.Id, u => u);
		}

		public void UpdateReports()
		{
			Start();
			
			// Existing rows are cleared before the new data arrives.
			controller.ClearTable();

			if (users != null)
			{
				var instId = Login.SelectedInstitution.Id;
				var task = TaskFactory.Create("GuiReportsList.UpdateReports").AddJob(
					"GetReportTemplatesForInstitution",
					t => t.Server.GetReportTemplatesForInstitution(instId,
						(r, s) => t.MarkJobComplete("templates", r, s),
						(e, s) => t.MarkJobFailed())).SetOnComplete(OnReportsLoaded);
				
				// The parallel job picks its source from user: all reports of the institution, or
				// only those of the chosen student.
				if (user == null)
				{
					task.AddParallelJob(
						"GetReportInfosForInst",
						(t, idx) => t.Server.GetReportInfosForInst(instId,
							(r, s) => t.MarkJobComplete("reports", r, s, idx),
							(e, s) => t.MarkJobFailed(idx)));
				}
				else
				{
					task.AddParallelJob(
						"GetReportInfosForStudent",
						(t, idx) => t.Server.GetReportInfosForStudent(user.Id, instId,
							(r, s) => t.MarkJobComplete("reports", r, s, idx),
							(e, s) => t.MarkJobFailed(idx)));
				}

				EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
			}
		}
		
		/// <summary>
		/// Both lists are read under the keys that the jobs stored them with. On failure the table
		/// stays cleared.
		/// </summary>
		private void OnReportsLoaded(LoadingCarry carry, bool isSuccess)
		{
			if (isSuccess)
			{
				templates = carry.GetValue<List<ReportTemplate>>("templates");
				var reports = carry.GetValue<List<ReportInfo>>("reports");
				controller.SetReports(reports, templates);
			}
		}

		private void CreateReportClicked()
		{
			var dateEnd = DateTime.Now;
			// dateStart lies a week before dateEnd, and the Report receives the earlier date first,
			// so the range covers the past week; for example, today minus 7 days up to now.
			var dateStart = dateEnd.AddDays(-7); // default one week back in time
			Report report;

			// With a student selected, the new report includes that student. Otherwise it starts
			// with an empty id array.
			if(user != null){
				report = new Report(dateStart, dateEnd, new[]{ user.Id });
			}else{
				report = new Report(dateStart, dateEnd, new long[]{});
			}
			
			// The report is tied to the selected institution and to the logged-in user as its
			// creator.
			report.Info.InstitutionId = Login.SelectedInstitution.Id;
			report.Info.CreatorId = Login.CurrentUser.Id;
			
			EventManager.TriggerEvent(EventManager.Event.OnCreateReport, this, report);
		}
	}
}
