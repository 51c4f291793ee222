/*
 * Builds a user-creation wizard from four groups of tabs, in this order: an account tab, an
 * institution tab, the tabs of an optional nested UserSettingsWizardController, and the tabs of a
 * ReadingSettingsWizardController. Setup passes the shared GuiWizard to the child controllers
 * first and then wires live hints for username, password and email. The children report through
 * constructor callbacks that fill the userSettings and readingSettings fields. OnWizardCompleted
 * reads those fields only after calling the children's own completion, so that order matters.
 * IsFormValid holds the form rules and is also called by UserSettingsWizardController when it
 * reuses the account tab.
 */
using SytaRen.Extensions;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using SytaRen.Unity;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SytaRen.Web.PasswordValidator;
using static TMPro.TMP_Dropdown;
using ValidationResult = SytaRen.Web.PasswordValidator.ValidationResult;

namespace SytaRen.Screen.Wizard
{
    /// <summary>
    /// Wizard for user registration.
    /// </summary>
    public partial class UserWizardController : IWizardController
    {
        private static readonly String VALID_USERNAME_CHARS = "abcdefghijklmnopqrstuvwxyzæøåABCDEFGHIJKLMNOPQRSTUVWXYZÆØÅ0123456789";

        public static readonly string LABEL_USERNAME = "labelUsername";
        public static readonly string INPUT_USERNAME = "inputUsername";
        public static readonly string INPUT_NAME = "inputName";
        public static readonly string LABEL_EMAIL = "labelEmail";
        public static readonly string INPUT_EMAIL = "inputEmail";
        public static readonly string LABEL_PASSWORD = "labelPassword";

        public static readonly string INPUT_PASSWORD = "inputPassword";
        public static readonly string INPUT_PASSWORD_CONF = "inputRepeatPassword";
        public static readonly string TOGGLE_CHANGE_PASSWORD = "toggleChangePass";

        /// <summary>
        /// Present only when default settings were given to the constructor; when null, no settings
        /// tabs are added and userSettings stays null.
        /// </summary>
        private readonly UserSettingsWizardController settingsController;
        private readonly ReadingSettingsWizardController readingController;

        private Action<RegisterModel, UserSettings> onComplete;
        private Institution inst;
        private readonly Action<RequestError.ErrorType> _onUserError;

        private PasswordValidator pwValidator = null;
        /// <summary>
        /// Filled by the nested settings controller's completion callback; null until then, and for
        /// the whole run when no default settings were given.
        /// </summary>
        private UserSettings userSettings = null;
        /// <summary>
        /// Set through the callback handed to the reading controller.
        /// </summary>
        private ReadingSettings readingSettings = null;

        public UserWizardController(Institution institution, IEnumerable<BookInfo> bookInfos, UserSettings defaultSettings, System.Globalization.CultureInfo culture, Action<RegisterModel, UserSettings> onComplete, Action onErrorBook, Action<RequestError.ErrorType> onUserError)
        {
            this.onComplete = onComplete;
            inst = institution;

            pwValidator = PasswordValidator.GetDefault();

            // System Settings step:
            if (defaultSettings != null)
            {
                // Passing a null user keeps the nested controller from building a
                // UserWizardController of its own; its callback only stores the settings for
                // OnWizardCompleted.
                settingsController = new UserSettingsWizardController(null, defaultSettings, culture, (us,rs) => userSettings = us, onUserError);
            }

            // Book Settings step:
            readingController = new ReadingSettingsWizardController(inst?.Plan, new ReadingSettings(), bookInfos, rs => readingSettings = rs, onErrorBook);
            _onUserError = onUserError;
        }

