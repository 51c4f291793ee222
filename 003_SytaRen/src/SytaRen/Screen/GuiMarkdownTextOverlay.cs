/*
 * Shows markdown text in an overlay, either in a full-screen view or in a floating box placed next
 * to a given rect. Initialize stores the settings and, if no text is present, stops there.
 * AddAsyncJobs then queues a server request under md, and ProcessResult feeds the fetched text
 * back into Initialize. Text, colors and placement are applied in a deferred step. Show and Hide
 * fade the overlay and, when HidePoint is set, scale the global view to and from that point.
 * Clicking the overlay raises OnBack once per Initialize.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Services;
using SytaRen.TransferModel.Meta;
using SytaRen.Web;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Screen
{
    public class GuiMarkdownTextOverlay : GuiScreen, IInitializable<GuiMarkdownTextOverlay.Settings>, IAsyncInitialization
    {
        /// <summary>
        /// Either MarkdownText or MarkdownTextKey supplies the content. SetBoxNear selects the
        /// floating view and the rect it is placed against, and HidePoint enables the grow and
        /// shrink animation.
        /// </summary>
        public class Settings
        {
            public string MarkdownText { get; set; }
            public string MarkdownTextKey { get; set; }
            public bool IsDynamic { get; set; }

            public Color BackgroundColor { get; set; }
            public Color BoxColor { get; set; }

            public Rect? SetBoxNear { get; set; }
            public Vector2 BoxAnchor { get; set; }
            public Vector2? HidePoint { get; set; }

            public Settings()
            {
                BackgroundColor = Color.white.WithAlpha(0f);
                BoxColor = Color.white;
                IsDynamic = false;
                // A negative anchor component makes SetBoxPosition pick that axis automatically.
                BoxAnchor = new Vector2(-1f, -1f);
            }
        }

        const float FADE_IN_DUR = 0.5f;
        const float FADE_OUT_DUR = 0.5f;

        [SerializeField] Image background = null;
        [SerializeField] MarkdownView globalView = null;
        [SerializeField] MarkdownView floatingView = null;

        [Zenject.Inject] public Configuration Configuration { private get; set; }

        private Settings settings = null;
        /// <summary>
        /// Reset in Initialize, so repeated clicks send OnBack only once.
        /// </summary>
        private bool backClicked = false;

        private void Start()
        {
            this.SecureComponent<Button>().onClick.AddListener(OnBackClicked);
        }

        private void OnBackClicked()
        {
            if (!backClicked)
            {
                backClicked = true;
                EventManager.TriggerEvent(EventManager.Event.OnBack, this, false);
            }
        }

        private void Update()
        {
        }

        public override string GetScreenNameKey()
        {
            return "screen.markdown";
        }

        public override float Show(bool reset, bool refresh, System.Collections.Generic.IEnumerable<IGuiScreen> subscreens)
        {
            // Without reset the view is only activated, with no fade, yet the fade duration is
            // still returned.
            if (!reset)
            {
                gameObject.SetActive(true);
            }
            else
            {
                this.DOFadeIn(FADE_IN_DUR);

                // With a hide point, the global view starts at zero scale on that point and eases
                // to full size at the center.
                if (settings.HidePoint.HasValue)
                {
                    globalView.GetComponent<RectTransform>().localScale = Vector3.zero;
                    globalView.GetComponent<RectTransform>().localPosition = GetHidePointRelativeCoordinates();
                    globalView.GetComponent<RectTransform>().DOScale(1f, FADE_IN_DUR).SetEase(Ease.OutQuart);
                    globalView.GetComponent<RectTransform>().DOAnchorPos(Vector2.zero, FADE_IN_DUR).SetEase(Ease.OutQuart);
                }
                else
                {
                    globalView.GetComponent<RectTransform>().localScale = Vector3.one;
                    globalView.GetComponent<RectTransform>().localPosition = Vector3.zero;
                }
            }

            return FADE_IN_DUR;
        }

        public override float Hide(bool immediately)
        {
            if (immediately)
            {
                gameObject.SetActive(false);
                return 0f;
            }

            this.DOFadeOut(FADE_OUT_DUR);

            // Mirrors Show: the global view shrinks back toward the hide point while the overlay
            // fades out.
            if (settings.HidePoint.HasValue)
            {
                globalView.GetComponent<RectTransform>().DOScale(0f, FADE_OUT_DUR).SetEase(Ease.OutQuart);
                globalView.GetComponent<RectTransform>().DOAnchorPos(GetHidePointRelativeCoordinates(), FADE_OUT_DUR).SetEase(Ease.OutQuart);
            }

            return FADE_OUT_DUR;
        }

        public override bool IsOverlay()
        {
            return true;
        }

        public void Initialize(Settings settings)
        {
            this.settings = settings;

            // With no text yet, only the settings are stored and the object stays inactive until
            // fetched text arrives through ProcessResult.
            if (settings.MarkdownText == null)
            {
                return;
            }

            gameObject.SetActive(true);
            backClicked = false;
            MarkdownView view = settings.SetBoxNear.HasValue ? floatingView : globalView;

            // SetText runs before DelayedSetup, so SetBoxPosition reads the box's preferred height
            // after its text is set.
            this.StartNextFrame(() =>
            {
                SetText(view, settings.MarkdownText);
                SetColors(view, settings.BackgroundColor, settings.BoxColor);
                DelayedSetup(view);
            });
        }

        public void AddAsyncJobs(LoadingTask loadAsync, out bool loadBeforeShow)
        {
            // Loading finishes before the overlay is shown; both branches store the text under md
            // for ProcessResult.
            loadBeforeShow = true;

            if (settings.IsDynamic)
            {
                // The dynamic request takes only the two-letter language code, for example en for
                // an en-US culture, while the other branch passes the full culture.
                string langCode = Configuration.LANGUAGE_CULTURE.TwoLetterISOLanguageName;
                loadAsync.AddJob("GetServerDynamicTextAsset", t => t.Server.GetDynamicTextAsset(settings.MarkdownTextKey, langCode,
                    (r, s) => t.MarkJobComplete("md", r, s), (RequestError e, System.Net.HttpStatusCode s) =>
                    {
                        Debug.LogWarningFormat("Unable to get Server TextAsset dynamic={0} lang={1}", settings.MarkdownTextKey, langCode);
                        t.MarkJobFailed();
                    }
                ));
            }
            else
            {
                loadAsync.AddJob("GetServerTextAsset", t => t.Server.GetTextAsset(settings.MarkdownTextKey, Configuration.LANGUAGE_CULTURE,
                    (r, s) => t.MarkJobComplete("md", r, s), (RequestError e, System.Net.HttpStatusCode s) =>
                    {
                        Debug.LogWarningFormat("Unable to get Server TextAsset key={0} lang={1}", settings.MarkdownTextKey, Configuration.LANGUAGE);
                        t.MarkJobFailed();
                    }
                ));
            }
        }

        public void ProcessResult(LoadingCarry carry)
        {
            string md = carry.GetValue<string>("md");

            // Without fetched text the settings stay unchanged; with it, Initialize runs again and
            // now gets past its null check.
            if (md != null)
            {
                settings.MarkdownText = md;
                Initialize(settings);
            }
        }

        private Vector2 GetHidePointRelativeCoordinates()
        {
            // Converts a screen point into an offset from the screen center, the global view's
            // resting position. On a 1920x1080 screen, (960, 100) becomes (0, -440).
            return (settings.HidePoint.Value - new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f);
        }

        private void DelayedSetup(MarkdownView view)
        {
            floatingView.gameObject.SetActive(view == floatingView);
            globalView.gameObject.SetActive(view == globalView);
            SetBoxPosition(view, settings);
        }

        private void SetBoxPosition(MarkdownView view, Settings settings)
        {
            if (settings.SetBoxNear.HasValue)
            {
                RectTransform box = view.GetLayout();
                Rect rect = settings.SetBoxNear.Value;
                float height = LayoutUtility.GetPreferredHeight(box);
                float width = box.sizeDelta.x;

                // Decide anchor
                float lx;
                // For the horizontal anchor, 0 puts the box's left edge at rect.xMin when its
                // width fits before the screen width; otherwise 1 puts its right edge at
                // rect.xMax. For example, xMin 1700 with width 400 on a 1920 screen gives 1.
                if (settings.BoxAnchor.x >= 0f)
                {
                    lx = settings.BoxAnchor.x;
                }
                else
                {
                    if (rect.xMin + width < UnityEngine.Screen.width)
                    {
                        lx = 0;
                    }
                    else
                    {
                        lx = 1;
                    }
                }

                float ly;
                if (settings.BoxAnchor.y >= 0f)
                {
                    ly = settings.BoxAnchor.y;
                }
                else
                {
                    // For the vertical anchor, 1 puts the box's top pivot at rect.yMin when yMin
                    // exceeds the box height; otherwise 0 puts its bottom pivot at rect.yMax.
                    if (rect.yMin > height)
                    {
                        ly = 1;
                    }
                    else
                    {
                        ly = 0;
                    }
                }

                float x = Mathf.Lerp(rect.xMin, rect.xMax, lx);
                // y runs from yMax to yMin, the reverse of x, so pivot 1 lands on yMin and pivot 0
                // on yMax.
                float y = Mathf.Lerp(rect.yMax, rect.yMin, ly);

                // Position
                box.pivot = new Vector2(lx, ly);
                box.position = new Vector2(x, y);
            }
        }

        private void SetText(MarkdownView view, string markdown)
        {
            view.SetText(markdown);
        }

        private void SetColors(MarkdownView view, Color backgroundColor, Color boxColor)
        {
            // The backdrop color goes to the overlay's own image, and the box color goes to
            // whichever view is shown.
            background.color = backgroundColor;
            view.SetBoxColor(boxColor);
        }
    }
}
