/*
 * Drives the book survey screen inside a test program. The survey's private parts are set by name,
 * it is initialized with a session, and one frame is pumped so it builds its options. The test
 * then clicks one option and checks three things: the answer stored on the session, the upload to
 * the server, and the transition to the result screen. A second test leaves out the test installer
 * and checks that an answer to session 0 is queued in the request file cache after that session's
 * audio, with the same dependency on the session upload.
 */
using System.Collections.Generic;
using System.Linq;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.TransferModel.Session;
using SytaRen.Web;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    public class SurveyTests
    {
        [Fact]
        public void ChosenSmileyIsStoredOnTheSessionAndSentBeforeTheResult()
        {
            using var program = new TestProgram();
            var survey = ReadingParts.Component<GuiBookSurvey>(program.Container);
            var options = ReadingParts.Component<HorizontalLayoutGroup>(program.Container);
            var answer = ReadingParts.Component<Image>(program.Container);
            // The options are found as Buttons under the layout, so the prefab needs a Button to
            // be counted and clicked.
            answer.gameObject.AddComponent<Button>();
            ReadingParts.Set(survey, "questionLabel", ReadingParts.Component<TMPro.TextMeshProUGUI>(program.Container));
            ReadingParts.Set(survey, "optionsLayout", options);
            ReadingParts.Set(survey, "answerPrefab", answer);
            ScreenTransition transition = null;
            // Keeps the transition the survey asks for, so its destination can be checked after
            // the click.
            program.Resolve<EventManager>().SubscribeTo<ScreenTransition>(EventManager.Event.InvokeTransition, (m, t) => transition = t);
            // The stored answer must carry session id 12. The empty list receives it.
            var data = new SessionData { Info = new SessionInfo { Id = 12 }, SurveyAnswers = new List<SurveyAnswer>() };
            survey.Initialize(data);
            survey.gameObject.SetActive(true);
            // One frame lets the now active survey build its four options.
            program.Frames(1);

            var buttons = options.GetComponentsInChildren<Button>(true);
            Assert.Equal(4, buttons.Length);
            // Index 2 is the third option. Its answer value is 2, and its text is the third smiley
            // sprite.
            buttons[2].onClick.Invoke();

            var given = data.SurveyAnswers.Single();
            Assert.Equal((12L, 2L, "booksurvey.questions2", (object)2), (given.SessionId, given.SurveyId, given.Question, given.Answer));
            Assert.Equal("<sprite=\"Icon_Smiley_03\" index=0>", DRASATORUtils.BuildSurveyAnswerString(data.SurveyAnswers));
            // Received(1) checks that the server got exactly one upload of this same answer with a
            // null callback.
            program.Resolve<IServerAPI>().Received(1).SetSurveyAnswer(given, null);
            Assert.Equal(typeof(GuiBookResult), transition.DestinationScreen);
        }

        [Fact]
        public void AnswerToASessionNotYetUploadedWaitsForTheSessionLikeItsAudio()
        {
            // Without the test installer the program's own server connection and file cache are
            // used.
            using var program = new TestProgram(testInstaller: false);
            var cache = program.Resolve<RequestFileCacheManager>();
            cache.Initialize();
            var server = program.Resolve<IServerAPI>();
            // Files already in the cache are noted, so only this test's requests are compared and
            // deleted.
            var before = cache.GetPresentFiles().ToList();

            server.SaveAudio(0, AudioClip.Create("mic", 4, 2, 8000, false), null, null);
            // Waits up to 100 frames for the audio request to reach the cache before the answer is
            // sent, which fixes their order.
            Assert.True(program.RunUntil(() => cache.GetPresentFiles().Count() > before.Count, 100));
            server.SetSurveyAnswer(new SurveyAnswer(0, 2, "booksurvey.questions2", 3L, 1f), null);

            var files = cache.GetPresentFiles().Except(before).ToList();
            var cached = files.Select(cache.GetFile).ToList();
            // Left in the cache, they would be resent by later tests' logins.
            files.ForEach(cache.DeleteCache);
            Assert.Equal(new[] { "api/v1/file/audio", "api/v1/session/info/survey" }, cached.Select(c => c.Request.GetPath()));
            // Four stereo frames of 16-bit samples after the WAV header.
            Assert.Equal(44 + 16, cached[0].Request.GetBody(System.Text.Encoding.Latin1).Length);
            // Resent files get the id of the session upload through this dependency.
            Assert.Equal(System.Tuple.Create("api/v1/session/data", "sessionid"), cached[0].Dependency);
            // Both queued requests share the dependency, so both wait for the same session upload.
            Assert.Equal(cached[0].Dependency, cached[1].Dependency);
        }
    }
}
