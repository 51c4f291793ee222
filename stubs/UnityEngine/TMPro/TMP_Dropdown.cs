// Stands in for TMP_Dropdown of TextMesh Pro (TMPro): its options, the chosen value with its event
// and the caption showing the chosen option. The list is never opened here.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private List<OptionData> optionList = new List<OptionData>();
        private int current;

        /// <summary>
        /// Setting new options shows the chosen one in the caption.
        /// </summary>
        public List<OptionData> options
        {
            get { return optionList; }
            set
            {
                optionList = value;
                RefreshShownValue();
            }
        }

        /// <summary>
        /// Kept within the options; setting a different value shows it and tells onValueChanged.
        /// </summary>
        public int value
        {
            get { return current; }
            set
            {
                int clamped = System.Math.Max(0, System.Math.Min(value, optionList.Count - 1));
                if (clamped == current)
                {
                    return;
                }
                current = clamped;
                RefreshShownValue();
                onValueChanged.Invoke(current);
            }
        }

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public TMP_Text captionText { get; set; }

        public bool IsExpanded
        {
            get { return false; }
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
            {
                captionText.text = current < optionList.Count ? optionList[current].text : string.Empty;
            }
        }
    }
}
