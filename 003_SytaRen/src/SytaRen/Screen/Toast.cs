/*
 * Shows a short message as a fading overlay with a dismiss button. Show fades the CanvasGroup in
 * to alpha 0.9 over 0.65 seconds and, unless sticky, schedules the parameterless Hide through
 * Invoke after three seconds; that Hide fades out and deactivates the object when the tween
 * completes. Sticky toasts also show a warning icon and stay until the button or an explicit Hide.
 * ShowError maps request error types to localized message keys.
 */
using SytaRen.TransferModel.Meta;
using SytaRen.Web;
using SytaRen.Extensions;


using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

using SmartLocalization;
using Zenject;
using TMPro;

namespace SytaRen.Screen
{
    public class Toast : MonoBehaviour, IToast
    {
        private static readonly float FADE_TIME = 0.65f;
        private static readonly float TOAST_TIME = 3f;
        private static readonly float TOAST_ALPHA = 0.9f;
        private static readonly Ease FADE_EASE = Ease.InOutCubic;

        [SerializeField] private TMP_Text label = null;
        [SerializeField] private Button button = null;
        [SerializeField] private Image warningIcon = null;

        /// <summary>
        /// Keeps the button listener from being added twice, since Show calls Start itself as well
        /// as Unity.
        /// </summary>
        private bool isStarted = false;

        [Inject]
        public LanguageManager Language { private get; set; }

        private void Awake()
        {

        }

        private void Start()
        {
            if (!isStarted)
            {
                button.onClick.AddListener(() => Hide(true));

                isStarted = true;
            }
        }

        private void Update()
        {
            // NOP
        }

        public void Show(string message, bool sticky = false)
        {
            if (message == null)
            {
                Debug.LogWarning("Not showing toast with message = null");
                return;
            }

            // Wires the button even when the toast is shown before Unity has started this
            // component.
            Start();

            label.text = message;

            warningIcon.gameObject.SetActive(sticky);

            CanvasGroup cg = GetComponent<CanvasGroup>();
            // Killing running tweens first stops a fade-out in progress, so its OnComplete cannot
            // deactivate the toast that is being shown.
            cg.DOKill();
            cg.DOFade(Toast.TOAST_ALPHA, Toast.FADE_TIME).SetEase(Toast.FADE_EASE);

            if (!sticky)
            {
                // Cancelling first restarts the three-second timer when a new non-sticky message
                // replaces an earlier one.
                CancelInvoke();
                Invoke("Hide", Toast.TOAST_TIME);
            }

            gameObject.SetActive(true);
        }

        public void Hide(bool immediately)
        {
            // Any scheduled auto-hide is dropped so it cannot fire after this hide.
            CancelInvoke();

            if (immediately)
            {
                GetComponent<CanvasGroup>().alpha = 0f;
                gameObject.SetActive(false);
            }
            else
            {
                GetComponent<CanvasGroup>().DOFade(0f, Toast.FADE_TIME)
                                           .SetEase(Toast.FADE_EASE)
                                           .OnComplete(OnHideComplete);
            }
        }

        public void ShowError(RequestError.ErrorType err)
        {
            string msg = null;

            // Unlisted error types fall back to the unknown-error key.
            switch (err)
            {
                case RequestError.ErrorType.InvalidUser:
                    msg = "wizard.user.error.username";
                    break;
                case RequestError.ErrorType.InvalidEmail:
                    msg = "wizard.user.error.email";
                    break;
                case RequestError.ErrorType.InvalidName:
                    msg = "wizard.user.error.name";
                    break;
                case RequestError.ErrorType.InvalidPassword:
                    msg = "wizard.user.error.password";
                    break;
                case RequestError.ErrorType.UsedEmail:
                    msg = "wizard.user.error.emailused";
                    break;
                default:
                    msg = "wizard.user.error.unknown";
                    break;
            }

            if (msg != null)
            {
                Show(Language.GetTextValue(msg));
            }
        }

        private void Hide() => Hide(false);

        private void OnHideComplete() => gameObject.SetActive(false);
    }
}
