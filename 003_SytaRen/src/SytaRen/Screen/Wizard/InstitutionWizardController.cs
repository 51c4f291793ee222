/*
 * Builds a one-tab wizard that lists an institution's teachers in a toggle table and, on save,
 * reports whose authorization at that institution changed. GetWizardConfig declares a header and a
 * selector. OnWizardConfigured binds them, shows a placeholder and asks the server for the
 * teachers. The response callback fills the table and pre-toggles rows from each user's
 * AuthorizedAtInst list. OnWizardCompleted compares the toggles against those lists, updates the
 * users and passes only the changed ones on. teachersTable is set during configuration and used by
 * every later callback, so configuration must come first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SytaRen.Extensions;
using SytaRen.Table;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using SmartLocalization;
using TMPro;


namespace SytaRen.Screen.Wizard {

    public class InstitutionWizardController : IWizardController
    {

        private readonly TransferModel.Customer.Institution institution;
        private readonly Action<List<User>> onWizardCompleted;

        private User curUser;

        /// <summary>
        /// Assigned in OnWizardConfigured; both server callbacks and OnWizardCompleted dereference
        /// it.
        /// </summary>
        private GuiWizSimpleSelector teachersTable;


        public InstitutionWizardController(TransferModel.Customer.Institution inst, User currentUser, Action<List<User>> onWizardCompleted)
        {
            institution = inst;
            this.onWizardCompleted = onWizardCompleted;
            curUser = currentUser;

        }

        public GuiWizard.Config GetWizardConfig()
        {
            GuiWizard.Config cfg = new GuiWizard.Config(this);

            cfg.CompleteButtonTextKey = "main.save";
            cfg.HeaderText = institution.Name;

            var tab = cfg.AddTabFirst(LanguageManager.Instance.GetTextValue("wizard.inst.steps0"));
            tab.AddComponent("labelTeachers", GuiWizard.WizComponentType.Header);
            tab.AddComponent("tableTeachers", GuiWizard.WizComponentType.SimpleSelector);

            return cfg;
        }

        public void OnWizardConfigured(GuiWizard wizard)
        {
            wizard.SetComponentText("labelTeachers", "wizard.inst.header");
            teachersTable = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableTeachers");
            teachersTable.SetHeaders(LanguageManager.Instance.GetTextArray("wizard.inst.tableheaders"));
            teachersTable.table.SetHeadersSortable(true);
            teachersTable.table.SetHeaderToggle(1);
            
            // A centered placeholder stays visible until one of the server callbacks below
            // rewrites the table.
            var t = teachersTable.table.WriteInCell(0, 0, 1, -1, LanguageManager.Instance.GetTextValue("wizard.inst.tableplaceholder"));
            t.alignment = TextAlignmentOptions.Center;
            
            // The result comes back through OnExternalTeachersResponse or OnExternalTeachersError,
            // not as a return value.
            wizard.Server.GetInstitutionTeachers(institution.Id, OnExternalTeachersResponse, OnExternalTeachersError);
        }

        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
        {
            return null;
        }

        public bool OnWizardCompleted(GuiWizard wizard)
        {
            List<User> changes = new List<User>();
            
            var allRows = teachersTable.GetElements<User>();
            var actvRows = teachersTable.GetToggledElements<User>();

            // Example: a row toggled on whose AuthorizedAtInst lacks the institution id gains the
            // id and is added to changes. A row whose toggle already matches its list is skipped,
            // so unchanged teachers are not reported.
            foreach (var row in allRows)
            {
                bool act = actvRows.Contains(row);
                // The user objects are changed in place, so the callback receives users whose
                // AuthorizedAtInst lists are already updated.
                if (row.AuthorizedAtInst.Contains(institution.Id) != act)
                {
                    if (act) row.AuthorizedAtInst.Add(institution.Id);
                    else row.AuthorizedAtInst.Remove(institution.Id);
                    changes.Add(row);
                }
            }

            // Called even when nothing changed, in which case the list is empty.
            onWizardCompleted.Invoke(changes);
            
            return true;
        }


        private void OnExternalTeachersResponse(List<User> response, HttpStatusCode status)
        {
            teachersTable.SetContent(response, u => u.FullName);
            
            // The initial toggles mirror the stored authorizations, so the diff in
            // OnWizardCompleted picks up only the user's edits.
            teachersTable.ToggleRows(response.Where(u => u.AuthorizedAtInst.Contains(institution.Id)));
            // Makes the toggle of the current user's own row non-interactive, so they cannot
            // change their own authorization here.
            teachersTable.table.SetToggleInteractable(response.FirstOrDefault(u => curUser.Id == u.Id), false);
            teachersTable.table.SortByColumn(0, true);
        }

        private void OnExternalTeachersError(RequestError error, HttpStatusCode status)
        {
            teachersTable.table.Clear();
            // The error text replaces the whole table and spans both columns.
            var t = teachersTable.table.WriteInCell(0, 0, LanguageManager.Instance.GetTextValue("error.inst.noteachers"));
            t.GetComponent<TableLayoutElement>().columnSpan = 2;
            t.alignment = TextAlignmentOptions.Center;
        }
    }

}
