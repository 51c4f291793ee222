/*
 * Attaches a help icon to a UI object and, when the icon is clicked, opens a Markdown overlay near
 * it. The content is either inline Markdown or a text asset key, and the setters keep only one of
 * the two. Start creates the icon lazily, and UpdateIconToSettings applies the anchor, offset,
 * optional canvas and visibility. The OnShowUIHelp event subscribed in Initialize shows or hides
 * the icon, and a click pushes a GuiMarkdownTextOverlay transition through the EventManager. The
 * factory injects and initializes each instance it builds.
 */
using SytaRen;
using UnityEngine;
using Zenject;
using UnityEngine.UI;
using SytaRen.Extensions;
using UnityEngine.EventSystems;
using SytaRen.Screen.Transition;
using SytaRen.Screen;
using SytaRen.Utilities;
using SytaRen.Services;
using SytaRen.Unity;

public class MarkdownTrigger : MonoBehaviour, IInitializable {

	[SerializeField] private string markdownText = null;
	[SerializeField] private string textAssetKey = null;
	[SerializeField] private Vector2 iconAnchor = new Vector2(0f, 1f);
    [SerializeField] private Vector2 iconOffset = new Vector2(0f, 0f);
    [SerializeField] private Vector2 boxAnchor = new Vector2(-1f, -1f);
    [SerializeField] private bool giveCanvas = false;

    #region DI
    [Inject] public EventManager EventManager { private get; set; }
    [Inject] public UIHelpManager HelpManager { private get; set; }
    [Inject] public IUnityRunner Runner { private get; set; }
    #endregion

    public string MarkdownText {
        set {
            this.markdownText = value;
            // Inline text and the asset key are exclusive: setting one clears the other, so the
            // overlay receives a single source.
            textAssetKey = null;
            UpdateIconToSettings();
        }
        get {
            return this.markdownText;
        }
    }

    public string TextAssetKey {
        set {
            textAssetKey = value;
            this.markdownText = null;
            UpdateIconToSettings();
        }
        get {
            return textAssetKey;
        }
    }

    public Vector2 IconAnchor {
        get {
            return iconAnchor;
        }
        set {
            iconAnchor = value;
            UpdateIconToSettings();
        }
    }

    public Vector2 IconOffset {
        get {
            return iconOffset;
        }
        set {
            iconOffset = value;
            UpdateIconToSettings();
        }
    }

    public Vector2 BoxAnchor {
        get {
            return boxAnchor;
        }
        set {
            boxAnchor = value;
            UpdateIconToSettings();
        }
    }

    public bool GiveCanvas {
        get {
            return giveCanvas;
        }
        set {
            giveCanvas = value;
            UpdateIconToSettings();
        }
    }

    /// <summary>
    /// Created once, in Start or in the first OnShowIcon; until then the setters only store values
    /// and UpdateIconToSettings does nothing.
    /// </summary>
    private GuiUIHelpIcon icon = null;

    private void Start() {
        if ( icon == null) {
            icon = this.InstantiatePrefab<GuiUIHelpIcon>("Instantiate/General/HelpIcon");
            // Passing false keeps the prefab's local anchors and size instead of preserving its
            // world position.
            icon.transform.SetParent(transform, false);
            icon.SecureComponent<Button>().onClick.AddListener(OnIconClicked);
            UpdateIconToSettings();
        }
    }

    private void UpdateIconToSettings() {
        if (icon != null) {
            RectTransform rt = icon.GetComponent<RectTransform>();
            rt.SetAnchorPoint( IconAnchor );
            // The offset is scaled by the icon's size component-wise, so an offset of (0.5, 0) on
            // a 40x40 icon moves it 20 units right of its current local position.
            rt.localPosition = rt.localPosition.ToVector2() + IconOffset * rt.sizeDelta;
            if (giveCanvas) {
                // A nested canvas with overrideSorting draws the icon at sorting order 2. It needs
                // its own GraphicRaycaster for the button to receive clicks.
                Canvas canvas = icon.SecureComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 2;
                icon.SecureComponent<GraphicRaycaster>();
                icon.SecureComponent<UnityCanvasLayerBug>();
            }
            // Visibility always follows whether UI help is currently shown.
            icon.gameObject.SetActive(HelpManager.IsShowingUIHelp());
        }
    }

    public void Initialize() {
        // The event value is cast to bool, so it must carry one or the cast throws.
        EventManager.SubscribeTo(EventManager.Event.OnShowUIHelp, (s, v) => OnShowIcon((bool)v));
    }

    private void OnDisable() {
        if (icon != null) {
            icon.gameObject.SetActive(false);
        }
    }

    public void SetValues( string textAssetKey, Vector2 iconAnchor, Vector2 iconOffset, bool giveCanvas = false) {
        this.TextAssetKey = textAssetKey;
        this.IconAnchor = iconAnchor;
        this.IconOffset = iconOffset;
        GiveCanvas = giveCanvas;
        UpdateIconToSettings();
    }

    #region Event Listener
    private void OnShowIcon( bool isOn ) {
        if (this == null) {
            return;
        }

        // Hiding runs even on a disabled trigger, but a disabled trigger never shows its icon.
        if (isOn && !enabled) {
            return;
        }
        // Creates the icon if it does not exist yet, so the event can arrive before Unity calls
        // Start.
        Start();
        if ( isOn ) {
            icon.Show();
        } else {
            icon.Hide();
        }
    }

    private void OnIconClicked() {
        GuiMarkdownTextOverlay.Settings settings = new GuiMarkdownTextOverlay.Settings {
            MarkdownText = MarkdownText,
            MarkdownTextKey = TextAssetKey,
            SetBoxNear = this.GetGUIPosition().Include(icon.GetGUIPosition()),
            BoxAnchor = BoxAnchor
        };
        ScreenTransition transition = ScreenTransition.CreatePushTransition<GuiMarkdownTextOverlay, GuiMarkdownTextOverlay.Settings>(settings);
        EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, transition);
    }
    #endregion

    public class Factory : PlaceholderFactory<GameObject, MarkdownTrigger> {
        public MarkdownTrigger PlaceMarkdownTriggerText(GameObject go, string text, Vector2 relativeAnchor) {
            MarkdownTrigger helpText = Create(go);
            helpText.MarkdownText = text;
            helpText.IconAnchor = relativeAnchor;
            // Together with UpdateIconToSettings, this shifts the icon right by half its own width
            // from the anchor point.
            helpText.IconOffset = new Vector2(0.5f, 0);
            return helpText;
        }

        public MarkdownTrigger PlaceMarkdownTrigger(GameObject go, string textAssetKey) {
            return PlaceMarkdownTrigger( go, textAssetKey, new Vector2(0f, 1f));
        }

        public MarkdownTrigger PlaceMarkdownTrigger(GameObject go, string textAssetKey, Vector2 relativeAnchor) {
            MarkdownTrigger mt = Create(go);
            mt.SetValues(textAssetKey, relativeAnchor, new Vector2(0.5f, 0));
            return mt;
        }

        public class Custom : IFactory<GameObject, MarkdownTrigger> {
            [Inject] public DiContainer Container { private get; set; }

            public MarkdownTrigger Create(GameObject go) {
                // Injection comes before Initialize because Initialize subscribes through the
                // injected EventManager.
                MarkdownTrigger mt = Container.InstantiateComponent<MarkdownTrigger>(go);
                Container.Inject(mt);
                mt.Initialize();
                return mt;
            }
        }
    }
}
