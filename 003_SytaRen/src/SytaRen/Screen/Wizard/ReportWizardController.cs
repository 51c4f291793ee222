/*
 * Drives a two-tab wizard that creates or edits a report. The first tab holds the title,
 * description and, only for a report without an id, a template choice. The second tab shows either
 * the planned readings of the report's basis group or a date range plus a user table, depending on
 * whether BasisGroup is set. OnWizardConfigured fills labels and current values and starts server
 * requests whose callbacks fill the dropdown and tables later. OnWizardCompleted copies the values
 * back into the same report object and hands it to saveReport. The component keys are string
 * literals that must match across config, setup, callbacks and completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SytaRen;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Screen.Wizard;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Screen.Wizard
{
	public class ReportWizardController : IWizardController
	{
		/// <summary>
		/// Edited in place: OnWizardCompleted writes the form values straight into this object.
		/// </summary>
		private readonly TransferModel.Report.Report report;
		private readonly Action<TransferModel.Report.Report> saveReport;
		/// <summary>
		/// Called whenever a start date later than the end date is seen, both while editing and on
		/// completion.
		/// </summary>
		private readonly Action onErrorDates;

		public ReportWizardController(TransferModel.Report.Report report, Action<TransferModel.Report.Report> saveReport, Action onErrorDates)
		{
			this.report = report;
			this.saveReport = saveReport;
			this.onErrorDates = onErrorDates;
		}

		public GuiWizard.Config GetWizardConfig()
		{
			GuiWizard.Config config = new GuiWizard.Config(this);
			config.CompleteButtonTextKey = "main.save";
			// Header choice and the template components below both depend
			// on HasId().
			config.HeaderTextKey = report.HasId() ? "wizard.report.header.edit" : "wizard.report.header.create";

			// Tab titles are resolved to text here, while header and button values are passed as
			// localization keys.
			var tab0Title = SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.report.steps0");
			var tab = config.AddTab(tab0Title);
			tab.AddComponent("labelTitle", GuiWizard.WizComponentType.Header);
			tab.AddComponent("inputTitle", GuiWizard.WizComponentType.Input);
			if (!report.HasId())
			{
				tab.AddComponent("labelTemplate", GuiWizard.WizComponentType.Header);
				tab.AddComponent("ddTemplate", GuiWizard.WizComponentType.Dropdown);
			}
			tab.AddComponent("labelDesc", GuiWizard.WizComponentType.Header);
		    tab.AddComponent("inputDesc", GuiWizard.WizComponentType.InputMultiLine);

            var tab1Title = SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.report.steps1");
			tab = config.AddTab(tab1Title);
			// A missing BasisGroup means the report is user-based, so the else branches here and
			// in the later methods read BasisUsers instead.
			if (report.Info.BasisGroup != null)
			{
				tab.AddComponent("labelReadings", GuiWizard.WizComponentType.Header);
				tab.AddComponent("tableReadings", GuiWizard.WizComponentType.SimpleSelector);
			}
			else
			{
				tab.AddComponent("labelRange", GuiWizard.WizComponentType.Header);
				tab.AddComponent("dateStart", GuiWizard.WizComponentType.DateSelector);
				tab.AddComponent("dateEnd", GuiWizard.WizComponentType.DateSelector);
				tab.AddComponent("labelUsers", GuiWizard.WizComponentType.Header);
				tab.AddComponent("tableUsers", GuiWizard.WizComponentType.SimpleSelector);
			}

			return config;
		}

		public void OnWizardConfigured(GuiWizard wizard)
		{
			UnityDebug.LogMethod(wizard.GetScreenNameKey());

			wizard.SetComponentText("labelTitle", "wizard.report.title");
			wizard.GetWizardComponent<TMP_InputField>("inputTitle").SetPlaceholder(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.report.title.placeholder"));
			if (!report.HasId())
			{
				wizard.SetComponentText("labelTemplate", "wizard.report.template");
				// The reply arrives asynchronously; the template dropdown stays empty until
				// OnReportTemplatesReady fills it.
				wizard.Server.GetReportTemplatesForInstitution(report.Info.InstitutionId, (r, s)=>OnReportTemplatesReady(wizard, r, s));
			}
			wizard.SetComponentText("labelDesc", "wizard.report.description");
			wizard.GetWizardComponent<TMP_InputField>("inputDesc").SetPlaceholder(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.report.description.placeholder"));

			if (report.Info.BasisGroup != null)
			{
				wizard.SetComponentText("labelReadings", "wizard.report.readings");
				wizard.GetWizardComponent<GuiWizSimpleSelector>("tableReadings").SetHeaders(SmartLocalization.LanguageManager.Instance.GetTextArray("wizard.report.readingstable"));
				wizard.Server.GetPlannedReadings(report.Info.BasisGroup.ReadingGroupId, (list, status) => OnPlannedReadingsReady(wizard, list, status));
			}
			else
			{
				wizard.SetComponentText("labelRange", "wizard.report.range");
				DateSelector start = wizard.GetWizardComponent<DateSelector>("dateStart");
				DateSelector end = wizard.GetWizardComponent<DateSelector>("dateEnd");
				start.SetLabel(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.report.rangefrom"));
				start.SetDate(report.Info.BasisUsers.DateStart.LocalDateTime);
				// Each listener reads the other selector's current date, so every change compares
				// the pair as it stands now.
				start.OnDateChanged.AddListener((d)=>OnDateChanged(d, end.GetDate()));
				end.SetLabel(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.report.rangeto"));
				end.SetDate(report.Info.BasisUsers.DateEnd.LocalDateTime);
				end.OnDateChanged.AddListener((d)=>OnDateChanged(start.GetDate(), d));

				wizard.SetComponentText("labelUsers", "wizard.report.users");
				GuiWizSimpleSelector table = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableUsers");
				table.SetHeaders(SmartLocalization.LanguageManager.Instance.GetTextArray("wizard.report.userstable"));
				// Sorting is configured before any rows exist; OnUsersReady calls Resort after
				// filling the table so the loaded users follow this order.
				table.table.SetHeadersSortable(true);
				table.table.SetHeaderToggle(2);
				table.table.SortByColumn(2, false, 0, true);
				wizard.Server.GetUsersForInstitution(report.Info.InstitutionId, (r, s) => OnUsersReady(wizard, r, s));
			}

			// Title and description are set right away and do not depend on any server reply.
			wizard.GetWizardComponent<TMP_InputField>("inputTitle").SetText(report.Info.Title);
			wizard.GetWizardComponent<TMP_InputField>("inputDesc").SetText(report.Info.Description);
		}

		private void OnUsersReady(GuiWizard wizard, List<User> response, HttpStatusCode status)
		{
			// On any status other than OK the user table is left empty.
			if (status == HttpStatusCode.OK)
			{
				GuiWizSimpleSelector table = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableUsers");
				table.SetContent(response, (u)=>u.FullName, (u)=>u.InstitutionGroups.First().Name);

				// Users already listed in BasisUsers.UserIds start out selected, so editing keeps
				// the earlier choice.
				table.ToggleRows(response.Where(u => report.Info.BasisUsers.UserIds.Contains(u.Id)));
				table.table.Resort();
			}
		}

		private void OnDateChanged(DateTime start, DateTime end)
		{
			// Only a strictly later start counts as an error; equal dates pass.
			if (start.CompareTo(end) > 0)
			{
				onErrorDates();
			}
		}

		private void OnReportTemplatesReady(GuiWizard wizard, List<ReportTemplate> response, HttpStatusCode status)
		{
			if (status == HttpStatusCode.OK)
			{
				var dropdown = wizard.GetWizardComponent<TMP_Dropdown>("ddTemplate");
				
				dropdown.SetOptions(response, (t)=>t.GetLocalizedTitle(), true);
				// An existing template id selects that template. Otherwise the entry whose
				// TitleKey is "report.template.standard" is chosen if the list contains one; if
				// not, the dropdown's selection is left unchanged.
				if (report.Info.ReportTemplateId.HasValue)
				{
					dropdown.value = response.FindIndex(t => t.Id == report.Info.ReportTemplateId.Value);
				}
				else
				{
					var index = response.FindIndex(t => t.TitleKey == "report.template.standard");
					if(index >= 0) dropdown.value = index;
				}
			}
		}

		private void OnPlannedReadingsReady(GuiWizard wizard, List<PlannedReading> response, HttpStatusCode status)
		{
			// Hidden readings never appear. The filter is a lazy query, so it runs again when the
			// selected rows are computed below.
			var readings = response.Where(r => !r.IsHidden);
			GuiWizSimpleSelector table = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableReadings");
			table.SetContent(readings, (r)=>r.Title);

			table.ToggleRows(readings.Where(pr => report.Info.BasisGroup.ReadingIds.Contains(pr.Id)));
		}

		[CanBeNull]
		public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
		{
			return null;
		}

		[CanBeNull]
		public bool OnWizardCompleted(GuiWizard wizard)
		{
			// Title and description are written before the date check, so they stay changed on the
			// report even when completion is refused.
			report.Info.Title = wizard.GetWizardInputText("inputTitle");
			report.Info.Description = wizard.GetWizardInputText("inputDesc");

			if (!report.HasId())
			{
				// The Id comes from the tag of the selected dropdown option, so the template list
				// must have loaded by now.
				report.Info.ReportTemplateId = wizard.GetWizardComponent<TMP_Dropdown>("ddTemplate").GetTag<ReportTemplate>().Id;
			}

			if (report.Info.BasisGroup != null)
			{
				report.Info.BasisGroup.ReadingIds = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableReadings").GetToggledElements<PlannedReading>().Select(pr => pr.Id).ToList();
			}
			else
			{
				var start = wizard.GetWizardComponent<DateSelector>("dateStart").GetDate();
				var end = wizard.GetWizardComponent<DateSelector>("dateEnd").GetDate();
				// This check matches OnDateChanged's condition, so onErrorDates fires and the
				// wizard stays open. The dates and user ids are left untouched because the return
				// comes before they are assigned.
				if (end < start)
				{
					OnDateChanged(start, end);
					return false;
				}
				report.Info.BasisUsers.DateStart = start;
				report.Info.BasisUsers.DateEnd = end;
				report.Info.BasisUsers.UserIds = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableUsers").GetToggledElements<User>().Select(u => u.Id).ToList();
			}

			if (report.Id == 0L)
			{
				//Should only happen during creation wizard
				var reportTemplate = wizard.GetWizardComponent<TMP_Dropdown>("ddTemplate").GetTag<ReportTemplate>();
				// Takes the same selected tag whose Id was stored above.
				report.ReflectTemplateSelection(reportTemplate);
			}

			// Reached only after the date check passed, so saveReport never receives an inverted
			// range.
			saveReport(report);
			return true;
		}
	} //class
} //namespace
