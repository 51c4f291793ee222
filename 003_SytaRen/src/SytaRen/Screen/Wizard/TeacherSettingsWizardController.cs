/*
 * Shows a one-tab settings wizard with a single dropdown for the teacher's note-sharing level. The
 * dropdown starts at the current value of the settings object. On completion the chosen value is
 * written back into that same object, which is then passed to onComplete.
 */
using System.Collections;
using SytaRen.Extensions;
using SytaRen.Screen.Wizard;
using SytaRen.TransferModel.User;
using JetBrains.Annotations;
using SmartLocalization;

namespace SytaRen.Screen.Wizard
{
	public class TeacherSettingsWizardController : IWizardController
	{
		private User user;
		private readonly UserSettings settings;
		private readonly System.Action<UserSettings> onComplete;

		public TeacherSettingsWizardController(User teacherUser, UserSettings settings, System.Action<UserSettings> onComplete)
		{
			this.user = teacherUser;
			this.settings = settings;
			this.onComplete = onComplete;
		}

		public GuiWizard.Config GetWizardConfig()
		{
			GuiWizard.Config config = new GuiWizard.Config(this);
			config.CompleteButtonTextKey = "main.save";
			config.HeaderTextKey = "main.settings";

			var tab0Title = SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.teachersettings.step0");
			// AddTabFirst puts this tab at the front of the config.
			var tab = config.AddTabFirst(tab0Title);
			tab.AddComponent("labelSharing", GuiWizard.WizComponentType.Header);
			tab.AddComponent("ddSharingNotes", GuiWizard.WizComponentType.Dropdown);
		    
			return config;
		}

		public void OnWizardConfigured(GuiWizard wizard)
		{
			wizard.SetComponentText("labelSharing", "wizard.teachersettings.sharingnotes");

			var dropdown = wizard.GetWizardComponent<TMPro.TMP_Dropdown>("ddSharingNotes");
			// The options come from the SharingLevel enum, with Institution's position passed
			// as an argument, and each option is tagged with its enum value.
			dropdown.SetEnumOptionsLocalized<SharingLevel>((int)SharingLevel.Institution);
			// Preselects the option whose tag equals the stored level.
			dropdown.SetValueByTag(settings.SharingNotes);
		}

		[CanBeNull]
		public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
		{
			return null;
		}

		[CanBeNull]
		public bool OnWizardCompleted(GuiWizard wizard)
		{
			// Reads back the tag attached to the selected option, so the value is an enum member
			// rather than a display index.
			settings.SharingNotes = wizard.GetWizardComponent<TMPro.TMP_Dropdown>("ddSharingNotes").GetTag<SharingLevel>();

			// onComplete receives the same mutated settings instance, and completion always
			// succeeds.
			onComplete(settings);
			return true;
		}
	} //class
} //namespace
