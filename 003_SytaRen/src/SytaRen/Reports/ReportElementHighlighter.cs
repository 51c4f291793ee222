/*
 * Swaps an Image's sprite to show when this object is hovered and when something under it is
 * selected. Update polls the EventSystem each frame, and selection takes priority over hover.
 * previousSprite is shared by both paths and holds the sprite to restore. Hover triggers exist
 * only when a hover sprite is assigned.
 */
using SytaRen.Extensions;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SytaRen.Reports
{
    public class ReportElementHighlighter : MonoBehaviour
    {
        [SerializeField] private Image targetImage = null;
        [SerializeField] private Sprite hoverSprite = null;
        [SerializeField] private Sprite selectedSprite = null;

        private Sprite previousSprite = null;

        private bool isSelected = false;

        void Start()
        {
            if (hoverSprite != null)
            {
                CreateHoverTriggers();
            }
        }

        void Update()
        {
            OnSelected(IsChildSelected());
        }

        private void OnSelected(bool isNowSelected)
        {
            if (isSelected != isNowSelected)
            {
                // Entering the selected state saves the current sprite unless hover already saved
                // it; leaving the selected state restores the saved sprite.
                if (isNowSelected && previousSprite == null)
                {
                    previousSprite = targetImage.sprite;
                }
                targetImage.sprite = isNowSelected ? selectedSprite : previousSprite;
                isSelected = isNowSelected;
            }
        }

        private bool IsChildSelected()
        {
            GameObject curObj = EventSystem.current.currentSelectedGameObject;
            return transform.GetDescendants().Select(t => t.gameObject).Contains(curObj);
        }

        private void CreateHoverTriggers()
        {
            this.CreateEventTrigger(EventTriggerType.PointerEnter, OnPointerEnter);
            this.CreateEventTrigger(EventTriggerType.PointerExit, OnPointerExit);
        }

        /// <summary>
        /// While selected, hover changes nothing; otherwise the current sprite is saved before the
        /// hover sprite is shown.
        /// </summary>
        private void OnPointerEnter(BaseEventData data)
        {
            if (!isSelected)
            {
                previousSprite = targetImage.sprite;
                targetImage.sprite = hoverSprite;
            }
        }

        private void OnPointerExit(BaseEventData data)
        {
            if (!isSelected)
            {
                // Clearing the saved sprite makes the next selection save the sprite that is
                // current at that time.
                targetImage.sprite = previousSprite;
                previousSprite = null;
            }
        }
    }
}
