using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Table;
using SytaRen.TransferModel.Planning;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;
using SytaRen.Help;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using System.Diagnostics.CodeAnalysis;
using SytaRen.Services;
using SytaRen.Utilities.Extensions;
using TMPro;
using SmartLocalization;

namespace SytaRen.Screen.Wizard
{
    /**
     * Component which creates a list of toggles with textes about reading helps.
     **/
    public class GuiWizHelpModes : MonoBehaviour
    {
        // Reference to a table layout group which handles some of the layout.
        private TableLayoutGroup table = null;

        // Flags useful for this class
        private bool isStarted = false;
        private bool interactable = true;

        // All the reading help options
        private ReadingHelp[] helpOptions;

        // Dictionaries linking the reading help id to the toggle in the specified language
        private Dictionary<ReadingHelpType, Toggle> helpToggles;

        /**
         * Injected reading help factory
         * */
        [Inject]
        public ReadingHelpFactory HelpFactory { private get; set; }

        [Inject]
        public ILoginManager LoginManager { private get; set; }
        
        /**
         * Custom UnityEvent which holds a list of reading helps.
         **/
        public class OnSelectionChangedEvent : UnityEvent<IEnumerable<ReadingHelp>> { }
        public OnSelectionChangedEvent OnSelectionChanged { get; set; } = new OnSelectionChangedEvent();

        /**
         * Whether the user can change the toggles.
         **/
        public bool Interactable
        {
            get => interactable;
            set
            {
                // Start is called first so the toggles exist even when this setter runs before
                // Unity's own Start; the isStarted flag makes the repeat call do nothing.
                Start();
                interactable = value;
                foreach (Toggle t in helpToggles.Values)
                    t.interactable = value;
                // Every TMP_Text under this object is recoloured, the help names included; when
                // not interactable they keep the same gray at half alpha (0.5).
                GetComponentsInChildren<TMP_Text>().ForEach(t => t.color = value ? DRASATORConstants.COLOR_GRAY_BOOK_WORD : DRASATORConstants.COLOR_GRAY_BOOK_WORD.WithAlpha(0.5f));
            }
        }

        /**
         * Just acquiring table reference.
         **/
        private void Awake()
        {
            this.table = GetComponent<TableLayoutGroup>();
        }

        /**
         * Loading reading help data, instancialising toggles with listeners and the help's name
         **/
        private void Start()
        {
            if (!isStarted)
            {
                // Only helps that pass IsHelpAllowed get a toggle, so helpOptions and helpToggles
                // always hold the same set of help types.
                this.helpOptions = this.HelpFactory.CreateAll().Where(IsHelpAllowed).ToArray();
                this.helpToggles = new Dictionary<ReadingHelpType, Toggle>();
                for (int i = 0; i < this.helpOptions.Length; i++)
                {
                    ReadingHelp help = this.helpOptions[i];

                    // Instantiating toggle
                    Toggle toggle = this.InstantiatePrefab<Toggle>("Instantiate/Wizard/ComponentToggle");

                    // Hide the toggle's own text component
                    TMP_Text nullText = toggle.GetComponentInChildren<TMP_Text>();
                    if (nullText != null)
                        nullText.enabled = false;

                    // The toggle is captured in the closure so the handler knows which toggle
                    // fired; the bool itself is not used.
                    toggle.onValueChanged.AddListener(b => TogglesChanged(toggle));

                    // Row i holds one help: column 0 is its name and column 1 is its toggle.
                    TableLayoutUtils.PlaceInCell(i, 1, toggle, table, null);

                    // Instantiating text component
                    TMP_Text text = this.InstantiatePrefab<TMP_Text>( "Instantiate/Table/TableTextMedium");
                    // Clicking the name flips the toggle, so the text acts as a larger hit area
                    // for it.
                    text.SecureComponent<Button>().onClick.AddListener(() => ToggleTextClicked(toggle));
                    string helpName = LanguageManager.Instance.GetTextValue(help.GetName());
                    if (string.IsNullOrEmpty(helpName))
                    {
                        Debug.LogWarningFormat("Unable to find language value for ReadingHelp \"{0}\"", help.GetName());
                    }
                    text.SetTextSafe(helpName);
                    
                    // Inserting help info in table
                    TableLayoutUtils.PlaceInCell(i, 0, text, table, null);

                    // Add throws on a duplicate key, so the factory must not return two helps of
                    // the same type.
                    this.helpToggles.Add(help.GetHelpType(), toggle);
                }
                this.isStarted = true;
            }
        }

