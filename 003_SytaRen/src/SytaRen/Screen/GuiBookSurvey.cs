/*
 * Shows one generated survey question with a row of icon answers, records which icon was picked
 * and how long it took, and then moves on to the book result screen. Start fills the localized
 * question label and builds one button per answer icon. Initialize must supply the session data
 * before any button is clicked, because the click handler writes the answer into it. Show records
 * when its fade-in ends, so the response time leaves out the animation.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.TransferModel.Session;
using SytaRen.Web;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen
{
    public class GuiBookSurvey : GuiScreen, IInitializable<SessionData>
    {
        [Inject] public IServerAPI Server { private get; set; }

        [SerializeField] private TMPro.TMP_Text questionLabel = null;
        [SerializeField] private LayoutGroup optionsLayout = null;
        [SerializeField] private Image answerPrefab = null;

        private SessionSurvey chosenSurvey = null;
        private SessionData data = null;
        /// <summary>
        /// Stays MinValue until Show runs, so an answer given before Show would measure an enormous
        /// elapsed time.
        /// </summary>
        private DateTime showTime = DateTime.MinValue;

        private void Start()
        {
            chosenSurvey = SessionSurvey.GenerateSurvey(2);
            questionLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue(chosenSurvey.QuestionKey);
            GenerateAnswerOptions(chosenSurvey.Answer);
        }

        private void Update()
        {
            
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return new[] { GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit };
        }

        public override string GetScreenNameKey()
        {
            return "screen.bookquestions";
        }

        /// <summary>
        /// Returns how long the hide takes so the caller can wait: one second for the fade, zero
        /// when the object is deactivated at once.
        /// </summary>
        public override float Hide(bool immediately)
        {
            if (!immediately)
            {
                this.DOFadeOut(1f);
                return 1f;
            }
            else
            {
                gameObject.SetActive(false);
                return 0f;
            }
        }

        public override bool IsOverlay()
        {
            return false;
        }

        public override float Show(bool reset, bool refresh, System.Collections.Generic.IEnumerable<IGuiScreen> subscreens)
        {
            gameObject.SetActive(true);
            float animationDuration = 1f;
            if (reset)
            {
                this.DOFadeIn(animationDuration);
            }
            // Moves the start of timing to the end of the fade. For example, if Show runs at T and
            // the answer comes at T+4 s, the recorded time is 3 s.
            showTime = DateTime.Now.AddSeconds(animationDuration);
            return animationDuration;
        }

        public void Initialize(SessionData data)
        {
            this.data = data;
        }

        private void GenerateAnswerOptions(SessionSurvey.AnswerType answer)
        {
            // Removes earlier option objects so that repeated calls do not stack up duplicate
            // buttons.
            optionsLayout.transform.Clear(false);
            int i = 0;
            foreach(string spriteName in chosenSurvey.GetAnswerIcons())
            {
                // Each lambda needs its own copy of the index. If the shared counter were
                // captured, every button would report the final count.
                int finalI = i;
                Image item = Instantiate(answerPrefab);
                item.name = string.Format("Option {0}", finalI);
                item.transform.SetParent(optionsLayout.transform, false);
                item.SetSprite("Sprites/" + spriteName);
                Button button = item.GetComponent<Button>();
                button.onClick.AddListener(() => QuestionAnswered(finalI));
                ++i;
            }
        }

        private void QuestionAnswered(int index)
        {
            float timeSeconds = (float)(DateTime.Now - showTime).TotalSeconds;
            // Stores the localized question text as shown, with the answer value mapped from the
            // clicked index.
            SurveyAnswer answer = data.AddSurveyAnswer(chosenSurvey.Id, questionLabel.text, chosenSurvey.AnswerIndexToObject(index), timeSeconds);
            if (answer != null)
            {
                // The answer goes to the server only when the session returns a record. The
                // transition below runs either way.
                Server.SetSurveyAnswer(answer, null);
            }
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionBookResult(data));
        }

        public static ScreenTransition TransitionBookResult(SessionData data)
        {
            // Rebuilds the screen stack directly: it resets to book selection without showing it,
            // pops that, and then pushes the result screen with the session data.
            return ScreenTransition.CreateCustomTransition<GuiBookResult>((IScreenController c) =>
            {
                c.ResetScreenStackTo<GuiBookSelection>(false); // Explicitly set the current stack so that the show routine is not called.
                c.PopScreen(false);
                c.PushScreen<GuiBookResult, SessionData>(data, true, true);
            });
        }
    }
}
