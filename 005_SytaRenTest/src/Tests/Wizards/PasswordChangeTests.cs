using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NSubstitute;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.ServerStandIn;
using SytaRen.Services;
using SytaRen.Test.Tests.Server;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using TMPro;
using Xunit;

namespace SytaRen.Test.Tests.Wizards
{
    public class PasswordChangeTests
    {
        [Fact]
        public void LoginWithAPasswordNoticeChangesThePasswordAndClearsTheNotice()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            // The notice is written into the store before the client starts, so the first login
            // returns a user that already carries it and the wizard opens with no UI action.
            server.Services.GetRequiredService<Store>().Read(s => s.Items("user").Single(u => (string) u["username"] == "elev")["notices"] =
                new JArray(new JObject { ["first"] = (int) UserNotice.ChangePassword, ["second"] = null }));
            using var app = new WizardProgram(ServerProgram.Start());
            var login = app.Program.Resolve<ILoginManager>();

            login.Login("elev", "elev123");
            // RunUntil steps the program until the predicate holds and reports whether it did.
            // Shown is set by WizardProgram's OnShowWizard subscription.
            Assert.True(app.Program.RunUntil(() => app.Shown != null));
            var config = app.Shown;
            Assert.Equal("wizard.passwordchange.header", config.HeaderText);
            Assert.Equal(new[] { "labelPass hintSame", "inputPass", "inputRepeat" },
                config.Tabs.Single().Components.Select(row => string.Join(" ", row.Select(c => c.Key))));

            var wizard = app.Build(config);
            // OnWizardConfigured runs on the built components; after it, typing into the inputs
            // updates the hint text, as the next asserts check.
            config.WizardController.OnWizardConfigured(wizard);
            var hint = wizard.GetWizardComponent<TMP_Text>("hintSame");
            wizard.GetWizardComponent<TMP_InputField>("inputPass").text = "abc";
            // Three characters in the first field with the repeat still empty break both rules,
            // and the hint lists both keys.
            Assert.Equal("wizard.user.passwordmismatch, wizard.user.passwordshort", hint.text);
            wizard.GetWizardComponent<TMP_InputField>("inputRepeat").text = "abc";
            // A matching but short pair is refused: completion returns false and the toast reports
            // InvalidPassword.
            Assert.False(config.WizardController.OnWizardCompleted(wizard));
            app.Toast.Received().ShowError(RequestError.ErrorType.InvalidPassword);

            wizard.GetWizardComponent<TMP_InputField>("inputPass").text = "hemmelig";
            wizard.GetWizardComponent<TMP_InputField>("inputRepeat").text = "hemmelig";
            // Once both fields hold the same eight characters, the hint changes to the
            // check-on-code value.
            Assert.Equal(DRASATORConstants.CHECK_ON_CODE, hint.text);
            Assert.True(config.WizardController.OnWizardCompleted(wizard));
            // A successful submit is seen as one OnBack step, counted by WizardProgram.
            Assert.True(app.Program.RunUntil(() => app.Backs == 1));
            app.Toast.Received().Show("toast.passwordchanged", false);

            // The new password logs in, and the notice is gone: no wizard is shown again.
            var changed = login.CurrentUser;
            login.Login("elev", "hemmelig");
            // Logging in with the new password replaces CurrentUser; the old object is kept only
            // to detect that switch.
            Assert.True(app.Program.RunUntil(() => login.CurrentUser != changed));
            Assert.Empty(login.CurrentUser.Notices);
            // Shown still holds the first config, which proves that no second wizard opened after
            // the re-login.
            Assert.Same(config, app.Shown);
        }

        [Fact]
        public void AFailedPasswordChangeEndsItsLoadingWithoutTheSuccessToast()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            server.Services.GetRequiredService<Store>().Read(s => s.Items("user").Single(u => (string) u["username"] == "elev")["notices"] =
                new JArray(new JObject { ["first"] = (int) UserNotice.ChangePassword, ["second"] = null }));
            using var app = new WizardProgram(ServerProgram.Start());
            app.Program.Resolve<ILoginManager>().Login("elev", "elev123");
            Assert.True(app.Program.RunUntil(() => app.Shown != null));
            var wizard = app.Build(app.Shown);
            app.Shown.WizardController.OnWizardConfigured(wizard);
            wizard.GetWizardComponent<TMP_InputField>("inputPass").text = "hemmelig";
            wizard.GetWizardComponent<TMP_InputField>("inputRepeat").text = "hemmelig";

            // Stopping the back end before completion makes the password request fail.
            server.StopAsync().Wait();
            Assert.True(app.Shown.WizardController.OnWizardCompleted(wizard));
            // Even on failure, the wizard steps back once and the loading overlay must finish, but
            // the success toast must not appear.
            Assert.True(app.Program.RunUntil(() => app.Backs == 1 && !app.Program.Resolve<GuiLoading>().IsLoading()));
            app.Toast.DidNotReceive().Show("toast.passwordchanged", false);
        }

        [Theory]
        [InlineData("hemmelig", "hemmelig", "wizard.user.passwordvalid")]
        [InlineData("abc", "abd", "wizard.user.passwordmismatch wizard.user.passwordshort")]
        [InlineData("abcdef", "abcdeg", "wizard.user.passwordmismatch")]
        [InlineData(null, null, "wizard.user.passwordshort")]
        public void DefaultValidatorChecksLengthAndRepeat(string password, string repeat, string keys)
        {
            // The default validator checks only the minimum length and the matching repeat. A null
            // pair counts as too short but not as a mismatch.
            var results = PasswordValidator.GetDefault().Validate(password, repeat);
            Assert.Equal(keys, string.Join(" ", results.Select(r => r.GetPasswordErrorText())));
        }

        [Theory]
        [InlineData("abcdefghij", "wizard.user.passwordlong wizard.user.passworddigit wizard.user.passwordupper wizard.user.passwordspecialchar")]
        [InlineData("", "wizard.user.passwordshort wizard.user.passworddigit wizard.user.passwordlower wizard.user.passwordupper wizard.user.passwordspecialchar")]
        [InlineData("Ab1!xy", "wizard.user.passwordvalid")]
        public void EveryBrokenRuleIsReported(string password, string keys)
        {
            // With limits of 6 to 8 and all four class rules on, ten lowercase letters break the
            // maximum plus the digit, upper and special rules. The empty string breaks the minimum
            // and all four class rules. "Ab1!xy" meets every rule.
            var validator = new PasswordValidator
            {
                MinimumLength = 6, MaximumLength = 8, RequireDigit = true,
                RequireLowercase = true, RequireUppercase = true, RequireNonAlphanumeric = true
            };
            // The expected strings fix the key order: length first, then digit, lower, upper and
            // special.
            Assert.Equal(keys, string.Join(" ", validator.Validate(password).Select(r => r.GetPasswordErrorText())));
        }
    }
}
