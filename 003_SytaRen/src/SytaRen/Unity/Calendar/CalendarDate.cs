/*
 * Drives one cell of the calendar grid. The picker tints the cell's background image, sets bold
 * and text on its TMP label, and gets the click event of the Button that SecureComponent returns
 * for this object. The picker reuses one component for both weekday header cells and day cells.
 */
using SytaRen.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Unity.Calendar
{
    public class CalendarDate : MonoBehaviour
    {
        [SerializeField]
        private Image background = null;
        [SerializeField]
        private TMP_Text label = null;

        public Button.ButtonClickedEvent OnClick
        {
            get => this.SecureComponent<Button>().onClick;
        }

        public void SetColor(Color color)
        {
            background.color = color;
        }

        public void SetBold(bool isBold)
        {
            label.SetBold(isBold);
        }

        public void SetText(string text)
        {
            label.SetTextSafe(text);
        }

        /// <summary>
        /// The number is formatted with ToString, which uses the current culture rather than the
        /// picker's Culture.
        /// </summary>
        public void SetText(int number)
        {
            SetText(number.ToString());
        }

        public string GetText()
        {
            return label.text;
        }
    }
}