        public GuiWizard.Config GetWizardConfig()
        {
            GuiWizard.Config setupConfig = new GuiWizard.Config(this);
            setupConfig.CompleteButtonTextKey = "main.save";
            setupConfig.HeaderTextKey = "teacher.user.create";

            // Create first step.. We always have this
            GuiWizard.WizardTab page0 = setupConfig.AddTab(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.user.steps0"));
            // These keys are the ones later looked up with GetWizardComponent and
            // HasWizardComponent; each hint sits beside its header and is filled by the live
            // checks.
            page0.AddComponent(LABEL_USERNAME, GuiWizard.WizComponentType.Header);
            page0.AddComponentNextTo(LABEL_USERNAME, "hintUsername", GuiWizard.WizComponentType.Hint);
            page0.AddComponent(INPUT_USERNAME, GuiWizard.WizComponentType.Input);
            page0.AddComponent(LABEL_PASSWORD, GuiWizard.WizComponentType.Header);
            page0.AddComponentNextTo(LABEL_PASSWORD, "hintPassword", GuiWizard.WizComponentType.Hint);
            page0.AddComponent(INPUT_PASSWORD, GuiWizard.WizComponentType.Input);
            page0.AddComponent(INPUT_PASSWORD_CONF, GuiWizard.WizComponentType.Input);
            page0.AddComponent(TOGGLE_CHANGE_PASSWORD, GuiWizard.WizComponentType.Toggle);

            page0.AddComponent("labelName", GuiWizard.WizComponentType.Header);
            page0.AddComponent(INPUT_NAME, GuiWizard.WizComponentType.Input);

            page0.AddComponent(LABEL_EMAIL, GuiWizard.WizComponentType.Header);
            page0.AddComponentNextTo(LABEL_EMAIL, "hintEmail", GuiWizard.WizComponentType.Hint);
            page0.AddComponent(INPUT_EMAIL, GuiWizard.WizComponentType.Input);

            // This is tab index 1; the tabs added below start at index 2, which
            // ToggleTeacherChanged relies on.
            GuiWizard.WizardTab page1 = setupConfig.AddTab(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.user.steps1"));
            page1.AddComponent("labelDistrict", GuiWizard.WizComponentType.Header);
            page1.AddComponent("ddDistrict", GuiWizard.WizComponentType.Dropdown);
            page1.AddComponent("labelInst", GuiWizard.WizComponentType.Header);
            page1.AddComponent("ddInst", GuiWizard.WizComponentType.Dropdown);
            page1.AddComponent("labelTeacher", GuiWizard.WizComponentType.Header);
            page1.AddComponent("toggleTeacher", GuiWizard.WizComponentType.Toggle);

            if (settingsController != null)
            {
                setupConfig.AddTabs(settingsController.GetWizardConfig());
            }

            setupConfig.AddTabs(readingController.GetWizardConfig());

            return setupConfig;
        }

        public void OnWizardConfigured(GuiWizard wizard)
        {
            // The child controllers set up their own components before this method touches the
            // account and institution components.
            if (settingsController != null)
            {
                settingsController.OnWizardConfigured(wizard);
            }

            readingController.OnWizardConfigured(wizard);

            // Username, Password or Email
            wizard.SetComponentText("labelUsername", "wizard.user.username");
            wizard.SetComponentText("labelPassword", "wizard.user.password");
            wizard.SetComponentText("labelName", "wizard.user.fullname");
            wizard.SetComponentText("labelEmail", "wizard.user.email");
            Toggle toggleChangePass = wizard.GetWizardComponent<Toggle>(TOGGLE_CHANGE_PASSWORD);
            toggleChangePass.GetComponentInChildren<TMP_Text>().SetTextSafe(LanguageManager.Instance.GetTextValue("wizard.user.changepass"));
            // Starts off; when the account tab is reused, UserSettingsWizardController then sets
            // it from the user's own flag.
            toggleChangePass.isOn = false;

            // These components are absent when UserSettingsWizardController took only the account
            // tab, so they are checked for first.
            if (wizard.HasWizardComponent("toggleTeacher"))
            {
                wizard.SetComponentText("labelDistrict", "wizard.user.district");
                wizard.SetComponentText("labelInst", "wizard.user.institution");
                wizard.SetComponentText("labelTeacher", "wizard.user.teacher");

                // Reset teacher toggle
                Toggle toggleTeacher = wizard.GetWizardComponent<Toggle>("toggleTeacher");
                toggleTeacher.isOn = false;
                // The toggle itself carries no text; the labelTeacher header holds the caption.
                toggleTeacher.GetComponentInChildren<TMP_Text>().SetTextSafe(string.Empty);

                // Automatically disable the later tabs when toggle on (for teachers)
                toggleTeacher.onValueChanged.AddListener(b => ToggleTeacherChanged(wizard, b));
            }

            // Username check components
            wizard.GetWizardComponent<TMP_InputField>(INPUT_USERNAME).SetPlaceholder(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.user.username.placeholder"));
            wizard.GetWizardComponent<TMP_Text>("hintUsername").SetText(string.Empty, true);
            // Alphanumeric validation limits the typed characters in the field itself, before any
            // well-formedness check runs.
            wizard.GetWizardComponent<TMP_InputField>(INPUT_USERNAME).characterValidation = TMP_InputField.CharacterValidation.Alphanumeric;

            wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD).SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.user.password.placeholder"));
            wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD_CONF).SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.user.confirmpassword.placeholder"));
            wizard.GetWizardComponent<TMP_Text>("hintPassword").SetText(string.Empty, true);

            // Name check components
            wizard.GetWizardComponent<TMP_InputField>(INPUT_NAME).SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.user.fullname.placeholder"));

            // Email check components
            wizard.GetWizardComponent<TMP_InputField>(INPUT_EMAIL).SetPlaceholder(LanguageManager.Instance.GetTextValue("wizard.user.email.placeholder"));
            wizard.GetWizardComponent<TMP_Text>("hintEmail").SetText(string.Empty, true);

            // Check username starting while typing (after a delay since last keypress):
            TMP_InputField inputUsername = wizard.GetWizardComponent<TMP_InputField>(INPUT_USERNAME);
            TMP_Text hintUsername = wizard.GetWizardComponent<TMP_Text>("hintUsername");
            // The debounced event checks the username 0.5 seconds after the last change; with
            // InvokeOnExit off, leaving the field is covered by the onEndEdit listener, so both
            // paths end in CheckUsernameValid.
            InputDebounce debounceUsernameComponent = inputUsername.SecureComponent<InputDebounce>();
            debounceUsernameComponent.Delay = 0.5f;
            debounceUsernameComponent.InvokeOnExit = false; // Just do onDebounce
            debounceUsernameComponent.OnDebounce.AddListener(s => CheckUsernameValid(wizard, s, hintUsername));
            inputUsername.onEndEdit.AddListener(s => CheckUsernameValid(wizard, s, hintUsername));

            var inputPassword = wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD);
            var inputRepPassword = wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD_CONF);
            TMP_Text hintPassword = wizard.GetWizardComponent<TMP_Text>("hintPassword");
            // Both fields re-check the pair on every change, so editing either one updates the
            // shared password hint.
            inputPassword.onValueChanged.AddListener(s => CheckPasswordMatch(inputPassword, inputRepPassword, hintPassword));
            inputRepPassword.onValueChanged.AddListener(s => CheckPasswordMatch(inputPassword, inputRepPassword, hintPassword));
            inputPassword.inputType = TMP_InputField.InputType.Password;
            inputRepPassword.inputType = TMP_InputField.InputType.Password;

