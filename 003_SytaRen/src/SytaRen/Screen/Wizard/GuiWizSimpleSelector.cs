using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Table;
using SytaRen.Extensions;
using SytaRen.Audio;
using SytaRen.Utilities.Extensions;
using TMPro;

namespace SytaRen.Screen.Wizard
{
    /**
     * Creates a dropdown list, necessary for selecting texts and texttypes.
     **/
    public class GuiWizSimpleSelector : MonoBehaviour
    {
        public class OnElementToggledEvent : UnityEngine.Events.UnityEvent<List<System.Object>> { }

        // Table which is used for listing the items to be selected.
        [SerializeField]
        public TableView table = null;

        // Which column in the table that shows what containers are selected.
        private int toggleCol = 0;

        private List<ExpandableGroup> expGroups = new List<ExpandableGroup>();
        private OnElementToggledEvent _onElementToggled = new OnElementToggledEvent();
        public OnElementToggledEvent OnElementToggled { get => _onElementToggled; }
        
        // Use this for initialization.
        private void Start()
        {
        }

        // Update is called once per frame.
        private void Update()
        {
        }

        public void SetToggleLimit(int maxOn)
        {
            // The limit applies to the toggle column, so SetHeaders must run first to set
            // toggleCol.
            table.GetColumnToggleGroup(toggleCol).SetToggleLimit(maxOn);
        }

        /**
         * Creates the headers of the table, as given from the argument.
         * @param headers An array of each header to use (left to right: first string to last string).
         **/
        public void SetHeaders(params string[] headers)
        {
            // The toggle column is always the last header; with three headers it is column 2.
            toggleCol = headers.Length - 1;
            table.SetHeaders(headers);
            table.SetMinColumnWidth(toggleCol, 32f);
        }

        /**
         * Fills up the table with data used for selection.
         * @param tags The elements to iterate over: every row will be said element.
         * @param textColumns Methods which handles how to process a <T> and convert it to a string.
         **/
        public void SetContent<T>(IEnumerable<T> tags, params Func<T, string>[] textColumns) {
            table.Clear();

            foreach (T t in tags)
            {
                // Adding the data rows
                int row = table.WriteToNewRow(null, t, true, textColumns.Select(f => f.Invoke(t)).ToArray());
                // The row is looked up again when the toggle fires, because Resort and inserted
                // group rows can move it after this call.
                Action<bool> cb = b => OnContentToggled(table.GetRowOfTag(t), b);
                table.AddToggleInCell(row, toggleCol, false, cb, t);
            }
            // Resort runs only after all rows are written, so the new rows end up in sorted order.
            table.Resort();
        }

        /**
         * Toggles the rows in the selected column, according to what comparing the objects in the column and what's provided
         * @param withTags An enumerable of objects to convert to toggled rows
         **/
        public void ToggleRows<T>(IEnumerable<T> withTags) where T : class
        {
            table.ToggleRowsByTags(toggleCol, true, withTags);
        }

        public void ToggleRow<T>(T withTag) where T : class
        {
            table.ToggleRowsByTags(toggleCol, true, new List<T> { withTag});
        }

        /**
         * Adding a new expandable group to the table. An expandable group is a row which can be
         * clicked to reveal and collapse more rows right after it.
         * @param row The row for the group button to go to.
         * @param text The text shown for the group button.
         * @param elemDelegate The method which delegates the content of the group.
         * @param mapElement Method which receives the element from the callback in the provided above
         * and maps it to it's texts.
         * @param tag A unique identifier of the group button.
         * @param globalToggle Whether to add a toggle which toggles all the elements of the group.
         **/
        public ExpandableGroup AddExpandableAsyncGroup<T>(int row, string text, FetchElementsDelegate<T> elemDelegate, Func<T, IEnumerable<string>> mapElement, System.Object tag, bool globalToggle=true, System.Predicate<T> isDisabled=null)
        {
            // Adding the group button
            Button groupButton = table.AddButtonInCell(row, 0, 1, -1, text, null, tag);
            // The group button spans every column, so its row holds no other cells apart from the
            // group toggle.
            groupButton.GetComponent<TableLayoutElement>().columnSpan = table.Columns;
    
            // Adding a toggle for the group
            Toggle groupToggle = globalToggle ?
                table.AddToggleInCell(row, 2, false, b => OnGroupToggleChanged(groupButton, b), null) : null;
            // The group toggle stays hidden until the group is expanded.
            if (globalToggle) groupToggle.gameObject.SetActive(false);

            // Adding behaviour on interaction with the group
            Action onClick = () => elemDelegate(content => OnGroupClicked(groupButton, content, mapElement, isDisabled, groupToggle));
            groupButton.onClick.AddListener(onClick.Invoke);

            var group = new ExpandableGroup(groupButton);
            expGroups.Add(group);
            return group;
        }

        private void OnGroupToggleChanged(Button groupButton, bool isOn)
        {
            ExpandableGroup selGroup = expGroups.First(g => g.Button == groupButton);
            // Only children that carry a Toggle are changed; text cells are skipped.
            var toggles = selGroup.Children.Select(c => c.GetComponent<Toggle>()).Where(t => t != null);
            toggles.ForEach(t => t.isOn = isOn);
        }

