/*
 * Builds a settings wizard whose first tab holds one toggle per consent option, each labelled with
 * consent text fetched from the server for the given culture. For a user whose DataSource is not
 * Scolio, it also borrows the account tab of a UserWizardController and fills it with the user's
 * current username, full name and email. On completion, the toggle states are written back into
 * the same UserSettings object. That object goes to the completion callback with a RegisterModel
 * built from the account fields, or with null when there is no account tab. GetWizardConfig has to
 * come before the other calls, because they look up components by the keys it registers.
 */
using SytaRen.Extensions;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Screen.Wizard
{
    public class UserSettingsWizardController : IWizardController
    {
        /// <summary>
        /// Shown in both password fields in place of the stored password; if the field still holds
        /// exactly this text on completion, the password passed on is an empty string.
        /// </summary>
        private const string PASSWORD_PLACEHOLDER = "******";

        private readonly User _user;

        private readonly UserSettings _settings;

        private readonly CultureInfo _culture;

        private readonly Action<UserSettings, RegisterModel> _onComplete;
        private readonly Action<RequestError.ErrorType> _onError;

        private UserWizardController _userController = null;

        public UserSettingsWizardController(User user, UserSettings settings, CultureInfo culture, Action<UserSettings, RegisterModel> onComplete, Action<RequestError.ErrorType> onError)
        {
            _user = user;
            _settings = settings;
            _culture = culture;
            _onComplete = onComplete;
            _onError = onError;

            // if no user, we are resigning in case of non-Scolio user:
            if ((user != null) && (user.DataSource != DataSource.Scolio))
            {
                // With a null institution, books and settings, the nested controller creates no
                // settings controller of its own. Its completion callback does nothing because
                // this class reads the account fields itself and builds the RegisterModel.
                _userController = new UserWizardController(null, null, null, null, (rs, us) => { }, null, null);
            }
        }

        public GuiWizard.Config GetWizardConfig()
        {
            GuiWizard.Config setupConfig = new GuiWizard.Config(this);
            setupConfig.CompleteButtonTextKey = "main.save";
            setupConfig.HeaderTextKey = "main.settings";

            GuiWizard.WizardTab page0 = setupConfig.AddTabFirst(SmartLocalization.LanguageManager.Instance.GetTextValue("student.settings.step1"));
            page0.AddComponent("labelSharing", GuiWizard.WizComponentType.Header);

            foreach (var consentOption in _settings.ConsentOptions)
            {
                // The toggle key comes from GetConsentComponentKey; OnWizardConfigured and
                // OnWizardCompleted rebuild the same key to find the toggle again.
                page0.AddComponent(GetConsentComponentKey(consentOption.ConsentKey), GuiWizard.WizComponentType.Toggle);
            }

            if (_userController != null)
            {
                // Only the first tab, with the account fields, is taken; the nested controller's
                // institution and reading tabs are left out, which is why UserWizardController
                // checks HasWizardComponent before touching those components.
                setupConfig.Tabs.Add(_userController.GetWizardConfig().Tabs[0]);
            }
            return setupConfig;
        }

        public void OnWizardConfigured(GuiWizard wizard)
        {
            if (_userController != null)
            {
                // Runs before the SetText calls so the borrowed fields get their placeholders,
                // input types and listeners before they are filled with this user's data.
                _userController.OnWizardConfigured(wizard);
                wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_USERNAME).SetText(_user.Username);
                wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_NAME).SetText(_user.FullName);
                wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_EMAIL).SetText(_user.Email);
                wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD).SetText(PASSWORD_PLACEHOLDER);
                wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD_CONF).SetText(PASSWORD_PLACEHOLDER);
                wizard.GetWizardComponent<Toggle>(UserWizardController.TOGGLE_CHANGE_PASSWORD).isOn = _user.ToChangePassword();
            }

            wizard.SetComponentText("labelSharing", "student.settings.consent");
            foreach (UserSettings.ConsentOption consentOption in _settings.ConsentOptions)
            {
                Toggle toggleSharing = wizard.GetWizardComponent<Toggle>(GetConsentComponentKey(consentOption.ConsentKey));
                toggleSharing.GetComponentInChildren<TMP_Text>().SetTextSafe(LanguageManager.Instance.GetTextValue("main.loading"));
                // The label shows the loading text until the request answers; the asset name is
                // "consent_" plus the lower-cased key, so key "A" requests "consent_a".
                wizard.Server.GetTextAsset($"consent_{consentOption.ConsentKey.ToLower()}", _culture, (r, s) => OnConsentTextReceived(toggleSharing, r, s));
                toggleSharing.isOn = consentOption.IsPositive;
            }
        }

        /// <summary>
        /// The HTTP status is not examined, so a null or empty result shows the no-consent-text
        /// message whatever its cause; any other result becomes the label as it is.
        /// </summary>
        private void OnConsentTextReceived(Toggle toggleComponent, string asset, HttpStatusCode status)
        {
            if (string.IsNullOrEmpty(asset))
            {
                toggleComponent.GetComponentInChildren<TMP_Text>().SetTextSafe(LanguageManager.Instance.GetTextValue("student.settings.noconsenttext"));
            }
            else
            {
                toggleComponent.GetComponentInChildren<TMP_Text>().SetTextSafe(asset);
            }
        }

        public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
        {
            // None here actually
            yield return 0;
        }

        public bool OnWizardCompleted(GuiWizard wizard)
        {
            // Sharing consent components:
            foreach (UserSettings.ConsentOption consentOption in _settings.ConsentOptions)
            {
                Toggle toggleComponent = wizard.GetWizardComponent<Toggle>(GetConsentComponentKey(consentOption.ConsentKey));
                // Writes into the UserSettings instance given to the constructor; PresentedText
                // records whatever the label shows at this moment: the fetched text, the fallback
                // or the loading text.
                consentOption.IsPositive = toggleComponent.isOn;
                consentOption.PresentedText = toggleComponent.GetComponentInChildren<TMP_Text>().text;
            }

            if (_userController != null)
            {
                string password = wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_PASSWORD).text;
                if (password == PASSWORD_PLACEHOLDER)
                {
                    password = string.Empty;
                }
                RequestError.ErrorType error = _userController.IsFormValid(wizard);
                // IsFormValid returns the first failing check in the order email, password,
                // username, name, and Unknown when none fails. An InvalidPassword is accepted when
                // the password read here is empty, so a kept placeholder passes even if the
                // validator rejects "******"; in that case the username and name checks are never
                // reached.
                if (error == RequestError.ErrorType.Unknown || 
                    (error == RequestError.ErrorType.InvalidPassword && string.IsNullOrEmpty(password)))
                {
                    RegisterModel register = new RegisterModel();
                    register.UserId = _user.Id;
                    register.Username = wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_USERNAME).text;
                    register.FullName = wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_NAME).text;
                    register.Email = wizard.GetWizardComponent<TMP_InputField>(UserWizardController.INPUT_EMAIL).text;        
                    register.Password = password;
                    register.ChangePassword = wizard.GetWizardComponent<Toggle>(UserWizardController.TOGGLE_CHANGE_PASSWORD).isOn;
                    _onComplete(_settings, register);
                } else
                {
                    // Errors go only to the error callback; the method returns true either way.
                    _onError.Invoke(error);
                }
                return true;
            } else
            {
                _onComplete(_settings, null);
                return true;
            }
        }

        private string GetConsentComponentKey(string consentKey)
        {
            // Key "A" gives "toggleConsentA".
            return $"toggleConsent{consentKey}";
        }
    }
}
