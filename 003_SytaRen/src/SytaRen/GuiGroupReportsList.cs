/*
 * Lists a reading group's reports in a table and offers a button to request a new report. Start
 * does its setup only once, guarded by isStarted: it labels the button from localized text, builds
 * the table controller through the injected factory and wires the click. ClearTable calls Start
 * first, so PopulateTable works even before Unity has started the component.
 */
using System.Collections;
using System.Collections.Generic;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;

namespace SytaRen
{
    public class GuiGroupReportsList : MonoBehaviour
    {
        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject]
        public ILoginManager Login { private get; set; }
        [Inject]
        public ReportTableController.Factory TableFactory { private get; set; }

        [SerializeField]
        DRASATORComboButton btnCreateReport = null;
        [SerializeField]
        TableView tableReports = null;

        ReportTableController tableController = null;

        bool isStarted = false;

        ReadingGroup group;

        // Use this for initialization
        void Start()
        {
            if (!isStarted)
            {
                btnCreateReport.ToggleIcon(false);
                btnCreateReport.SetTextRight(LanguageManager.Instance.GetTextValue("report.create"));
                tableController = TableFactory.Create(tableReports);
                btnCreateReport.OnClick.AddListener(CreateReportClicked);
                isStarted = true;
            }
        }

        // Update is called once per frame
        void Update()
        {
        }

        public void ClearTable()
        {
            Start();
            tableController.ClearTable();
        }

        public void PopulateTable(ReadingGroup group, IEnumerable<ReportInfo> reports, List<ReportTemplate> templates)
        {
            // The group is kept for CreateReportClicked; it stays null until the first
            // PopulateTable, so earlier clicks do nothing.
            this.group = group;
            ClearTable();
            tableController.SetReports(reports, templates);
        }

        void CreateReportClicked()
        {
            if (group == null)
            {
                return;
            }
            // The new report carries the group's id and institution, with the logged-in user as
            // creator; here it is only announced through OnCreateReport, not added to the table.
            Report report = new Report(group.Id);
            report.Info.InstitutionId = group.InstitutionId;
            report.Info.CreatorId = Login.CurrentUser.Id;
            EventManager.TriggerEvent(EventManager.Event.OnCreateReport, this, report);
        }

    }
}
