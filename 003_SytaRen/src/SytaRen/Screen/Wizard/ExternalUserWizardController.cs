/*
 * Builds a wizard for activating users from an institution's external data source. The first tab
 * lists external groups whose members are fetched only when a group is expanded, and the tabs of a
 * user-settings controller and a reading-settings controller follow it. OnWizardConfigured has to
 * run before group data arrives, because it stores the server and the selector table that the
 * response and fetch callbacks use. The two child controllers report through callbacks captured
 * into userSettings and readingSettings. OnWizardCompleted combines those with the toggled
 * external users and hands them to onComplete.
 */
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Screen.Wizard;
using SytaRen.Table;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace SytaRen.Screen.Wizard
{
    public class ExternalUserWizardController : IWizardController
    {
        /// <summary>
        /// Key shared by the tab definition in GetWizardConfig and the component lookup in
        /// OnWizardConfigured; both must use the same string.
        /// </summary>
        public const string COMP_STUDENT_SELECTOR = "tableGroups";

        readonly Institution institution;

        readonly UserSettingsWizardController settingsController;
        readonly ReadingSettingsWizardController readingController;

        /// <summary>
        /// Users that already exist; an external user matching one of them is shown read-only in
        /// the selector.
        /// </summary>
        readonly IEnumerable<User> users;

        readonly Action<IEnumerable<ExternalUser>, UserSettings> onComplete;
        readonly Action onError;

        IServerAPI server;
        GuiWizSimpleSelector groupsTable;

        /// <summary>
        /// Filled in by the settings controller's callback and stays null until that controller
        /// reports.
        /// </summary>
        UserSettings userSettings = null;
        ReadingSettings readingSettings = null;

        public ExternalUserWizardController(Institution institution,
            IEnumerable<User> existingUsers, IEnumerable<BookInfo> bookInfo,
            UserSettings defaultSettings, CultureInfo culture,
            Action<IEnumerable<ExternalUser>, UserSettings> onComplete,
            Action onErrorNoSelected, Action onErrorSettings)
        {
            this.institution = institution;
            this.users = existingUsers;

            this.onComplete = onComplete;
            this.onError = onErrorNoSelected;

            // The callback keeps the settings and ignores its second argument; no error callback
            // is passed.
            settingsController = new UserSettingsWizardController(
                null,
                defaultSettings,
                culture,
                (us, rm) => userSettings = us,
                null);

            // Starts from a fresh ReadingSettings; the callback stores the result, and settings
            // errors go to onErrorSettings.
            readingController = new ReadingSettingsWizardController(
                institution.Plan,
                new ReadingSettings(),
                bookInfo,
                rs => readingSettings = rs,
                onErrorSettings);
        }

        public GuiWizard.Config GetWizardConfig()
        {
            /*
             * Tab 1: Select user
             * Tab 2: Make user settings
             * Tab 3: Make reading settings
             */

            GuiWizard.Config config = new GuiWizard.Config(this);
            config.WizardController = this;
            config.CompleteButtonTextKey = "main.save";
            config.HeaderTextKey = "teacher.user.activate";

            // Inserted first so the selector tab comes before the tabs appended below; the header
            // is formatted with the institution's data source.
            var selectorTab = config.AddTabFirst(LanguageManager.Instance.GetTextValueFormatted("wizard.extuser.steps0", new object[] { institution.DataSource.ToString() }));
            selectorTab.AddComponent("labelGroups", GuiWizard.WizComponentType.Header);
            selectorTab.AddComponent(COMP_STUDENT_SELECTOR, GuiWizard.WizComponentType.SimpleSelector);
            selectorTab.AddComponent("hint", GuiWizard.WizComponentType.Hint);
            
            // The order of these two calls sets the tab order: user settings, then reading
            // settings.
            config.AddTabs(settingsController.GetWizardConfig());
            config.AddTabs(readingController.GetWizardConfig());

            return config;
        }


        public void OnWizardConfigured(GuiWizard wizard)
        {
            //The server cant change, to directly assign
            server = wizard.Server;

            settingsController.OnWizardConfigured(wizard);
            readingController.OnWizardConfigured(wizard);

            wizard.SetComponentText("labelGroups", "wizard.extuser.users");
            groupsTable = wizard.GetWizardComponent<GuiWizSimpleSelector>(COMP_STUDENT_SELECTOR);
            groupsTable.SetHeaders(LanguageManager.Instance.GetTextArray("wizard.extuser.users"));

            TMP_Text selectionHint = wizard.GetWizardComponent<TMP_Text>("hint");
            selectionHint.SetText(string.Empty);

            // Each toggled element is cast to ExternalUser, so the selector must hold only
            // ExternalUser elements.
            groupsTable.OnElementToggled.AddListener(l => OnUsersSelectedChanged(selectionHint, l.Cast<ExternalUser>().ToList()));

            // Asynchronous; groups reach the table through OnExternalGroupsResponse, and a failure
            // puts a message in the table instead.
            wizard.Server.GetExternalGroups(institution.Id, OnExternalGroupsResponse, OnExternalGroupsError);
        }


        void OnUsersSelectedChanged(TMP_Text hintLabel, List<ExternalUser> selectedUsers)
        {
            //Hint when multiple users are selected
            if (selectedUsers.Count > 1)
            {
                hintLabel.SetText(LanguageManager.Instance.GetTextValue("wizard.extuser.hintmultiple"));
            }
            else
            {
                hintLabel.SetText(string.Empty);
            }
        }

        void OnExternalGroupsError(RequestError error, HttpStatusCode status)
        {
            // Puts the error message in the table's first cell and spans it over two columns.
            TMP_Text txt = groupsTable.table.WriteInCell(0, 0, LanguageManager.Instance.GetTextValue("error.extuser.groups"), null);
            txt.GetComponent<TableLayoutElement>().columnSpan = 2;
            //Override alignment allowing to take up the full width of the row
            txt.alignment = TextAlignmentOptions.Center;
        }

        void OnExternalGroupsResponse(List<ExternalGroup> response, HttpStatusCode status)
        {
            // Sorting by name makes row index i follow alphabetical order.
            response = response.OrderBy(g => g.Name).ToList();
            // An external user counts as added when some existing user has the same data source
            // (compared as an sbyte with ExternalType) and the same SourceKey.
            Predicate<ExternalUser> IsAdded = e => users.Any(u => (sbyte)u.DataSource == e.ExternalType && u.SourceKey == e.Key);

            for (int i = 0; i < response.Count; i++)
            {
                // A per-iteration local, so each fetch lambda captures its own group.
                var curG = response[i];

                // Members are not loaded here; the selector calls FetchGroupUsers when a group
                // needs them, and each member row shows given name and key.
                groupsTable.AddExpandableAsyncGroup(i, curG.Name,
                    u => FetchGroupUsers(curG, u),
                    e => new[] { e.GivenName, e.Key },
                    //If the user already exists, its readonly
                    curG, true, IsAdded);
            }
        }

        void FetchGroupUsers(ExternalGroup group, Action<IEnumerable<ExternalUser>> onResult)
        {
            // The status is dropped; on error onResult is never called and the failure is only
            // logged.
            server.GetExternalUsers(group, (r, _) => onResult(r), OnGroupUsersError);
        }

        void OnGroupUsersError(RequestError error, HttpStatusCode status)
        {
            UnityDebug.LogMethod(error, status);
        }

        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
        {
            // Only the reading controller has ready-time work, so its coroutine is returned
            // directly.
            return readingController.OnWizardReadyCoroutine(wizard);
        }

        /// <summary>
        /// Called when the wizard completes.
        /// 
        /// Notifies observers of the wizard state.
        /// </summary>
        /// <returns></returns>
        public bool OnWizardCompleted(GuiWizard wizard)
        {
            bool success = true;
            // Uses &= instead of && so both child controllers complete even when the first fails.
            success &= settingsController.OnWizardCompleted(wizard);
            success &= readingController.OnWizardCompleted(wizard);

            if (!success)
            {
                return false;
            }

            IEnumerable<ExternalUser> addableUsers = groupsTable.GetToggledElements<ExternalUser>();

            UnityDebug.LogMethod(wizard.name, addableUsers.BuildString(","));

            // With no toggled users onError is raised. With users but no reading settings, the
            // method returns false and calls neither callback.
            if (addableUsers != null && addableUsers.Count() > 0)
            {
                if (readingSettings != null)
                {
                    // The reading settings and institution id are written onto the object from the
                    // settings controller before it is passed on.
                    userSettings.DefaultReading = readingSettings;
                    userSettings.InstitutionId = institution.Id;
                    onComplete(addableUsers, userSettings);
                    return true;
                }
            }
            else
            {
                onError();
            }
            return false;
        }
    }
}