        private bool IsHelpAllowed(ReadingHelp readingHelp)
        {
            // Wayfinding is offered only when the selected institution's name is on the list
            // below; every other help type is always allowed.
            if (readingHelp.GetHelpType() == ReadingHelpType.SignLanguage)
            {
                string[] wayFindingInsitutionWhiteList =
                {
                    "Andebyskolen",
                    "-SytaRen-",
                    "-Andebyskolen-",
                    "Center for Døvblindhed og Høretab"
                };

                // The name must match an entry exactly, case included.
                return wayFindingInsitutionWhiteList.Contains(LoginManager.SelectedInstitution.Name);
            }

            return true;
        }

        /**
         * Returns all the available help options.
         **/
        public IEnumerable<ReadingHelp> GetAvailableHelp()
        {
            Start();
            return helpOptions;
        }

        /**
         * Toggles the provided reading help options (and if exclusively is false, doesn't turn off other toggles)
         **/
        public void ToggleHelp(IEnumerable<ReadingHelpType> helpModeIds, bool exclusively=false)
        {
            Start();
            // A null list counts as empty, so with exclusively set every toggle is switched off.
            if (helpModeIds == null) helpModeIds = new ReadingHelpType[0];
            // Without exclusively, only the listed toggles change and are set on; the others keep
            // their state.
            foreach (KeyValuePair<ReadingHelpType,Toggle> kv in helpToggles)
                if (helpModeIds.Contains(kv.Key) || exclusively)
                    kv.Value.isOn = (helpModeIds.Contains(kv.Key));
        }

        /**
         * Returns a list of reading helps which is enabled.
         **/ 
        public IEnumerable<ReadingHelp> GetToggledHelp()
        {
            // The result is lazy and reads the toggle states when it is enumerated, not when this
            // is called.
            return helpToggles
                .Where(kv => kv.Value.isOn)
                .Select(kv => helpOptions.First(h => h.GetHelpType() == kv.Key));
        }

        /**
         * If a toggle just has been enabled or disabled then check dependent reading helpss for changes.
         * (Such as disabling text to speech if the text has been disabled.)
         **/
        private void TogglesChanged(Toggle primary)
        {
            // This is a breadth-first pass: each help switched on here is queued so the helps it
            // depends on are also switched on.
            Queue<ReadingHelpType> toProcess = new Queue<ReadingHelpType>();
            // The set of enabled ids is read again for each ToBeSatisfied call, so it includes
            // helps switched on earlier in the same pass.
            toProcess.EnqueueAll(GetEnabledIds());
            while (toProcess.Count > 0)
            {
                ReadingHelpType curId = toProcess.Dequeue();
                // find corresponding reading help
                ReadingHelp curHelp = helpOptions.First(h => h.GetHelpType() == curId);
                foreach (ReadingHelpType additionalHelp in curHelp.ToBeSatisfied(GetEnabledIds()))
                {
                    // Setting isOn raises onValueChanged, which enters this method again for the
                    // same toggle.
                    helpToggles[additionalHelp].isOn = true;
                    toProcess.Enqueue(additionalHelp);
                }
            }
            // Listeners get only the toggled helps, which is the current selection.
            OnSelectionChanged.Invoke(GetToggledHelp());
        }

        /**
         * Creates a list of ids of only the enabled toggles.
         **/
        private IEnumerable<ReadingHelpType> GetEnabledIds()
        {
            return this.helpToggles
                .Where(kv => kv.Value.isOn)
                .Select(kv => kv.Key);
        }

        /**
         * Toggling the toggle from a media button event.
         **/
        private void ToggleTextClicked(Toggle toggle)
        {
            // A click on the text is ignored while the toggle cannot be interacted with, which
            // matches the Interactable setting.
            if (toggle.IsInteractable())
                toggle.isOn = !toggle.isOn;
        }
    }
}
