/*
 * A menu entry whose text and click handler are set from code and whose background switches
 * between the hover and default menu colors. Awake caches the label and button, and Start applies
 * the default color.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SytaRen
{
    public class GuiMenuItem : MonoBehaviour
    {
        [SerializeField]
        Image          background = null;

        TMP_Text       label;
        Button         button;

        void Awake()
        {
            label = GetComponentInChildren<TMP_Text>();
            button = GetComponent<Button>();
        }

        void Start()
        {
            OnHoverExit();
        }

        public void SetText(string text)
        {
            label.text = text;
        }

        public void SetClick(UnityAction call)
        {
            // Each call adds another listener; none are removed here.
            button.onClick.AddListener(call);
        }

        public void OnHoverOver()
        {
            OnHover(true);
        }

        public void OnHoverExit()
        {
            OnHover(false);
        }

        void OnHover(bool isHover)
        {
            background.color = isHover ? DRASATORConstants.COLOR_MENU_ITEM_HOVER : DRASATORConstants.COLOR_MENU_ITEM_DEFAULT;
        }
    }
}