            var inputEmail = wizard.GetWizardComponent<TMP_InputField>(INPUT_EMAIL);
            TMP_Text hintEmail = wizard.GetWizardComponent<TMP_Text>("hintEmail");
            inputEmail.onValueChanged.AddListener(s => CheckEmailValid(hintEmail, s));

            // The district dropdown gets only the constructor institution's district, and the
            // direct call with index 0 fills the institution dropdown from the start.
            if (wizard.HasWizardComponent("ddDistrict"))
            {
                TMP_Dropdown ddDistrict = wizard.GetWizardComponent<TMP_Dropdown>("ddDistrict");
                TMP_Dropdown ddInst = wizard.GetWizardComponent<TMP_Dropdown>("ddInst");
                ddDistrict.onValueChanged.AddListener(i => OnDistrictChanged(ddDistrict, ddInst, i));
                ddDistrict.SetOptions(new District[] { inst.District }, d => d.Name);
                OnDistrictChanged(ddDistrict, ddInst, 0);
            }

            // Check on firsth hints
            CheckPasswordMatch(inputPassword, inputRepPassword, hintPassword);
            // An empty email counts as valid, so the email hint starts with the check mark.
            CheckEmailValid(wizard.GetWizardComponent<TMP_Text>("hintEmail"), string.Empty);
        }

