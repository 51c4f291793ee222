/*
 * Runs the login screen, which hosts one swappable login mode built by a factory for a DataSource
 * and parented under loginArea. The method button's state stores the method after the current one.
 * The current method is derived by stepping back through dataSources, and each click moves one
 * step forward with wraparound. When another screen becomes current the mode is destroyed, and it
 * is recreated on return or on a reset or refresh show. Escape and the exit hint raise the quit
 * event. The version label opens patch notes as a pushed overlay, and CollectCustomData adds user,
 * institution and district identifiers.
 */
using System.Collections.Generic;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.User;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Object = UnityEngine.Object;

namespace SytaRen.Screen
{
    public class GuiLogin : GuiScreen
    {
        [Inject] public Configuration Configuration { private get; set; }
        [Inject] public LoginModeFactory LoginModeFactory { private get; set; }
        [Inject] public ILoginManager LoginManager { private get; set; }

        [SerializeField] Image logo = null;
        [SerializeField] RectTransform loginArea = null;
        [SerializeField] TMP_Text versionNumber = null;
        [SerializeField] TMP_Text labelExitHint = null;
        [SerializeField] ImageButton buttonLoginMethod = null;

        [SerializeField] DataSource[] dataSources = null;

        private bool isStarted = false;
        private ILoginMode loginMode = null;

        /// <summary>
        /// Builds a push transition to the markdown overlay for the current patch notes. The notes
        /// are fetched as a dynamic text asset and animate from and back to hidePoint over a
        /// half-transparent gray backdrop.
        /// </summary>
        [ScreenTransition]
        public static ScreenTransition TransitionShowPatchNotes(Vector2 hidePoint)
        {
            GuiMarkdownTextOverlay.Settings settings = new GuiMarkdownTextOverlay.Settings()
            {
                MarkdownTextKey = "patch_current",
                BackgroundColor = UnityEngine.Color.gray.WithAlpha(0.5f),
                IsDynamic = true,
                HidePoint = hidePoint
            };

            return ScreenTransition.CreatePushTransition<GuiMarkdownTextOverlay, GuiMarkdownTextOverlay.Settings>(settings);
        }

        private void Awake()
        {
        }

        private void Start()
        {
            // The flag keeps listeners from being added twice if Start runs again.
            if (!isStarted)
            {
                EventManager.SubscribeTo<GuiScreen>(EventManager.Event.OnScreenChanged, OnScreenChanged);
                buttonLoginMethod.onClick.AddListener(() => SetLoginMethod(GetNextLoginMethod()));

                labelExitHint.SetTextSafe(LanguageManager.Instance.GetTextValue("login.hint.exit"));
                labelExitHint.SecureComponent<Button>().onClick.AddListener(TriggerApplicationQuit);

                versionNumber.text = LanguageManager.Instance.GetTextValueFormatted("login.version", Configuration.VERSION.ToString(false));
                versionNumber.GetComponent<Button>().onClick.AddListener(ShowPatchNotes);

                isStarted = true;
            }
        }

        private void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                TriggerApplicationQuit();
            }
        }

        private void TriggerApplicationQuit()
        {
            EventManager.TriggerEvent(EventManager.Event.OnApplicationQuit);
        }

        public void ShowPatchNotes()
        {
            // The version label's center becomes the hide point, so the notes grow out of the
            // label and shrink back into it.
            Vector2 center = versionNumber.GetGUIPosition().center;
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowPatchNotes(center));
        }

        public override float Hide(bool immediately = false)
        {
            // Unity's overloaded equality treats a destroyed component as null, so Hide on a
            // destroyed screen returns without touching its gameObject.
            if (this == null)
            {
                return 0f;
            }

            gameObject.SetActive(false);
            return 0f;
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            gameObject.SetActive(true);
            // A reset or refresh rebuilds the login mode from the stored
            // Configuration.LOGIN_METHOD; a plain show keeps the existing mode.
            if (reset || refresh)
            {
                OnLoginMethodChanged(Configuration.LOGIN_METHOD);
            }

            return 0f;
        }

        public override string GetScreenNameKey()
        {
            return "screen.login";
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return null;
        }

        public override Selectable GetFirstSelectable()
        {
            return loginMode?.GetFirstSelectable();
        }

        public override Image GetLoadingImage()
        {
            return logo;
        }

        public override void CollectCustomData(DataCollector data)
        {
            // The value falls back to Unknown when no login mode exists.
            data["LoginMode"] = loginMode?.GetType()?.Name ?? "Unknown";

            User user = LoginManager.CurrentUser;
            if (user != null)
            {
                data["UserId"] = user.Id;
                data.AddTag("UserId", user.Id);
            }

            Institution inst = LoginManager.SelectedInstitution;
            if (inst != null)
            {
                if (inst.District != null)
                {
                    data["DistrictId"] = inst.District.Id;
                    data["DistrictName"] = inst.District.Name;
                    data.AddTag("DistrictId", inst.District.Id);
                }

                data["InstitutionId"] = inst.Id;
                data["InstitutionName"] = inst.Name;
                data.AddTag("InstitutionId", inst.Id);
            }
        }

        private void OnScreenChanged(MonoBehaviour caller, GuiScreen newScreen)
        {
            // This does nothing while the screen is inactive. When this screen becomes current, a
            // missing mode is recreated from the button state; a switch to any other screen
            // destroys the mode.
            if (isActiveAndEnabled)
            {
                if (newScreen == this)
                {
                    if (loginMode == null)
                    {
                        SetLoginMethod(GetCurrentLoginMethod());
                    }
                }
                else
                {
                    ClearLoginMode();
                }
            }
        }

        private void SetLoginMethod(DataSource source)
        {
            OnLoginMethodChanged(source);
            Selectable next = GetFirstSelectable();
            if (next != null)
            {
                next.Select();
            }
        }

        private void OnLoginMethodChanged(DataSource newState)
        {
            // The button stores the method after newState, not newState itself. With sources A, B,
            // C, choosing C stores A.
            this.buttonLoginMethod.SetState(GetMethodOffset(newState, 1).ToString());

            // The choice is saved before the old mode is destroyed. The new mode is parented under
            // loginArea without keeping its world position.
            Configuration.LOGIN_METHOD = newState;
            ClearLoginMode();
            loginMode = LoginModeFactory.Create(newState);
            loginMode.gameObject.transform.SetParent(loginArea.transform, false);
        }

        private void ClearLoginMode()
        {
            if (loginMode != null)
            {
                Destroy(loginMode.gameObject);
                loginMode = null;
            }
        }

        public Image GetLogo()
        {
            return logo;
        }

        private DataSource GetCurrentLoginMethod()
        {
            // Offset 0 means the current method, one step back from the next method the button
            // stores.
            return GetMethodOffset(0);
        }

        private DataSource GetMethodOffset(int offset)
        {
            return GetMethodOffset(GetNextLoginMethod(), offset - 1);
        }

        private DataSource GetNextLoginMethod()
        {
            // The button state is parsed as a DataSource name, ignoring case.
            return (DataSource)System.Enum.Parse(typeof(DataSource), buttonLoginMethod.GetState(), true);
        }

        private DataSource GetMethodOffset(DataSource curMethod, int offset)
        {
            // Adding Length keeps the sum non-negative before the modulo. With three sources,
            // start 0 and offset -1 give (3 + 0 - 1) % 3 = 2, the last entry. A method missing
            // from the array has index -1 and is stepped from there. dataSources must not be
            // empty.
            int start = System.Array.IndexOf(dataSources, curMethod);
            int next = (dataSources.Length + start + offset) % dataSources.Length;
            return dataSources[next];
        }
    }
}
