/*
 * Login mode that shows the UniLogin page in an embedded browser and hands the login result to the
 * login manager. Starting it runs a loading task whose job waits while isLoading is true. When a
 * loaded page's URL starts with the configured return URL, the page HTML is read through
 * JavaScript. The JSON object in that HTML is passed to Login.Login with DataSource.UniLogin on
 * the main thread.
 */
using UnityEngine;

using System;
using System.Collections;

using SytaRen.Loading;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;

using ZenFulcrum.EmbeddedBrowser;

using Zenject;

namespace SytaRen.WebView {
    public class UniLoginWebView : MonoBehaviour, ILoginMode {
        /// <summary>
        /// Idle page: Clear loads it, and when it loads, OnBrowserLoaded replaces it with the
        /// UniLogin URL.
        /// </summary>
        private static readonly string DEFAULT_URL = "about:blank";
        private static readonly string UNILOGIN_URL_FORMAT = "{0}?id={1}";
        /// <summary>
        /// Passed to AddJob as the timeout of the waiting job.
        /// </summary>
        private const float TIMEOUT_LOAD_URL = 15;

        [SerializeField]
        private Browser browser = null;

        /// <summary>
        /// OnEnable also calls Start, so this flag keeps the browser handlers from being registered
        /// more than once.
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// While true, WaitForLoadingComplete keeps yielding. It is cleared when a non-blank,
        /// non-return page loads or when the login response arrives.
        /// </summary>
        private bool isLoading = false;

        private LoadingTask loadingTask = null;
        public GameObject GameObject {
            get { return gameObject; }
        }

        // Dependency properties

        [Inject]
        public Configuration Configuration { private get; set; }
        [Inject]
        public ILoginManager Login { private get; set; }
        [Inject]
        public LoadingTask.Factory TaskFactory { private get; set; }
        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject]
        public Unity.IUnityRunner Runner { private get; set; }

        // MonoBehaviour Functions

        void Awake() {
        }

        void Start() {

            if (!isStarted) {
                StartLoadingAnimation("ShowUniLogin");
                browser.Resize(400, 500);
                browser.onNavStateChange += BrowserOnNavStateChange;
                browser.onLoad += OnBrowserLoad;
                browser.WhenLoaded(OnBrowserLoaded);
                browser.WhenReady(OnBrowserReady);
                isStarted = true;
            }
        }

        void OnEnable() {
            Start();
        }

        void OnDisable() {
            // Restores the default cursor when the view is hidden.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        // WhenReady Event

        void OnBrowserReady() {
            string url = browser.Url;
            // Cookies are cleared before loading the login page, so no earlier UniLogin session is
            // reused.
            browser.CookieManager.ClearAll();
            string uniLoginUrl = GetUrl();
            browser.LoadURL(uniLoginUrl, true);
            // Selects the browser object in the UI event system.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(browser.gameObject);
        }

        void OnBrowserLoaded() {
            string url = browser.Url;
            // A blank page means nothing has been requested yet, so the login page is loaded
            // instead.
            if (url == DEFAULT_URL) {
                string uniLoginUrl = GetUrl();
                browser.LoadURL(uniLoginUrl, true);
                return;
            }
        }

        void BrowserOnNavStateChange() {
        }

        // Page Loaded Event

        void OnBrowserLoad(JSONNode obj) {

            string url = browser.Url;
            // Makes the page background transparent.
            browser.EvalJS($"document.body.style.background = 'transparent';", "scripted command");

            // Where UniLogin has completed
            if (url.StartsWith(Configuration.UNILOGIN_RETURN_URL)) {
                // A new loading task covers the authentication step once the return URL is
                // reached.
                StartLoadingAnimation("UniLoginAuthenticate");
                // Hides the browser image while the result is processed.
                browser.gameObject.GetComponent<UnityEngine.UI.RawImage>().enabled = false;
                StartLoadingSource();

            // Where UniLogin is in another URL
            } else if (url != DEFAULT_URL) {
                // Any real page other than the return page ends the loading wait. The blank page
                // is skipped so that loading continues while the login page is fetched.
                isLoading = false;
            }
        }

        // ILoginMode

        public UnityEngine.UI.Selectable GetFirstSelectable() {
            return null;
        }

        public void Clear() {
            browser.CookieManager.ClearAll();
            browser.LoadURL(DEFAULT_URL, true);
        }

        private void StartLoadingAnimation(string name) {
            isLoading = true;

            // Each call replaces loadingTask with a new task.
            loadingTask = TaskFactory.Create(name);
            loadingTask.AddJob("WaitForLoadingUniLogin", (t) => StartCoroutine(WaitForLoadingComplete(t)), TIMEOUT_LOAD_URL);
            EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, loadingTask);
        }

        private IEnumerator WaitForLoadingComplete(LoadingTask task) {
            while (isLoading) {
                yield return 0;
            }

            // The job is reported as successful once isLoading drops to false.
            task.MarkJobSuccess(-1);
            yield return 0;
        }

        private void StartLoadingSource() {
            // Hide cursor to prevent overwritten styling
            browser.GetComponent<CursorRendererOS>().cursorNormallyVisible = false;

            // Retrieve HTML text of the page to allow analysis
            browser.EvalJS("function GetSource() { return document.documentElement.outerHTML; } GetSource();", "scripted command")
                .Done(OnLoginResponse);
        }

        private void OnLoginResponse(JSONNode node) {
            string jsString = node.Value.ToString();
            // Takes the text from the first '{' to the last '}'; for "<body>{"a":1}</body>" the
            // length is last minus first plus one, giving {"a":1}.
            string json = jsString.Substring(jsString.IndexOf('{'), jsString.LastIndexOf('}') - jsString.IndexOf('{') + 1);

            // Calling JS functions (such as OnBrowserLoad) do not pop back on main thread
            Runner.RunOnMain(() => {
                // This stops the waiting coroutine, so the job is marked complete here if it is
                // still open.
                StopAllCoroutines();
                if (!loadingTask.IsTaskComplete()) {
                    loadingTask.MarkJobSuccess(-1);
                }
                isLoading = false;
                Login.Login(json, DataSource.UniLogin);
            });
        }

        private string GetUrl() {
            // A configured URL that already has a query string is used as is. Otherwise the id is
            // appended, as in "{url}?id={id}".
            if (Configuration.UNILOGIN_URL.Contains("?")) {
                return Configuration.UNILOGIN_URL;
            }
            return string.Format(UNILOGIN_URL_FORMAT, Configuration.UNILOGIN_URL, Configuration.UNILOGIN_ID);
        }
    }
}