        private void ToggleTeacherChanged(GuiWizard wizard, bool isTeacher)
        {
            // Switches the tabs given by PrimitiveUtils.Range(2, 5), which begin after the account
            // and institution tabs; for teachers the reading step is also skipped in
            // OnWizardCompleted.
            PrimitiveUtils.Range(2, 5).ForEach(i =>wizard.SetTabEnabled(i, !isTeacher));
        }

        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
        {
            // Only the reading controller has work after setup, so its coroutine is returned as it
            // is.
            return readingController.OnWizardReadyCoroutine(wizard);
        }

        private void OnDistrictChanged(TMP_Dropdown districtDropdown, TMP_Dropdown instDropdown, int index)
        {
            // If we have any districts
            if (districtDropdown.options.Count > 0)
            {
                long districtId = districtDropdown.GetTag<District>().Id;
                // Whatever district or index is chosen, the institution dropdown gets just the
                // constructor's institution, and that entry is selected.
                instDropdown.SetOptions(new Institution[] { inst }, i => i.Name);
                instDropdown.value = 0;
            }
            else
            {
                instDropdown.SetOptions(new string[0]);
                Debug.LogWarningFormat("Unable to update Institutions dropdown since no Districts present.");
            }
        }

        public bool OnWizardCompleted(GuiWizard wizard)
        {
            // The settings step completes first, and its callback stores userSettings before the
            // form is validated, so consent choices are written into the default settings even
            // when validation then fails.
            bool success = settingsController == null || settingsController.OnWizardCompleted(wizard);
            if (!success)
            {
                return false;
            }

            // Unknown is the no-error value of IsFormValid; any other value goes to the user error
            // callback.
            RequestError.ErrorType formError = IsFormValid(wizard);
            if (formError != RequestError.ErrorType.Unknown)
            {
                _onUserError.Invoke(formError);
                return false;
            }

            // Read from the institution dropdown's selected entry, which OnDistrictChanged fills
            // with the constructor's institution.
            Institution institution = wizard.GetWizardComponent<TMP_Dropdown>("ddInst").GetTag<Institution>();

            // Convert to RegisterModel
            RegisterModel register = new RegisterModel();
            register.Username = wizard.GetWizardComponent<TMP_InputField>(INPUT_USERNAME).text;
            register.Password = wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD).text;
            register.ChangePassword = wizard.GetWizardComponent<Toggle>(TOGGLE_CHANGE_PASSWORD).isOn;
            register.FullName = wizard.GetWizardComponent<TMP_InputField>(INPUT_NAME).text;
            register.Email = wizard.GetWizardComponent<TMP_InputField>(INPUT_EMAIL).text;
            register.InstitutionId = institution.Id;
            register.IsAdmin = false;
            // IsAdmin is always false here; the teacher flag comes from its toggle and decides
            // below whether the reading step completes.
            register.IsTeacher = wizard.GetWizardComponent<Toggle>("toggleTeacher").isOn;

