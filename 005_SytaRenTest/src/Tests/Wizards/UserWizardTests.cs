/*
 * Tests the user-creation and user-settings wizards, partly against a running back end and partly
 * against substitutes. Fill writes the five text inputs by their controller keys, so each test
 * sets the form the same way. The creation test opens the wizard through NavigationController,
 * submits it, then logs in as the new user to prove the account exists. The theory calls
 * IsFormValid on a form built from one tab. The username test raises onEndEdit and waits for the
 * server reply in the hint. The settings theory captures what the controller hands to its save and
 * error callbacks.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using NSubstitute;
using SytaRen.Extensions;
using SytaRen.Screen.Wizard;
using SytaRen.ServerStandIn;
using SytaRen.Services;
using SytaRen.Test.Tests.Server;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace SytaRen.Test.Tests.Wizards
{
    public class UserWizardTests
    {
        /// <summary>
        /// The wizard must be built with the tab that holds all five inputs; the theory below
        /// builds exactly one tab for this.
        /// </summary>
        private static void Fill(GuiWizard wizard, string username, string password, string repeat, string name, string email)
        {
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_USERNAME).text = username;
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD).text = password;
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD_CONF).text = repeat;
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_NAME).text = name;
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_EMAIL).text = email;
        }

        [Fact]
        public void ATeacherCreatedAtALocalInstitutionLogsIn()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            // navigation: true starts the program with NavigationController, which opens the
            // creation wizard when OnCreateUser is raised.
            using var app = new WizardProgram(ServerProgram.Start(navigation: true));
            // The teacher's login selects an institution, which the institution dropdown must show
            // preselected.
            var login = app.Program.LogIn("laerer", "laerer123");

            var config = app.Open(EventManager.Event.OnCreateUser);
            Assert.Equal(new[] { "wizard.user.steps0", "wizard.user.steps1", "student.settings.step1",
                "wizard.reading.steps1", "wizard.reading.steps2", "wizard.reading.steps3" }, config.Tabs.ConvertAll(t => t.Text));
            // Only the first three tabs are built, so components on the reading tabs stay unset.
            var wizard = app.Build(config, 3);
            config.WizardController.OnWizardConfigured(wizard);
            Assert.Same(login.SelectedInstitution, wizard.GetWizardComponent<TMP_Dropdown>("ddInst").GetTag<Institution>());
            Fill(wizard, "laerer2", "hemmelig", "hemmelig", "Ny Laerer", "ny@skole.dk");
            // SetIsOnWithoutNotify marks the new user as a teacher without firing the toggle's
            // listeners.
            wizard.GetWizardComponent<Toggle>("toggleTeacher").SetIsOnWithoutNotify(true);

            Assert.True(config.WizardController.OnWizardCompleted(wizard));
            Assert.True(app.Program.RunUntil(() => app.Backs == 1));
            // The teacher variant of the created toast confirms that the toggle reached the
            // request.
            app.Toast.Received().Show("wizard.user.created.teacher", false);

            var creator = login.CurrentUser;
            login.Login("laerer2", "hemmelig");
            Assert.True(app.Program.RunUntil(() => login.CurrentUser != creator));
            // The new login returns the typed fields and the teacher flag, and the creator's
            // institution stays selected.
            Assert.Equal(("laerer2", "Ny Laerer", "ny@skole.dk", true, "Eksempelskolen"), (login.CurrentUser.Username,
                login.CurrentUser.FullName, login.CurrentUser.Email, login.CurrentUser.IsTeacher, login.SelectedInstitution.Name));
        }

        /// <summary>
        /// Each row breaks one rule and names the error IsFormValid returns. An empty email with
        /// all else valid gives Unknown. Rows four and five also leave the email empty yet report
        /// the username and the name, so those are checked before the email.
        /// </summary>
        [Theory]
        [InlineData("elev2", "hemmelig", "hemmelig", "Ny", "", RequestError.ErrorType.Unknown)]
        [InlineData("elev2", "hemmelig", "hemmelig", "Ny", "ikke en mail", RequestError.ErrorType.InvalidEmail)]
        [InlineData("elev2", "hemmelig", "hemmelIG", "Ny", "ny@skole.dk", RequestError.ErrorType.InvalidPassword)]
        [InlineData("ab", "hemmelig", "hemmelig", "Ny", "", RequestError.ErrorType.InvalidUser)]
        [InlineData("abc", "hemmelig", "hemmelig", "", "", RequestError.ErrorType.InvalidName)]
        public void FormIsCheckedForMailPasswordUsernameAndName(string username, string password, string repeat, string name, string email, RequestError.ErrorType expected)
        {
            using var app = new WizardProgram();
            // The controller gets an institution from test data, no books and no-op callbacks, so
            // only the form checks run.
            var controller = new UserWizardController(TestData.Get<Institution>(2), new List<BookInfo>(), null,
                CultureInfo.InvariantCulture, (r, s) => { }, () => { }, e => { });
            // One tab is enough: it holds every input that Fill writes.
            var wizard = app.Build(controller.GetWizardConfig(), 1);
            Fill(wizard, username, password, repeat, name, email);
            Assert.Equal(expected, controller.IsFormValid(wizard));
        }

        [Fact]
        public void OnlyAWellFormedUsernameIsCheckedWithTheServer()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            using var app = new WizardProgram(ServerProgram.Start());
            app.Program.LogIn("laerer", "laerer123");
            var controller = new UserWizardController(TestData.Get<Institution>(2), new List<BookInfo>(), null,
                CultureInfo.InvariantCulture, (r, s) => { }, () => { }, e => { });
            var wizard = app.Build(controller.GetWizardConfig(), 2);
            // OnWizardConfigured hooks the username input, so its onEndEdit can be raised directly
            // below.
            controller.OnWizardConfigured(wizard);
            var input = wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_USERNAME);
            var hint = wizard.GetWizardComponent<TMP_Text>("hintUsername");

            // Too short: the hint is set at once, without a reply.
            input.onEndEdit.Invoke("ab");
            Assert.Equal("wizard.user.username.taken", hint.text);
            // A well-formed free name is checked with the server, and the hint changes only after
            // the reply, so the test must step the program.
            input.onEndEdit.Invoke("nyelev");
            Assert.True(app.Program.RunUntil(() => hint.text == DRASATORConstants.CHECK_ON_CODE));
            // An existing username comes back as taken, again only after stepping.
            input.onEndEdit.Invoke("elev");
            Assert.True(app.Program.RunUntil(() => hint.text == "wizard.user.username.taken"));
        }

        [Theory]
        [InlineData("******", "", null)]
        [InlineData("nyhemmelig", "nyhemmelig", null)]
        [InlineData("abc", null, RequestError.ErrorType.InvalidPassword)]
        public void UserSettingsKeepConsentTextsAndChangeThePasswordOnlyWhenRetyped(string typed, string saved, RequestError.ErrorType? error)
        {
            using var app = new WizardProgram();
            // The substitute server answers the consent text at once, so the controller can copy
            // it into the option on completion.
            app.Server.GetTextAsset("consent_research", Arg.Any<CultureInfo>(), Arg.InvokeDelegate<ResponseDelegate<string>>("Data til forskning", HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
            var user = new User { Id = 3, DataSource = DataSource.Local, Username = "THREE", FullName = "Three", Email = "three@skole.dk" };
            // The ChangePassword notice on the user turns the change-password toggle on when the
            // wizard is configured.
            user.Notices.Add(new JsonTuple<UserNotice, string>(UserNotice.ChangePassword, null));
            var settings = new UserSettings { ConsentOptions = new List<UserSettings.ConsentOption> { new UserSettings.ConsentOption { ConsentKey = "Research", IsPositive = true } } };
            RegisterModel register = null;
            RequestError.ErrorType? reported = null;
            // The save callback stores the register model and the error callback stores the
            // reported error, so the asserts read what completion produced.
            var controller = new UserSettingsWizardController(user, settings, CultureInfo.InvariantCulture, (s, r) => register = r, e => reported = e);
            var config = controller.GetWizardConfig();
            Assert.Equal(new[] { "student.settings.step1", "wizard.user.steps0" }, config.Tabs.ConvertAll(t => t.Text));

            var wizard = app.Build(config);
            controller.OnWizardConfigured(wizard);
            var consent = wizard.GetWizardComponent<Toggle>("toggleConsentResearch");
            Assert.True(consent.isOn);
            Assert.True(wizard.GetWizardComponent<Toggle>(UserWizardController.TOGGLE_CHANGE_PASSWORD).isOn);
            Assert.Equal("THREE", wizard.GetWizardInputText(UserWizardController.INPUT_USERNAME));
            // Turning the consent off must be saved as a negative answer together with the text
            // that was shown.
            consent.isOn = false;
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD).text = typed;
            wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD_CONF).text = typed;

            // Completion returns true in every row, even when the password is refused; the outcome
            // is read from the callbacks.
            Assert.True(controller.OnWizardCompleted(wizard));
            Assert.Equal((false, "Data til forskning"), (settings.ConsentOptions[0].IsPositive, settings.ConsentOptions[0].PresentedText));
            Assert.Equal(error, reported);
            // A masked value leaves the saved password empty, and a real retyped value is sent as
            // typed. A too-short one reports InvalidPassword and leaves no password.
            Assert.Equal(saved, register?.Password);
            if (register != null)
            {
                // The model carries the user's id and fields unchanged, with ChangePassword set.
                Assert.Equal((3L, "THREE", "Three", "three@skole.dk", true),
                    (register.UserId, register.Username, register.FullName, register.Email, register.ChangePassword));
            }
        }
    }
}
