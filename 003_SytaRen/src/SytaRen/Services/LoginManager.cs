/*
 * Runs user sign-in: each login path wraps a server authentication call in a loading task and
 * starts it with a StartLoading event, and the job callbacks mark that task as succeeded or
 * failed. On success the user is stored in the task's carry under "user", and the completion
 * handler reads it back, picks a default institution and raises events for the password-change,
 * teacher or student flow. Password changes reuse the same loading-task pattern. Logout clears the
 * user and the institution.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Screen.Wizard;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using SmartLocalization;
using UnityEngine;
using Zenject;

namespace SytaRen.Services
{
  public class LoginManager
    : MonoBehaviour, ILoginManager
  {
    [Inject]
    public IScreenInfo ScreenInfo { private get; set; }

    [Inject]
    public EventManager EventManager { private get; set; }

    [Inject]
    public IToast Toast { private get; set; }

    [Inject]
    public LoadingTask.Factory TaskFactory { private get; set; }

    [Inject]
    public IServerAPI Server { private get; set; }

    /// <inheritdoc/>
    public User CurrentUser { get; private set; }

    /// <inheritdoc/>
    public Institution SelectedInstitution
    {
      get { return inst; }
      // Setting through this property raises OnActiveInstitutionChanged; code that writes the
      // field directly raises no event.
      set
      {
        inst = value;
        EventManager.TriggerEvent(EventManager.Event.OnActiveInstitutionChanged, this, inst);
      }
    }

    private Institution inst = null;

    private void Start()
    {
    }

    /// <inheritdoc/>
    public void Login( string username, string password )
    {
      if (string.IsNullOrEmpty(username))
      {
      }
      else
      {
        EventManager.TriggerEvent(EventManager.Event.OnLogin);

        // This path passes default(DataSource) to the error handler, so an "invalid_external_auth"
        // reply is formatted with that default value.
        LoadingTask task = TaskFactory
          .Create("OnLogin")
          .AddJob("Authenticate",
            ( loader ) => Server.Authenticate(username, password,
              ( user, _ ) => AsyncAcceptLogin(user, _, loader),
              ( error, status ) => AsyncLoginError(error, status, loader, default(DataSource)))
          )
          .SetOnComplete(OnLoginComplete);

        // The spinning element is the logo of the screen returned by GetTopScreen<GuiLogin>.
        task.ToRotate = ScreenInfo
          .GetTopScreen<GuiLogin>()
          .GetLogo();

        EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
      }
    }

    /// <inheritdoc/>
    public void Login( string tokenJson, DataSource externalDataSource )
    {
      // Unlike the username path, this raises no OnLogin event and sets no ToRotate;
      // externalDataSource feeds the external-auth error message.
      LoadingTask task = TaskFactory
        .Create("ApplyAuthenticationToken")
        .AddJob("Authenticate",
          (loader) => Server.Authenticate(tokenJson,
            (user, _) => AsyncAcceptLogin(user, _, loader),
            (error, status) => AsyncLoginError(error, status, loader, externalDataSource))
        )
        .SetOnComplete(OnLoginComplete);
      EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
    }

    private void AsyncLoginError( RequestError error, HttpStatusCode status, LoadingTask task, DataSource source)
    {
      // A null error skips the toast, but the task is still failed and OnLoginError is raised with
      // a null code.
      if (error != null)
      {
        Debug.LogFormat("RequestError: code={0}, error={1}, desc={2}", error.Code, error.Text, error.Description);
        string message;

        // Server error text is mapped to a localized message; any unlisted text falls back to
        // "error.login".
        switch (error.Text)
        {
          case "invalid_external_auth":
            message = LanguageManager.Instance.GetTextValueFormatted("error.external.auth", source);
            break;

          case "invalid_external_inst":
            message = LanguageManager.Instance.GetTextValue("error.external.inst");
            break;

          case "invalid_external_user":
            message = LanguageManager.Instance.GetTextValue("error.external.user");
            break;

          default:
            message = LanguageManager.Instance.GetTextValue("error.login");
            break;
        }
        
        Toast.Show(message, false);
      }

      task.MarkJobFailed();
      Cursor.visible = true;
      EventManager.TriggerEvent(EventManager.Event.OnLoginError, this, error?.Code);
    }

    private void AsyncAcceptLogin( User user, HttpStatusCode status, LoadingTask task )
    {
      // The user goes into the carry before the job is marked successful, because OnLoginComplete
      // reads it back by the "user" key.
      task.GetCarry().SetValue("user", user);
      task.MarkJobSuccess();
      Cursor.visible = true;
    }
    
    private void OnLoginComplete( LoadingCarry carry, bool success )
    {
      // The success flag is not checked here; whatever the carry holds under "user" is passed on.
      OnLoginComplete(carry.GetValue<User>("user"));
    }
    
    private void OnLoginComplete( User user )
    {
      CurrentUser = user;
      // The alphabetically first institution becomes the default, e.g. "Beta" and "Alpha" give
      // "Alpha"; a null user gives null. Writing the field skips the setter, so no
      // institution-changed event fires.
      inst = CurrentUser?.Institutions.OrderBy(i => i.Name).FirstOrDefault();

      if (user != null)
      {
        // A pending password change comes before the role checks, and OnUserLoggedIn is not raised
        // on this branch.
        if (user.ToChangePassword())
        {
          ChangePasswordController passwordController = new ChangePasswordController(user,
            p => ChangeUserPassword(user, p),
            Toast.ShowError);

          EventManager.TriggerEvent(EventManager.Event.OnShowWizard, this,
            passwordController.GetWizardConfig());
        }
        else
        {
          if (user.IsTeacher)
          {
            // Teacher logged in
            EventManager.TriggerEvent(EventManager.Event.OnTeacherLoggedIn, this, user);
          }
          else
          {
            // Student logged in
            if (!CurrentUser.ConsentOptionKeys.Contains(ConsentOptionKey.InformedRights.ToString()))
            {
              // A student without the InformedRights consent key is shown a toast and logged out,
              // and the early return skips OnUserLoggedIn.
              Toast.Show(LanguageManager.Instance.GetTextValue("error.studentnotinformed"), true);
              // Handle error
              EventManager.TriggerEvent(EventManager.Event.OnLoginError);
              EventManager.TriggerEvent(EventManager.Event.OnLogout);
              return;
            }

            // With several institutions, OnStudentLoggedIn waits until an option is picked, while
            // OnUserLoggedIn below is raised at once; with one or none it fires right away with
            // the default institution.
            if (CurrentUser.Institutions.Count > 1)
            {
              // Student has more than one institution. Let them choose.
              PromptForInstitution(CurrentUser.Institutions);
            }
            else
            {
              EventManager.TriggerEvent(EventManager.Event.OnStudentLoggedIn);
            }
          }
          EventManager.TriggerEvent(EventManager.Event.OnUserLoggedIn, this, CurrentUser);
        }
      }
    }
    
    private void PromptForInstitution( List<Institution> institutions )
    {
      GuiDialog.Args args = new GuiDialog.Args();
      args.AutoHide = true;
      args.Orientation = GuiDialog.Orientation.Vertical;
      args.Header = LanguageManager.Instance.GetTextValue("prompt.inst.header");
      args.Subtitle = LanguageManager.Instance.GetTextValue("prompt.inst.subtitle");

      foreach (Institution inst in institutions)
      {
        // Each option's lambda captures its own local copy; this loop variable also hides the inst
        // field inside the loop.
        Institution finalInst = inst;
        args.AddOption(inst.Name, ( _ ) =>
        {
          // Choosing through the property makes OnActiveInstitutionChanged fire before the student
          // is treated as logged in.
          SelectedInstitution = finalInst;
          EventManager.TriggerEvent(EventManager.Event.OnStudentLoggedIn);
        });
      }

      ScreenTransition pushTransition = ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
      EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, pushTransition);
    }

    private void ChangeUserPassword( User user, string password )
    {
      if (string.IsNullOrEmpty(password))
      {
      }
      else
      {
        // The request sends ChangePassword as false together with the new password.
        RegisterModel data = new RegisterModel
        {
          UserId = user.Id, Username = user.Username, Password = password, ChangePassword = false
        };

        LoadingTask task = TaskFactory
          .Create("ChangePassword")
          .AddJob("ChangePassword",
            t => Server.UpdateUser(data,
              (r, _) => t.MarkJobSuccess("user", r),
              (e, c) => { t.MarkJobFailed(); OnChangeError(e, c); }))
          .SetOnComplete(OnPasswordChanged);

        task.ToRotate = ScreenInfo
          .GetTopScreen<GuiLogin>()
          .GetLogo();

        EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
      }
    }

    /// <summary>
    /// Shows the success toast only when the update succeeded; failures back out in OnChangeError.
    /// </summary>
    private void OnPasswordChanged( LoadingCarry carry, bool success )
    {
      // Failures return here because OnChangeError has already raised OnBack, so OnBack fires once
      // on either outcome.
      if (!success)
      {
        return;
      }
      Toast.Show(LanguageManager.Instance.GetTextValue("toast.passwordchanged"), false);
      EventManager.TriggerEvent(EventManager.Event.OnBack);
    }

    private void OnChangeError( RequestError error, HttpStatusCode code )
    {
      EventManager.TriggerEvent(EventManager.Event.OnBack);
    }

    /// <inheritdoc/>
    public void Logout()
    {
      // The institution is cleared through the property, so listeners get
      // OnActiveInstitutionChanged with null.
      CurrentUser = null;
      SelectedInstitution = null;
    }
  }
}