        /**
         * Method which checks whether the group has been expanded, and if not, load the provided elements
         * with the provided mapping.
         * @param groupButton The group button clicked on
         * @param content The content of the group to show
         * @param mapElement A function which maps an element in content, to an enumerable of string to show in each ell
         **/
        private void OnGroupClicked<T>(Button groupButton, IEnumerable<T> content, Func<T, IEnumerable<string>> mapElement, System.Predicate<T> isDisabled, Toggle groupToggle)
        {
            ExpandableGroup grp = GetGroup(groupButton);
            TableLayoutElement tle = groupButton.GetComponent<TableLayoutElement>();

            if (!grp.IsExpanded) // Should be expanded
            {
                if (grp.Children.Count == 0) // no children yet, creating them
                {
                    // Each element is inserted at the same row and pushes the earlier ones down,
                    // so going in reverse leaves the rows in the original order.
                    foreach (T t in content.Reverse())
                    {
                        // The row is the group button's own row, so the button is pushed down
                        // below its children.
                        int row = tle.row + 1 - 1; // adding fictional 1 before .row so it looks cleaner...
                        
                        // Converting everything to TMP_Text and inserting empty row at that position
                        string[] texts = mapElement(t).ToArray();
                        table.InsertEmptyRow(row);

                        IEnumerable<TMP_Text> txts = table.WriteToRow(row, null, t, true, texts);

                        // Children count is what marks a group as built, so expanding later only
                        // shows the existing rows again.
                        grp.Children.AddRange(txts);

                        // Adding toggles to each element - unless they're specified as unable to be opened
                        if (isDisabled == null || !isDisabled(t))
                        {
                            Action<bool> toggleChanged = (b => OnContentToggled(table.GetRowOfTag(t), b));
                            Toggle toggle = table.AddToggleInCell(row, texts.Length, false, toggleChanged, t);
                            // The toggle goes first in the children list, ahead of its texts.
                            grp.Children.Insert(0, toggle);
                        }
                    }
                }
                else
                {
                    SetChildrenActive(groupButton, true);
                }
                
                // Scrolling to new position after a frame
                table.StartNextFrame(() => table.ScrollToRows(tle.row - 1, tle.row + content.Count() - 1, 
                    DRASATORConstants.TIME_ANIMATE_SCROLL_TABLE));
            }
            else
            {
                SetChildrenActive(groupButton, false);
                // Scrolling to bottom if the last item is invisible now!
                table.EnsureScrollValid();
            }

            // This flips after both branches, so each click changes between expanded and
            // collapsed.
            grp.IsExpanded = !grp.IsExpanded;

            if (groupToggle != null)
            {
                groupToggle.gameObject.SetActive(grp.IsExpanded);
            }
        }

        private void SetChildrenActive(Button groupButton, bool toBeActive)
        {
            ExpandableGroup grp = expGroups.First(g => g.Button == groupButton);
            
            grp.Children.ForEach(m => m.gameObject.SetActive(toBeActive));
        }

        private ExpandableGroup GetGroup(Button groupButton)
        {
            return expGroups.First(g => g.Button == groupButton);
        }

        // Notifying listeners about the currently toggled elements
        private void OnContentToggled(int row, bool isToggled)
        {
            OnElementToggled.Invoke(GetToggledElements().ToList());
        }

        public class ExpandableGroup
        {
            bool _isExpanded = false;

            public Button Button { get; set; }
            public List<MonoBehaviour> Children { get; set; }

            public bool IsExpanded
            {
                get => _isExpanded;
                set
                {
                    _isExpanded = value;
                    // Every assignment raises OnGroupExpanded, even when the value has not
                    // changed.
                    OnGroupExpanded.Invoke(value);
                }
            }

            public Toggle.ToggleEvent OnGroupExpanded = new Toggle.ToggleEvent();

            public ExpandableGroup(Button button)
            {
                this.Button = button;
                this.Children = new List<MonoBehaviour>();
            }

            public List<T> GetChildren<T>() where T : MonoBehaviour
            {
                return Children
                    .Select(m => m.GetComponent<T>())
                    .Where(t => t != null)
                    .ToList();
            }
        }

        public IEnumerable<ExpandableGroup> GetExpandableGroups()
        {
            return expGroups;
        }

        public IEnumerable<T> GetToggledElements<T>()
        {
            // Cast throws if a toggled tag is not a T.
            return this.GetToggledElements().Cast<T>(); 
        }

        public IEnumerable<System.Object> GetToggledElements()
        {
            // Selection is read from the last column, which must be the toggle column that
            // SetHeaders set.
            return this.table.GetToggledTags(this.table.Columns-1);
        }

        public IEnumerable<T> GetElements<T>()
        {
            return this.GetElements().Cast<T>();
        }


        public IEnumerable<object> GetElements()
        {
            return this.table.GetTags(this.table.Columns - 1);
        }
        
        /**
         * Delegate for fetching expandable group content.
         * @tparam T The type of the elements
         * @param callOnResult Method to call when the content is fetched.
         **/
        public delegate void FetchElementsDelegate<T>(Action<IEnumerable<T>> callOnResult);

        

    }
}
