/*
 * Shows one book as a selectable card: title, cover, lix number and a panel with a read/restart
 * button and a continue button. SetBookInfo fills the texts and button states and stores a
 * deferred cover load. OnEnable runs that load when no cover is set, and the injected server
 * downloads the cover while a loading icon sits on it. Hover and ShowButtons share one animation
 * path that enlarges the cover and shifts its shadow, and while the button panel is open the cover
 * stays enlarged.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Meta;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using EventManagerClass = EventManager;

namespace SytaRen
{
    public class BookItem : MonoBehaviour
    {
        private Button thisButton;

        /// <summary>
        /// Cover scale while hovered or open, and the duration in seconds of every scale, shadow
        /// and fade tween here.
        /// </summary>
        private static readonly float LARGE_SCALE = 1.2f, SCALE_TIME = 0.25f;

        [SerializeField] private Image background = null;

        [SerializeField] private Image textureCover = null;

        [SerializeField] private TMP_Text labelStoryName = null;

        [SerializeField] private LayoutGroup panelButtons = null;

        [SerializeField] private Button buttonRead = null;
        [SerializeField] private Image iconRead = null;

        [SerializeField] private Button buttonContinue = null;

        [SerializeField] private TMP_Text lixNumber = null;

        /// <summary>
        /// Re-raised clicks of the card's own Button, the read/restart button and the continue
        /// button; Start does the wiring.
        /// </summary>
        public Button.ButtonClickedEvent onItemClicked = new Button.ButtonClickedEvent();
        public Button.ButtonClickedEvent onPlayClicked = new Button.ButtonClickedEvent();
        public Button.ButtonClickedEvent onContinueClicked = new Button.ButtonClickedEvent();

        /// <summary>
        /// Deferred cover load built by SetBookInfo and run from OnEnable.
        /// </summary>
        private Action setImage = null;

        private BookInfo book = null;

        [Inject]
        public IServerAPI Server { private get; set; }

        private void Awake()
        {
            this.thisButton = this.GetComponent<Button>();
        }

        // Use this for initialization
        private void Start()
        {
            this.thisButton.onClick.AddListener(this.onItemClicked.Invoke);
            this.buttonRead.onClick.AddListener(this.onPlayClicked.Invoke);
            this.buttonContinue.onClick.AddListener(this.onContinueClicked.Invoke);

            this.SetButtonText(buttonContinue, "bookselect.button.continue");

            // Cards start collapsed with the cover at normal size.
            this.ShowButtons(false);
            this.OnHoverExit();

            if (this.textureCover.sprite == null)
            {
                this.textureCover.SetSprite((Sprite)null);
            }
        }

        private void OnEnable()
        {
            // Skipped before SetBookInfo and once a cover exists, so re-enabling a card does not
            // download its cover again.
            if (this.setImage != null && this.textureCover.sprite == null)
            {
                this.setImage();
            }
        }

        public void Reset()
        {
            // Snaps the cover back to normal size at once, unlike the tween used on hover exit.
            this.textureCover.transform.localScale = Vector2.one;
            this.ShowButtons(false);
        }

        public BookInfo GetBookInfo()
        {
            return this.book;
        }

        public void SetBookInfo(BookInfo book, bool canRestart, bool canContinue)
        {
            this.book = book;

            this.labelStoryName.text = book.Metadata.Title;

            // Captures this book; the lambda is only stored here, not run.
            this.setImage = () => this.SetCover(book);

            this.lixNumber.text = LanguageManager.Instance.GetTextValueFormatted
                (
                    "bookselect.lix",
                    book.GetLixInt().ToString()
                );

            // Each button's visibility is independent: with canRestart false and canContinue true
            // only continue shows.
            this.buttonContinue.gameObject.SetActive(canContinue);
            this.buttonRead.gameObject.SetActive(canRestart);

            // When progress exists the read button becomes a restart button with the read-again
            // icon.
            if (canContinue)
            {
                this.SetButtonText(this.buttonRead, "bookselect.button.restart");
                this.iconRead.sprite = Resources.Load<Sprite>("Sprites/btn_read_again");
            }
            else
            {
                this.SetButtonText(this.buttonRead, "bookselect.button.read");
                this.iconRead.sprite = Resources.Load<Sprite>("Sprites/btn_read");
            }
        }

        public void ShowButtons(bool value)
        {
            this.panelButtons.gameObject.SetActive(value);
            this.background.DOColorAlpha(value ? 1 : 0, SCALE_TIME, Ease.Linear);

            // Runs after the panel is toggled, because OnHover reads the panel state: a still-open
            // panel would keep the cover enlarged on ShowButtons(false).
            this.OnHover(value);
        }

        /// <summary>
        /// Takes final text, not a localization key: true targets the read/restart button, false
        /// the continue button.
        /// </summary>
        public void SetButtonText(bool isRestartButton, string buttonText)
        {
            Button current;

            if (isRestartButton == true)
                current = this.buttonRead;
            else
                current = this.buttonContinue;

            current.GetComponentInChildren<TMP_Text>().text = buttonText;
        }

        public bool IsButtonShowing()
        {
            // Uses activeInHierarchy, so this also reports false while any parent of the panel is
            // inactive.
            return this.panelButtons.gameObject.activeInHierarchy;
        }

        public void OnHoverOver()
        {
            this.OnHover(true);
        }

        public void OnHoverExit()
        {
            this.OnHover(false);
        }

        private void OnHover(bool value)
        {
            if (this.IsButtonShowing())
                value = true;

            if (value)
            {
                // Scales the cover to 1.2 and moves its Shadow offset to (8, -16); the cover needs
                // a Shadow component.
                this.textureCover.rectTransform.DOScale(BookItem.LARGE_SCALE, BookItem.SCALE_TIME);
                this.textureCover.GetComponent<Shadow>().DOShadowPos(new Vector2(8, -16), BookItem.SCALE_TIME);
            }
            else
            {
                this.textureCover.rectTransform.DOScale(Vector3.one, BookItem.SCALE_TIME);
                this.textureCover.GetComponent<Shadow>().DOShadowPos(Vector2.zero, BookItem.SCALE_TIME);
            }
        }

        private void SetCover(BookInfo book)
        {
            if (this.textureCover.sprite == null)
            {
                var loading = AnimationUtils.CreateAnimatedLoadingIcon();
                loading.transform.SetParent(this.textureCover.transform, false);

                // Success and error both end in OnBookCoverResponse; the error path passes null so
                // the loading icon is removed even when the download fails.
                Server.GetBookCover(book.Id,
                    (Sprite r, HttpStatusCode s) => this.OnBookCoverResponse(r, loading.gameObject),
                    (RequestError e, HttpStatusCode s) => this.OnBookCoverResponse(null, loading.gameObject));
            }
        }

        private void OnBookCoverResponse(Sprite response, GameObject loadingAnimation)
        {
            Destroy(loadingAnimation);
            this.textureCover.SetSprite(response);
        }

        private void SetButtonText(Button button, string key)
        {
            // Looks the key up in the current language and writes it to the first TMP_Text under
            // the button.
            button.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue(key);
        }
    }
}
