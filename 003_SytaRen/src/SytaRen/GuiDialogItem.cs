/*
 * Wraps one dialog row: a background image and a button on this object, plus a text label found on
 * it or beneath it. Awake caches them once, guarded by woken, and relays each button click to the
 * item's own onClick event. The public setters can therefore call Awake freely, even before Unity
 * wakes the component, without adding a second listener.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace SytaRen
{
    public class GuiDialogItem : MonoBehaviour
    {
        Image          background = null;
        Button         btn = null;
        TMP_Text       label = null;
        bool           woken = false;

        UnityEngine.UI.Button.ButtonClickedEvent _onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        public UnityEngine.UI.Button.ButtonClickedEvent onClick
        {
            get { return _onClick; }
        }

        void Awake()
        {
            if (woken) return;
            background = GetComponent<Image>();
            label = GetComponentInChildren<TMP_Text>();
            btn = GetComponent<Button>();
            btn.onClick.AddListener(onClick.Invoke);
            woken = true;
        }

        void Start()
        {

        }

        void Update()
        {

        }

        public void SetLabelAlignment(TextAlignmentOptions aligment)
        {
            Awake();
            label.alignment = aligment;
        }

        public void SetLabel(string text)
        {
            Awake();
            label.text = text;
        }

        public void SetPreferredHeight(float pixels)
        {
            // Unlike the other setters this does not call Awake; it fetches the LayoutElement on
            // every call and needs one on this object.
            GetComponent<LayoutElement>().preferredHeight = pixels;
        }

        public void OnHover(bool isHover)
        {
            Awake();
            background.color = isHover ? DRASATORConstants.COLOR_GRAY_DIALOG_HOVER : DRASATORConstants.COLOR_GRAY_DIALOG_DEFAULT;
        }

        public Button GetButton()
        {
            return btn;
        }
    }
}
