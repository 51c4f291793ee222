/*
 * Configures a one-tab wizard for choosing a new password and reports the outcome through the
 * callbacks given to the constructor. GetWizardConfig declares the components by key,
 * OnWizardConfigured fills their texts and hooks both password fields to a live check, and
 * OnWizardCompleted validates again before calling onComplete with the password or onError with
 * InvalidPassword. The same PasswordValidator instance serves the live hint and the final check,
 * so both apply the same rules.
 */
using SytaRen.Extensions;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine.Events;
using Zenject;

namespace SytaRen.Screen.Wizard
{
    public class ChangePasswordController : IWizardController
    {
        private readonly User user;
        private readonly Action<string> onComplete;
        private readonly Action<RequestError.ErrorType> onError;
        /// <summary>
        /// Created once in the constructor with the default rules and reused for every check.
        /// </summary>
        private readonly PasswordValidator pwValidator;

        [Inject]
        public IToast Toast { private get; set; }

        public ChangePasswordController(User user, Action<string> onPasswordChosen, Action<RequestError.ErrorType> onError)
        {
            this.user = user;
            this.onComplete = onPasswordChosen;
            this.onError = onError;

            pwValidator = PasswordValidator.GetDefault();
        }

        // ---

        public GuiWizard.Config GetWizardConfig()
        {
            GuiWizard.Config config = new GuiWizard.Config(this);
            config.CompleteButtonTextKey = "main.save";
            config.HeaderTextKey = "wizard.passwordchange.header";

            GuiWizard.WizardTab main = config.AddTab("HERPDERP");
            main.AddComponent("labelPass", GuiWizard.WizComponentType.Header);
            main.AddComponent("inputPass", GuiWizard.WizComponentType.Input);
            main.AddComponent("inputRepeat", GuiWizard.WizComponentType.Input);
            // The hint sits next to the header label; these component keys must match the ones
            // looked up in OnWizardConfigured and OnWizardCompleted.
            main.AddComponentNextTo("labelPass", "hintSame", GuiWizard.WizComponentType.Hint);

            return config;
        }

        public void OnWizardConfigured(GuiWizard wizard)
        {
            wizard.SetComponentText("labelPass", "wizard.user.password");
            wizard.GetWizardComponent<TMP_InputField>("inputPass")
                .SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.user.password.placeholder"));
            wizard.GetWizardComponent<TMP_InputField>("inputRepeat")
                .SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.user.confirmpassword.placeholder"));

            // The hint starts empty and is only filled once either field changes.
            wizard.GetWizardComponent<TMP_Text>("hintSame").SetText(string.Empty);

            // setup check password match
            TMP_InputField inputPass = wizard.GetWizardComponent<TMP_InputField>("inputPass");
            TMP_InputField inputRepeat = wizard.GetWizardComponent<TMP_InputField>("inputRepeat");
            TMP_Text hint = wizard.GetWizardComponent<TMP_Text>("hintSame");

            inputPass.contentType = TMP_InputField.ContentType.Password;
            inputRepeat.contentType = TMP_InputField.ContentType.Password;
            // One shared handler for both fields revalidates the pair on every edit in either of
            // them.
            UnityAction<string> onValueChanged = (s) => CheckPasswordMatch(inputPass, inputRepeat, hint);

            inputPass.onValueChanged.AddListener(onValueChanged);
            inputRepeat.onValueChanged.AddListener(onValueChanged);
        }

        private void CheckPasswordMatch(TMP_InputField i1, TMP_InputField i2, TMP_Text hint)
        {
            // The checkmark needs exactly one result and that result OK; any other set, such as
            // two failures, is shown as their lowercased localized texts joined by commas.
            var result = pwValidator.Validate(i1.text, i2.text);

            // if the only result is good, then show a checkmark
            if (result.Count() == 1 && result.First() == PasswordValidator.ValidationResult.OK)
            {
                hint.text = DRASATORConstants.CHECK_ON_CODE;
                hint.color = DRASATORConstants.COLOR_GRAY_TEXT;
            }
            // else show reasons as a comma separated list of errors
            else
            {
                hint.text = result.BuildString(r => LanguageManager.Instance.GetTextValue(r.GetPasswordErrorText()).ToLower(), ", ");
                hint.color = DRASATORConstants.COLOR_LETTER_VOWEL;
            }
        }

        /// <summary>
        /// Returning null means there is no coroutine to run when the wizard is ready.
        /// </summary>
        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
        {
            return null;
        }

        public bool OnWizardCompleted(GuiWizard wizard)
        {
            // validate password and complete if accepted
            string pw = wizard.GetWizardComponent<TMP_InputField>("inputPass").text;
            string pw2 = wizard.GetWizardComponent<TMP_InputField>("inputRepeat").text;
            
            // The password is accepted when every result is OK; the returned bool tells the wizard
            // whether completion went through, and onError receives InvalidPassword otherwise.
            if (pwValidator.Validate(pw, pw2).All(r => r == PasswordValidator.ValidationResult.OK))
            {
                onComplete(pw);

                return true;
            }
            else
            {
                onError(RequestError.ErrorType.InvalidPassword);

                return false;
            }
        }
    }
}
