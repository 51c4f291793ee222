/*
 * Creates or edits a reading group in a two-tab wizard: title and description first, then a
 * searchable toggle table of available users. OnWizardConfigured fills the table from users, fills
 * in the group's current text and pre-toggles its current members. OnWizardCompleted writes the
 * title, the description and the ids of the toggled users back into the same group object and
 * passes it to the save delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SmartLocalization;

namespace SytaRen.Screen.Wizard {
    
	public class ReadingGroupWizardController : IWizardController
	{
		public delegate void SaveReadingGroup(ReadingGroup group);

		private ReadingGroup group = null;

		/// <summary>
		/// Only these users appear as rows. A current member who is missing from this list cannot
		/// be toggled and is dropped from Members on save.
		/// </summary>
		private IEnumerable<TransferModel.User.User> users;

		private readonly SaveReadingGroup onSaveGroup;
        

        public ReadingGroupWizardController(ReadingGroup group, IEnumerable<TransferModel.User.User> availableUsers, SaveReadingGroup saveGroup)
		{
			this.group = group;
			this.users = availableUsers;
            onSaveGroup = saveGroup;
        }

        
        public GuiWizard.Config GetWizardConfig()
        {
	        GuiWizard.Config cfg = new GuiWizard.Config(this);

	        cfg.CompleteButtonTextKey = "main.save";
	        // An Id above zero means an existing group, so the edit header is shown instead of the
	        // create header.
	        if (group.Id > 0) cfg.HeaderTextKey = "wizard.group.header.edit";
	        else cfg.HeaderTextKey = "wizard.group.header.create";

			var tab = cfg.AddTab(LanguageManager.Instance.GetTextValue("wizard.group.steps0"));
            tab.AddComponent("labelTitle", GuiWizard.WizComponentType.Header);
            tab.AddComponent("inputTitle", GuiWizard.WizComponentType.Input);
            tab.AddComponent("labelDesc", GuiWizard.WizComponentType.Header);
            tab.AddComponent("inputDesc", GuiWizard.WizComponentType.InputMultiLine);
            tab = cfg.AddTab(LanguageManager.Instance.GetTextValue("wizard.group.steps1"));
            tab.AddComponent("labelMembers", GuiWizard.WizComponentType.Header);
            tab.AddComponent("searchMembers", GuiWizard.WizComponentType.Search);
            tab.AddComponent("tableMembers", GuiWizard.WizComponentType.SimpleSelector);
            return cfg;
        }

        public void OnWizardConfigured(GuiWizard wizard)
        {
            wizard.SetComponentText("labelTitle", "teacher.groups.columns0");
            wizard.GetWizardComponent<TMPro.TMP_InputField>("inputTitle").SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.group.title.placeholder"));
            wizard.SetComponentText("labelDesc", "teacher.groups.columns1");
            wizard.GetWizardComponent<TMPro.TMP_InputField>("inputDesc").SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.group.description.placeholder"));
            
            wizard.SetComponentText("labelMembers", "wizard.group.students");
            var table = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableMembers");
            table.SetHeaders(LanguageManager.Instance.GetTextArray("wizard.group.students"));
            table.table.SetHeaderToggle(2);
            var search = wizard.GetWizardComponent<SearchField>("searchMembers");
            // Connects the search field to the member table.
            table.table.ReflectSearch(search);
            
            // Each row shows the user's full name and the name from GetUserInst.
            table.SetContent(users, u => u.FullName, GetUserInst);
            

            wizard.GetWizardComponent<TMPro.TMP_InputField>("inputTitle").SetText(group.Title);
            wizard.GetWizardComponent<TMPro.TMP_InputField>("inputDesc").SetText(group.Description);
            // Pre-toggles the users whose id is already in Members, so saving unchanged keeps the
            // same membership, apart from members missing from users.
            table.ToggleRows(users.Where(u => group.Members.Contains(u.Id)));
        }

        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard){
            yield return 0;
        }

        /// <summary>
        /// Returns the name of the user's first institution group, or "-" when the user has no
        /// groups or that first name is null or empty; other groups are not checked.
        /// </summary>
        private string GetUserInst(TransferModel.User.User user)
        {
            string ret = "-";
            if (user.InstitutionGroups.Count > 0)
            {
	            if (!string.IsNullOrEmpty(user.InstitutionGroups.First().Name))
	            {
		            ret = user.InstitutionGroups.First().Name;
	            }
            }
            return ret;
        }

        public bool OnWizardCompleted(GuiWizard wizard) {
            group.Title = wizard.GetWizardComponent<TMPro.TMP_InputField>("inputTitle").text;
            group.Description = wizard.GetWizardComponent<TMPro.TMP_InputField>("inputDesc").text;
            // Members is replaced wholesale by the ids of the toggled rows, in table order.
            group.Members = wizard.GetWizardComponent<GuiWizSimpleSelector>("tableMembers").GetToggledElements<TransferModel.User.User>().Select(u => u.Id).ToList();
            onSaveGroup.Invoke(group);
            return true;
        }
    }
    
}
