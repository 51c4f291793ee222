using System.Linq;
using System.Net;
using NSubstitute;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Services;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using TMPro;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Wizards
{
    public class PasswordChangeTests
    {
        [Fact]
        public void LoginWithAPasswordNoticeChangesThePasswordAndClearsTheNotice()
        {
            using var app = new WizardProgram();
            var user = new User { Id = 2, Username = "elev", FullName = "Elev" };
            user.Institutions.Add(TestData.Get<Institution>(1));
            user.Notices.Add(new JsonTuple<UserNotice, string>(UserNotice.ChangePassword, null));
            app.Server.Authenticate("elev", "elev123", Arg.InvokeDelegate<ResponseDelegate<User>>(user, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
            app.Server.UpdateUser(Arg.Any<RegisterModel>(), Arg.InvokeDelegate<ResponseDelegate<User>>(user, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
            var loginScreen = new GameObject("GuiLogin");
            loginScreen.SetActive(false);
            app.Screens.GetTopScreen<GuiLogin>().Returns(loginScreen.AddComponent<GuiLogin>());
            var login = app.Program.Container.InstantiateComponentOnNewGameObject<LoginManager>();

            login.Login("elev", "elev123");
            Assert.True(app.Program.RunUntil(() => app.Shown != null, 60));
            var config = app.Shown;
            Assert.Equal("wizard.passwordchange.header", config.HeaderText);
            Assert.Equal(new[] { "labelPass hintSame", "inputPass", "inputRepeat" },
                config.Tabs.Single().Components.Select(row => string.Join(" ", row.Select(c => c.Key))));

            var wizard = app.Build(config);
            config.WizardController.OnWizardConfigured(wizard);
            var hint = wizard.GetWizardComponent<TMP_Text>("hintSame");
            wizard.GetWizardComponent<TMP_InputField>("inputPass").text = "abc";
            Assert.Equal("wizard.user.passwordmismatch, wizard.user.passwordshort", hint.text);
            wizard.GetWizardComponent<TMP_InputField>("inputRepeat").text = "abc";
            Assert.False(config.WizardController.OnWizardCompleted(wizard));
            app.Toast.Received().ShowError(RequestError.ErrorType.InvalidPassword);

            wizard.GetWizardComponent<TMP_InputField>("inputPass").text = "hemmelig";
            wizard.GetWizardComponent<TMP_InputField>("inputRepeat").text = "hemmelig";
            Assert.Equal(DRASATORConstants.CHECK_ON_CODE, hint.text);
            Assert.True(config.WizardController.OnWizardCompleted(wizard));
            app.Program.Frames(5);

            app.Server.Received().UpdateUser(Arg.Is<RegisterModel>(m => m.UserId == 2 && m.Username == "elev"
                && m.Password == "hemmelig" && !m.ChangePassword), Arg.Any<ResponseDelegate<User>>(), Arg.Any<ErrorDelegate>());
            app.Toast.Received().Show("toast.passwordchanged", false);
            Assert.Equal(1, app.Backs);
            Assert.Same(user, login.CurrentUser);
        }

        [Theory]
        [InlineData("hemmelig", "hemmelig", "wizard.user.passwordvalid")]
        [InlineData("abc", "abd", "wizard.user.passwordmismatch wizard.user.passwordshort")]
        [InlineData("abcdef", "abcdeg", "wizard.user.passwordmismatch")]
        [InlineData(null, null, "wizard.user.passwordshort")]
        public void DefaultValidatorChecksLengthAndRepeat(string password, string repeat, string keys)
        {
            var results = PasswordValidator.GetDefault().Validate(password, repeat);
            Assert.Equal(keys, string.Join(" ", results.Select(r => r.GetPasswordErrorText())));
        }

        [Theory]
        [InlineData("abcdefghij", "wizard.user.passwordlong wizard.user.passworddigit wizard.user.passwordupper wizard.user.passwordspecialchar")]
        [InlineData("", "wizard.user.passwordshort wizard.user.passworddigit wizard.user.passwordlower wizard.user.passwordupper wizard.user.passwordspecialchar")]
        [InlineData("Ab1!xy", "wizard.user.passwordvalid")]
        public void EveryBrokenRuleIsReported(string password, string keys)
        {
            var validator = new PasswordValidator
            {
                MinimumLength = 6, MaximumLength = 8, RequireDigit = true,
                RequireLowercase = true, RequireUppercase = true, RequireNonAlphanumeric = true
            };
            Assert.Equal(keys, string.Join(" ", validator.Validate(password).Select(r => r.GetPasswordErrorText())));
        }
    }
}
