/*
 * Fills a table with the non-hidden reports and handles interaction with each row. Clicking a row
 * toggles a details row inserted right under it. A bin button in column 4 opens a yes/no dialog,
 * and yes hides the report, saves it through the server API and removes its row. Rows are tagged
 * with the report Id, which is how details and deletions find them again. showingDetails holds the
 * Id of the report whose details are open, or -1, and it survives a table rebuild so SetReports
 * can reopen those details.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.Table;
using SytaRen.TransferModel.Report;
using SytaRen.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

namespace SytaRen
{
    public class ReportTableController
    {
        public class Factory : PlaceholderFactory<TableView, ReportTableController>
        {
            public class Custom : IFactory<TableView, ReportTableController>
            {
                [Inject] public DiContainer Container { private get; set; }
                public ReportTableController Create(TableView table)
                {
                    return Container.Instantiate<ReportTableController>(new object[] { table });
                }
            }
        }

        [Inject] public EventManager EventManager { private get; set; }
        [Inject] public System.Globalization.CultureInfo Culture { private get; set; }
        [Inject] public IServerAPI Server { private get; set; }
        [Inject] public GuiReportDetailsRow.Factory DetailsFactory { private get; set; }

        private TableView table = null;
        private long showingDetails = -1;

        public ReportTableController(TableView table, MarkdownTrigger.Factory markdownFactory)
        {
            this.table = table;

            table.SetHeaders(SmartLocalization.LanguageManager.Instance.GetTextArray("report.columns"));
            table.SetCustomSortingByTag(0);
            table.SetColumnWeak(0);
            table.SetColumnWeak(1);

            // Header cells 0–3 each get a help trigger with their own localized help key.
            DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(0), "help.reports.title");
            DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(1), "help.reports.basis");
            DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(2), "help.reports.range");
            DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(3), "help.reports.delete", new Vector2(1.0f, 0.0f));
        }
        public void SetReports(IEnumerable<ReportInfo> reports, IEnumerable<ReportTemplate> templates)
        {
            // Hidden reports are skipped, and rows are added oldest first by CreationTime. New
            // rows are appended to whatever the table already holds.
            foreach (var r in reports.Where(r => !r.Hidden).OrderBy(r => r.CreationTime))
            {
                var finalReport = r; // access to modified closure issue in c#
                Action action = () => ShowDetails(finalReport);

                int newRow = table.WriteToNewRow(action, r.Id, true, r.Title, r.GetBasisText(), r.GetRangeText(Culture));

                DRASATORUtils.PlaceHoverButtonInTable(table, newRow, 4, "Sprites/garbage_bin_default", () => ShowDeleteDialog(finalReport));
            }
            // showingDetails is reset before ShowDetails is called, because that method closes,
            // rather than opens, the details whose Id matches it. If the report is gone, the state
            // is simply cleared.
            if (showingDetails >= 0)
            {
                var show = reports.FirstOrDefault(r => !r.Hidden && r.Id == showingDetails);
                if (show != null)
                {
                    showingDetails = -1;
                    ShowDetails(show);
                }
                else showingDetails = -1;
            }
        }
        public void ClearTable()
        {
            table.Clear();
        }
        public void DismissPopup()
        {
            RemoveDetails();
        }
        private void ShowDeleteDialog(ReportInfo report)
        {
            var args = new GuiDialog.Args();
            args.Header = SmartLocalization.LanguageManager.Instance.GetTextValue("report.dialog.header");
            args.Subtitle = SmartLocalization.LanguageManager.Instance.GetTextValue("report.dialog.question");
            args.AddOption(SmartLocalization.LanguageManager.Instance.GetTextValue("main.no"), (dialog) => dialog.Dismiss());
            args.AddOption(SmartLocalization.LanguageManager.Instance.GetTextValue("main.yes"), (dialog) => RemoveReport(dialog, report));
            args.AutoHide = false;
            var transition = ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this.table, transition);
        }

        private void ShowDetails(ReportInfo report)
        {
            int row = table.GetRowOfTag(report.Id);
            if (report.Id == showingDetails)
            {
                RemoveDetails();
                return;
            }
            RemoveDetails();
            // The row is looked up again after RemoveDetails, because deleting a details row above
            // this report shifts its index; for example, with details open at row 3, a clicked
            // report at row 5 moves to row 4.
            row = table.GetRowOfTag(report.Id);
            showingDetails = report.Id;
            table.InsertEmptyRow(row + 1);

            var details = DetailsFactory.Create(report);
            details.onClick.AddListener(RemoveDetails);
            table.AddInCell(row + 1, 0, 1, -1, details.gameObject);
            // Scrolling is deferred to the next frame, after the new details row has been added.
            table.StartNextFrame(() =>
            {
                table.ScrollToRow(row + 1, DRASATORConstants.TIME_ANIMATE_SCROLL_TABLE);
            });
        }
        private void RemoveDetails()
        {
            if (showingDetails < 0)
                return;

            // The details row always sits directly under its report's row.
            int deleteDetails = table.GetRowOfTag(showingDetails) + 1;
            table.DeleteRow(deleteDetails);
            showingDetails = -1;
        }
        private void RemoveReport(GuiDialog dialog, ReportInfo report)
        {
            // Details must be closed first, because RemoveDetails finds the details row from the
            // report's own row, which is deleted below.
            if (showingDetails == report.Id) RemoveDetails();
            report.Hidden = true;
            // The dialog is dismissed only in the server callback after saving. The row is removed
            // right away using the report Id, the same tag it was written with.
            Server.SaveReportInfo(report, (r, s) => dialog.Dismiss());
            table.DeleteRow(report.Id);
        }
    }
}
