/*
 * Modal overlay dialog configured through Initialize with an Args object: a header, either a text
 * question or a sprite loaded from Resources, and labelled options that each carry a callback.
 * Exactly two options without vertical orientation reuse the two prebuilt buttons of the binary
 * layout. Every other case rebuilds the multi layout from the item prefab. A click either
 * dismisses the dialog through the back event or, when auto-hide is off, disables all option
 * buttons. Then it calls the option's callback with this dialog. Show enables the buttons again.
 */
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SytaRen.Screen
{
    public class GuiDialog : GuiScreen, IInitializable<GuiDialog.Args>
    {
        [SerializeField] private TMPro.TMP_Text labelHeader = null;
        [SerializeField] private TMPro.TMP_Text labelSubtitle = null;
        [SerializeField] private TMPro.TMP_Text labelQuestion = null;
        [SerializeField] private RectTransform imageContainer = null;
        [SerializeField] private Image image = null;
        [SerializeField] private LayoutGroup binaryLayout = null;
        [SerializeField] private LayoutGroup multiLayout = null;
        [SerializeField] private GuiDialogItem itemPrefab = null;
        private bool autoHide = true;

        // Use this for initialization
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        public void Initialize(Args args)
        {
            // A sprite name selects the image variant, which shows Subtitle in the subtitle label.
            // In the text variant, Subtitle becomes the question text and the subtitle label is
            // cleared.
            if (args.SpriteName != null)
            {
                SetQuestionSprite(args.Header, args.Subtitle, args.SpriteName);
            }
            else
            {
                SetQuestion(args.Header, args.Subtitle);
            }
            SetOptions(args);

            autoHide = args.AutoHide;
        }

        private void SetQuestion(string header, string text)
        {
            labelHeader.text = header;
            labelSubtitle.text = string.Empty;
            labelQuestion.gameObject.SetActive(true);
            imageContainer.gameObject.SetActive(false);
            labelQuestion.text = text;
        }

        private void SetQuestionSprite(string header, string subtitle, string spriteName)
        {
            // The sprite is loaded by name from the Resources folder under Sprites.
            SetQuestion(header, subtitle, Resources.Load<Sprite>("Sprites/" + spriteName));
        }

        private void SetQuestion(string header, string subtitle, Sprite sprite)
        {
            labelHeader.text = header;
            labelSubtitle.text = subtitle;
            labelQuestion.gameObject.SetActive(false);
            imageContainer.gameObject.SetActive(true);
            image.SetSprite(sprite, true);
        }

        private void SetOptions(Args arguments)
        {
            // Horizontal (default): binary layout
            if (arguments.Orientation != Orientation.Vertical && arguments.Options.Count == 2)
            {
                multiLayout.gameObject.SetActive(false);
                binaryLayout.gameObject.SetActive(true);

                // The binary layout must hold at least two dialog items, because both indices are
                // written.
                GuiDialogItem[] items = binaryLayout.GetChildren<GuiDialogItem>().ToArray();
                for (int i = 0; i < 2; ++i)
                {
                    items[i].SetLabel(arguments.Options[i].Item1);
                    // The binary buttons are reused across Initialize calls. Without this,
                    // callbacks from an earlier dialog would also fire.
                    items[i].onClick.RemoveAllListeners();
                    items[i].onClick.AddListener(InvokeAndHide(arguments.Options[i].Item2));
                }
            }
            // Vertical: multi layout
            else
            {
                binaryLayout.gameObject.SetActive(false);
                multiLayout.gameObject.SetActive(true);
                // Multi-layout items are recreated on every call, so they start with no leftover
                // listeners.
                multiLayout.transform.Clear(false);

                foreach (Tuple<string, Action<GuiDialog>> option in arguments.Options)
                {
                    GuiDialogItem item = Instantiate(itemPrefab);
                    item.SetLabelAlignment(TMPro.TextAlignmentOptions.Center);
                    item.SetLabel(option.Item1);
                    item.onClick.AddListener(InvokeAndHide(option.Item2));
                    item.transform.SetParent(multiLayout.transform, false);
                }
            }
        }

        public void Dismiss()
        {
            EventManager.TriggerEvent(EventManager.Event.OnBack);  // Go to the previous screen
            // The buttons are enabled again so that the next time this dialog is opened its
            // options can be clicked, even if the last click disabled them.
            SetButtonsInteractable(true);
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            gameObject.SetActive(true);
            SetButtonsInteractable(true);
            return 0f;
        }

        public override float Hide(bool immediately)
        {
            gameObject.SetActive(false);
            return 0f;
        }

        public override bool IsOverlay()
        {
            return true;
        }

        public override string GetScreenNameKey()
        {
            return "screen.dialog";
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return null;
        }

        private void SetButtonsInteractable(bool interactable)
        {
            // By default this skips inactive objects, so only the items of the layout currently
            // shown are changed.
            GetComponentsInChildren<GuiDialogItem>().ForEach(i => i.GetButton().interactable = interactable);
        }

        private UnityAction InvokeAndHide(Action<GuiDialog> toInvoke)
        {
            return () =>
            {
                // The flag is read when the click happens, so it reflects the most recent
                // Initialize.
                if (autoHide)
                {
                    Dismiss();
                }
                else
                {
                    // The dialog stays open, so the buttons are disabled to stop repeated clicks
                    // until the callback or a later Show handles it.
                    SetButtonsInteractable(false);
                }
                // The callback runs after the dismiss has been raised. A null callback is allowed
                // and does nothing.
                toInvoke?.Invoke(this);
            };
        }

        public class Args
        {
            public string Header { get; set; }
            public string Subtitle { get; set; }
            public string SpriteName { get; set; }
            public List<Tuple<string, Action<GuiDialog>>> Options { get; set; }
            public bool AutoHide { get; set; }
            public Orientation Orientation { get; set; }

            /// <summary>
            /// By default the dialog has no options, hides on click and chooses its orientation
            /// from the option count.
            /// </summary>
            public Args()
            {
                Options = new List<Tuple<string, Action<GuiDialog>>>();
                AutoHide = true;
                Orientation = Orientation.Dynamic;
            }

            public void AddOption(string text, Action<GuiDialog> onClick)
            {
                Options.Add(new Tuple<string, Action<GuiDialog>>(text, onClick));
            }
        }

        /// <summary>
        /// Dynamic and Horizontal are handled the same way by SetOptions. Only Vertical forces the
        /// multi layout.
        /// </summary>
        public enum Orientation
        {
            Dynamic,
            Horizontal,
            Vertical
        }
    }
}
