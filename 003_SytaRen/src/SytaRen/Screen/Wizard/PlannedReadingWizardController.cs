/*
 * Edits either a single planned reading or a chain of readings. It wraps a
 * ReadingSettingsWizardController for the reading settings and puts its own tab, with title and
 * chain type, in front. GetWizardConfig borrows the settings controller's config, drops its last
 * tab and points the config back at this controller. A single/chain switch is added only when no
 * chain was given. Chain-specific components are rebuilt after the chain-type dropdown whenever
 * the type changes. On completion the settings controller validates first; then either the reading
 * or a new or updated chain is passed to the matching save delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using TMPro;
using UnityEngine.Events;


namespace SytaRen.Screen.Wizard
{
	public class PlannedReadingWizardController : IWizardController
	{
		public delegate void SavePlannedReading(PlannedReading pr);
		public delegate void SaveReadingChain(PlannedReadingChain chain);
		
        private IEnumerable<BookInfo> books;
		/// <summary>
		/// In chain mode this holds the chain's first reading; its creator, group, institution and
		/// users are copied onto the chain's readings on save.
		/// </summary>
		private PlannedReading reading = null;
        private PlannedReadingChain chain = null;

        /// <summary>
        /// Replaced on every chain-type change; the chain branch of OnWizardCompleted reads the
        /// model of the latest one.
        /// </summary>
        private ReflectionWizardController chainController = null;
		private ReadingSettingsWizardController settingsController = null;

        private readonly SavePlannedReading onSaveReading;
        private readonly SaveReadingChain onSaveChain;

		/// <summary>
		/// Written only through the callback handed to settingsController, then stored into the
		/// reading or the chain settings on completion.
		/// </summary>
		private ReadingSettings readingSettings;
		private readonly CustomerPlan _plan;
		private readonly Action _onError;


		/// <summary>
		/// Leaves chain null, which makes GetWizardConfig add the single/chain switch.
		/// </summary>
		public PlannedReadingWizardController(CustomerPlan plan, PlannedReading reading, IEnumerable<BookInfo> availableBooks, 
			SavePlannedReading onSaveReading, SaveReadingChain onSaveChain, Action onError)
        {
	        this.reading = reading;
            books = availableBooks;
            this.onSaveReading = onSaveReading;
            this.onSaveChain = onSaveChain;
            _plan = plan;
            _onError = onError;
        }

        /// <summary>
        /// chain.Readings must contain at least one reading, because First throws on an empty list.
        /// onSaveReading stays unset, and the single-reading branch is never taken while chain is
        /// set.
        /// </summary>
        public PlannedReadingWizardController(CustomerPlan plan, PlannedReadingChain chain, IEnumerable<BookInfo> availableBooks, 
			SaveReadingChain onSaveChain, Action onError)
		{
            _plan = plan;
            this.chain = chain;
			this.reading = chain.Readings.First();
            books = availableBooks;
			this.onSaveChain = onSaveChain;
            _onError = onError;
		}

        
        public GuiWizard.Config GetWizardConfig() {
			if (reading != null)
			{
				settingsController = new ReadingSettingsWizardController(_plan, 
					reading.Settings, books, s => readingSettings = s, _onError);
			}
			else 
			{
				settingsController = new ReadingSettingsWizardController(_plan, 
					chain.Readings[0].Settings, books, s => readingSettings = s, _onError);
			}
            GuiWizard.Config ret = settingsController.GetWizardConfig();
            // The borrowed config would otherwise call back into the settings controller; this
            // controller forwards to it where needed.
            ret.WizardController = this;

            // An Id above zero means the reading was saved before, so the edit header is shown
            // instead of the create header.
            if (reading.Id > 0) ret.HeaderTextKey = "wizard.reading.header.edit";
            else ret.HeaderTextKey = "wizard.reading.header.create";


            // Removes the last tab that the settings controller declared.
            ret.RemoveTab(ret.Tabs.Count - 1);
            
            var tab = ret.AddTabFirst(LanguageManager.Instance.GetTextValue("wizard.reading.steps0"));
            
            tab.AddComponent("labelTitle", GuiWizard.WizComponentType.Header);
            tab.AddComponent("inputTitle", GuiWizard.WizComponentType.Input);
            tab.AddComponent("ddChainType", GuiWizard.WizComponentType.Dropdown);
            switch (chain) {
                case null: 
                    // The switch sits after the title and has two options; ddChainType is
                    // registered under option 1, and OnWizardConfigured treats option 0 as a
                    // single reading.
                    var sw = tab.AddSwitchAfter("inputTitle", "switchSingle", 2);
                    sw.AddComponentRef(1, "ddChainType");
                    break;
                default: break;
            }
            
            return ret;
        }

        public void OnWizardConfigured(GuiWizard wizard) {

            wizard.SetComponentText("labelTitle", "reading.columns1");
            wizard.GetWizardComponent<TMP_InputField>("inputTitle").SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.reading.title.placeholder"));
            
            var chainTypeDD = wizard.GetWizardComponent<TMP_Dropdown>("ddChainType");
            // Dropdown indices run one below the ChainType values; for example, a chain of type 2
            // selects index 1, and OnChainTypeChanged adds the 1 back.
            chainTypeDD.SetEnumOptionsLocalized<PlannedReadingChain.ChainInfo.ChainType>(0);
            if (chain != null) chainTypeDD.value = (int)chain.Info.Type - 1;
            chainTypeDD.onValueChanged.AddListener(i => OnChainTypeChanged(wizard, i));
            // Without a switch (an existing chain is being edited), chain mode is entered at once,
            // which builds the chain components.
            switch (wizard.HasWizardComponent("switchSingle")) {
                case true:
                    wizard.GetWizardComponent<Switch>("switchSingle").SetText(LanguageManager.Instance.GetTextArray("wizard.reading.chain.switch"));
                    wizard.GetWizardComponent<Switch>("switchSingle").onSwitchChanged.AddListener(i => OnSingleReadingChanged(wizard, i == 0));
                    break;
                default: 
                    OnSingleReadingChanged(wizard, false);
                    break;
            }

            settingsController.OnWizardConfigured(wizard);
            
            // Pushes the reading's or chain's stored settings into the settings components after
            // the settings controller has been configured.
            var settings = GetCurSettings();
            settingsController.UpdateToSettings(wizard, settings);
            

            switch (chain) {
                case null:
                    wizard.GetWizardComponent<TMP_InputField>("inputTitle").SetText(reading.Title);
                    break;
                default: 
                    wizard.GetWizardComponent<TMP_InputField>("inputTitle").SetText(chain.Info.Title);
                    break;
            }
        }

        /// <summary>
        /// Picks the settings to show: the single reading's own, then the chain's stored ones.
        /// Otherwise it creates defaults for the chain type and stores them on the chain, copying
        /// the first reading's settings into them when there is one.
        /// </summary>
        private ReadingSettings GetCurSettings() {
	        if (chain == null) return reading.Settings; // Single reading

	        if (chain.Settings != null) return chain.Settings.ReadingSettings; // Chain type is set

	        chain.Settings = PlannedReadingChain.GetDefaultSettings(chain.Info.Type); // Create based on the chain type
            if(!chain.Readings.IsEmpty()) 
	            chain.Settings.ReadingSettings = chain.Readings.First().Settings; // Copy over from existing reading

	        return chain.Settings.ReadingSettings;
        }

        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
        {
            return settingsController.OnWizardReadyCoroutine(wizard);
        }

        private void OnSingleReadingChanged(GuiWizard wizard, bool isSingle)
        {
			if (isSingle)
            {
                // Single mode removes every chain component after the dropdown and sets the book
                // limit to 0, the value ReactToChainType uses for every type except repeated
                // reading.
                wizard.DestroyWizardComponentsAfter("ddChainType");
                wizard.GetWizardComponent<GuiWizBookSelector>("books").SetToggleLimit(0);
            }
            else
            {
                OnChainTypeChanged(wizard, wizard.GetWizardComponent<TMP_Dropdown>("ddChainType").value);
            }
            
            // The start label and dropdown are visible only for a single reading.
            wizard.GetWizardComponent<TMP_Text>("labelStart").gameObject.SetActive(isSingle);
            wizard.GetWizardComponent<TMP_Dropdown>("ddStart").gameObject.SetActive(isSingle);
        }

        private void OnChainTypeChanged(GuiWizard wizard, int chainTypeIndex) {
            var chainType = (PlannedReadingChain.ChainInfo.ChainType)(chainTypeIndex + 1);
            // Clears the components of the previous type so that switching types does not stack
            // them.
            wizard.DestroyWizardComponentsAfter("ddChainType");

            PlannedReadingChain.IPRCSettings settings;
            // Stored settings are reused only for the chain's own saved type. Any other type gets
            // fresh defaults, and chain.Settings changes only on completion, so edits made under
            // another type are not carried over.
            switch (chain != null && chainType == chain.Info.Type && chain.Settings != null) {
                case true: settings = chain.Settings; break;
                default: settings = PlannedReadingChain.GetDefaultSettings(chainType);break; 
            } 
            chainController = new ReflectionWizardController(settings);

            // Flattens every component of every tab in the reflection config into this wizard;
            // spinners get a minimum of 1.
            foreach (GuiWizard.SimpleComponent comp in chainController.GetWizardConfig().Tabs.SelectMany(t => t.Components.SelectMany(l => l))) {
                var obj = wizard.CreateWizardComponent(0, comp.Key, comp.Type);
                if (comp.Type == GuiWizard.WizComponentType.Spinner) {
                    obj.GetComponent<Spinner>().SetMinValue(1);
                }
            }
            chainController.OnWizardConfigured(wizard);
			
            // Makes the reading-settings components follow the settings chosen for this chain
            // type.
            settingsController.UpdateToSettings(wizard, settings.ReadingSettings);
            
            ReactToChainType(wizard, chainType);
		}

        private void ReactToChainType(GuiWizard wizard, PlannedReadingChain.ChainInfo.ChainType curChainType) {

            switch (curChainType){
                case PlannedReadingChain.ChainInfo.ChainType.RepeatedReading:
                    // A repeated reading allows one book to be toggled.
                    wizard.GetWizardComponent<GuiWizBookSelector>("books").SetToggleLimit(1);
                    break;
                default:
                    wizard.GetWizardComponent<GuiWizBookSelector>("books").SetToggleLimit(0);
                    break;
			}
        }

        

        public bool OnWizardCompleted(GuiWizard wizard) {
            // If the settings fail validation, nothing is saved and the method returns false.
            bool valid = settingsController.OnWizardCompleted(wizard);
            if (!valid) return false;

			// Single mode applies only when no chain was given and the switch is on option 0.
			if (chain == null && (!wizard.HasWizardComponent("switchSingle") || wizard.GetWizardComponent<Switch>("switchSingle").Value == 0)) {
                // Single Reading
				reading.Settings = readingSettings;
				ExtractPlannedReading(wizard, reading);
                onSaveReading.Invoke(reading);
            } else {
                // A new reading switched to chain mode becomes a fresh chain with one empty
                // reading; the ids used below still come from the original reading.
                if (chain == null) {
                    chain = new PlannedReadingChain();
                    chain.Readings.Add(new PlannedReading());
                }

                // chainController was created when chain mode was entered through
                // OnChainTypeChanged.
                chainController.OnWizardCompleted(wizard);
                var chainSettings = chainController.GetModel() as PlannedReadingChain.IPRCSettings;
                chainSettings.ReadingSettings = readingSettings;
            
                chain.Info.Title = wizard.GetWizardInputText("inputTitle");
                // The type is read from the selected option's tag rather than derived from its
                // index.
                chain.Info.Type = wizard.GetWizardComponent<TMP_Dropdown>("ddChainType").GetTag<PlannedReadingChain.ChainInfo.ChainType>();
                chain.Settings = chainSettings;
                
                // Hands the edited reading's creator, group, institution, users and the final
                // reading settings to UpdateChainReadings for the chain's readings.
                DRASATORUtils.UpdateChainReadings(chain, reading.CreatorId, reading.GroupId, reading.InstitutionId, reading.Users, chain.Settings.ReadingSettings);
                
                onSaveChain.Invoke(chain);
            }

            return true;
        }

        private void ExtractPlannedReading(GuiWizard wizard, PlannedReading reading) {
            // Only the title is read here; the caller sets the settings just before.
            reading.Title = wizard.GetWizardComponent<TMP_InputField>("inputTitle").text;
        }
    }
}
