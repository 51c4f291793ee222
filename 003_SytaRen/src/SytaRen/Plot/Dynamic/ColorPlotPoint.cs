/*
 * Shows a plot point whose background takes the chosen color and whose border gets that color
 * passed through Darker. A hover label appears while the point is hovered or while AlwaysShowLabel
 * is true. Each hover change is reported through OnHover, and a hovered point is moved to the end
 * of its parent so it draws over its siblings. A click on an attached Button reports hover as
 * false, which hides the label unless it is pinned on.
 */
using TMPro;
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SytaRen.Plot.Dynamic
{
    /// <summary>
    /// Colored visual representation of a PlotPoint.
    /// </summary>
    public class ColorPlotPoint : PlotPoint
    {
        public class OnHoverEvent : UnityEvent<bool>
        {
        }

        /// <summary>
        /// Amount handed to Darker when the border color is derived from the background color in
        /// the Color setter.
        /// </summary>
        private const int BORDER_COLOR_DIFF = 50;

        [SerializeField] private Image background = null;
        [SerializeField] private Image border = null;
        [SerializeField] private TMP_Text labelCorner = null;
        [SerializeField] private TMP_Text labelHover = null;

        public OnHoverEvent OnHover { get; } = new OnHoverEvent();

        private bool _showLabel = false;

        /// <summary>
        /// The setter applies visibility at once, and OnHoverListener keeps the label shown after
        /// the pointer leaves while this is true.
        /// </summary>
        public bool AlwaysShowLabel
        {
            get => _showLabel;
            set
            {
                _showLabel = value;
                ToggleLabel(value);
            }
        }

        // Expose OnClick-eventhandler
        public Button.ButtonClickedEvent OnClick => this.SecureComponent<Button>().onClick;

        public Color Color
        {
            get => background.color;
            set
            {
                background.color = value;
                border.color = value.Darker(BORDER_COLOR_DIFF);
            }
        }

        private void Awake()
        {
            // Hover handling is registered only when a hover label is assigned.
            if (labelHover != null)
            {
                this.CreateOnHoverTrigger(OnHoverListener);
            }
        }

        private void Start()
        {
            if (GetComponent<Button>() != null)
            {
                // Treats a click as the pointer leaving, so the label hides and OnHover receives
                // false.
                OnClick.AddListener(() => OnHoverListener(false));
            }
        }

        /// <summary>
        /// Every re-enable starts from the non-hovered state.
        /// </summary>
        private void OnEnable() => OnHoverListener(false);

        public void SetCornerNumber(int value) => labelCorner.SetText(value.ToString());

        public void SetHoverText(string text) => labelHover.SetTextSafe(text);

        public void ShowCenter(bool toShow) => background.gameObject.SetActive(toShow);

        private void OnHoverListener(bool isHover)
        {
            ToggleLabel(isHover || AlwaysShowLabel);
            OnHover.Invoke(isHover);
            if (isHover)
            {
                // Last sibling is drawn last in the UI, so a hovered point and its label sit on
                // top of overlapping points.
                transform.SetAsLastSibling();
            }
        }

        private void ToggleLabel(bool toShow) => labelHover?.gameObject.SetActive(toShow);
    }
}