            if (!register.IsTeacher)
            {
                // Teachers skip the reading step, so for them userSettings is passed on without
                // DefaultReading or InstitutionId being set here.
                bool success2 = readingController.OnWizardCompleted(wizard);
                if (!success2)
                {
                    return false;
                }
                // userSettings is set only when defaultSettings was given; otherwise it stays
                // null and is passed on as it is.
                if (userSettings != null)
                {
                    // readingSettings is the field filled by the reading controller's callback.
                    userSettings.DefaultReading = readingSettings;
                    userSettings.InstitutionId = institution.Id;
                }
            }
            onComplete(register, userSettings);
            return true;
        }

        /// <summary>
        /// Returns the first failure in the order email, password, username, name, or Unknown when
        /// all pass. For example, an invalid email together with mismatched passwords gives
        /// InvalidEmail, and the password problem is not reported.
        /// </summary>
        public RequestError.ErrorType IsFormValid(GuiWizard wizard)
        {
            // Check username, name and email valid
            string username = wizard.GetWizardComponent<TMP_InputField>(INPUT_USERNAME).text;
            string password = wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD).text;
            string repPassword = wizard.GetWizardComponent<TMP_InputField>(INPUT_PASSWORD_CONF).text;
            string name = wizard.GetWizardComponent<TMP_InputField>(INPUT_NAME).text;
            string email = wizard.GetWizardComponent<TMP_InputField>(INPUT_EMAIL).text;

            // Easier to validate passwords here instead of after onclick callbacks - this way we don't have to wait for connection
            IEnumerable<ValidationResult> results = pwValidator.Validate(password, repPassword);
            // An empty email is allowed; only a non-empty one must pass DRASATORUtils.IsEmail.
            if (!string.IsNullOrEmpty(email) && !DRASATORUtils.IsEmail(email))
            {
                return RequestError.ErrorType.InvalidEmail;
            }
            // The password passes only when the validator yields exactly one result and that
            // result is OK; two results, or one that is not OK, give InvalidPassword.
            if (results.Count() != 1 || results.First() != ValidationResult.OK)
            {
                // Password - RepPassword errors could be different :S
                return RequestError.ErrorType.InvalidPassword;
            }
            if (!IsUsernameWellformed(username))
            {
                return RequestError.ErrorType.InvalidUser;
            }
            // Only an empty name fails; a name made of spaces passes.
            if (name.Length == 0)
            {
                return RequestError.ErrorType.InvalidName;
            }
            return RequestError.ErrorType.Unknown;
        }

        /// <summary>
        /// Runs on debounce and at end of edit. An unchanged existing username is accepted without
        /// asking the server. A well-formed one is checked by the server, whose callback sets the
        /// hint. Any other input at once shows the same taken message as a server rejection.
        /// </summary>
        private void CheckUsernameValid(GuiWizard wizard, string username, TMP_Text label)
        {
            // If new user or not changed, just OK it
            if (IsExistingUsername(username))
            {
                ShowUsernameValid(true, label);
            }
            else if (IsUsernameWellformed(username))
            {
                // If well-formed, check with server
                wizard.Server.ValidateUsername(username, (b, s) => ShowUsernameValid(b, label));
            }
            else
            {
                // If too short, just say don't show check or X
                ShowUsernameValid(false, label);
            }
        }

        private bool IsExistingUsername(string username)
        {
            // False when userSettings, its User or the username is null, so until the settings
            // step has completed every username goes through the other checks.
            return username != null && username.Equals(userSettings?.User?.Username);
        }

        private void ShowUsernameValid(bool valid, TMP_Text label)
        {
            if (valid)
            {
                // The valid state shows the CHECK_ON_CODE mark in the gray text colour; the
                // invalid state shows the localized taken message in the other colour.
                label.text = DRASATORConstants.CHECK_ON_CODE;
                label.color = DRASATORConstants.COLOR_GRAY_TEXT;
            }
            else
            {
                label.text = LanguageManager.Instance.GetTextValue("wizard.user.username.taken");
                label.color = DRASATORConstants.COLOR_LETTER_VOWEL;
            }
        }

        private void CheckPasswordMatch(TMP_InputField i1, TMP_InputField i2, TMP_Text hint)
        {
            IEnumerable<ValidationResult> results = pwValidator.Validate(i1.text, i2.text);
            // Same single-OK rule as IsFormValid, so the live hint and the final check agree.
            if (results.Count() == 1 && results.First() == ValidationResult.OK)
            {
                hint.text = DRASATORConstants.CHECK_ON_CODE;
                hint.color = DRASATORConstants.COLOR_GRAY_TEXT;
            }
            else
            {
                // Each result becomes its localized message, lower-cased and joined with ", ", so
                // two failures show as "first, second".
                hint.text = results.BuildString(r => LanguageManager.Instance.GetTextValue(r.GetPasswordErrorText()).ToLower(), ", ");
                hint.color = DRASATORConstants.COLOR_LETTER_VOWEL;
            }
        }

        private void CheckEmailValid(TMP_Text text, string email)
        {
            // Empty counts as valid here too, matching IsFormValid.
            if (string.IsNullOrEmpty(email) || DRASATORUtils.IsEmail(email))
            {
                text.text = DRASATORConstants.CHECK_ON_CODE;
                text.color = DRASATORConstants.COLOR_GRAY_TEXT;
            }
            else
            {
                // An invalid address blanks the hint with a single space and leaves its colour
                // unchanged.
                text.text = " ";
            }
        }
    }
}
