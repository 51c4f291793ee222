/*
 * Turns application events from EventManager into screen navigation, server loading and wizards.
 * Start subscribes the handlers. Each handler either raises InvokeTransition with a
 * ScreenTransition, or builds a LoadingTask of server jobs and raises StartLoading. The task's
 * completion callback then opens the next screen, wizard or toast. Jobs and completion callbacks
 * pass data through the task's carry under string keys such as "next", "consents", "infos",
 * "users", "userid" and "settings", so writers and readers must agree on each key and its type.
 * Wizards are announced with OnShowWizard, which this class also handles by pushing GuiWizard, and
 * most save flows end by raising OnBack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Screen.Wizard;
using SytaRen.Services;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.Highlighting;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using SmartLocalization;
using UnityEngine;
using Zenject;

namespace SytaRen
{
	/// <summary>
	/// All dependencies arrive by Zenject property injection; the getters are private, so only this
	/// class reads them.
	/// </summary>
	public class NavigationController : MonoBehaviour
	{
		[Inject] public Configuration Configuration { private get; set; }
		[Inject] public EventManager EventManager { private get; set; }
		[Inject] public ISessionRecorder SessionRecorder { private get; set; }
		[Inject] public IScreenController ScreenController { private get; set; }
		[Inject] public ILoginManager Login { private get; set; }
		[Inject] public IWordHighlightEngine WordHighlightEngine { private get; set; }
		[Inject] public IServerAPI Server { private get; set; }
		[Inject] public IToast Toast { private get; set; }
		[Inject] public LanguageManager Language { private get; set; }
		[Inject] public LoadingTask.Factory TaskFactory { private get; set; }
		[Inject] public GazeHandler GazeHandler { private get; set; }
		/// <summary>
		/// Headbox and Menu are optional injections, so they can be left null when the container
		/// has no binding for them.
		/// </summary>
		[InjectOptional] public GuiHeadbox Headbox { private get; set; }
		[InjectOptional] public GuiMenu Menu { private get; set; }
		[Inject] public DRASATORRaygun DRASATORRaygun{ private get; set; }
		#region Unity

		//Subscribing to events.
		private void Start()
		{
			// After an unhandled server error, the app backs out only if the loading screen is on
			// top; any other screen stays as it is.
			EventManager.SubscribeTo<RequestError>(global::EventManager.Event.OnUnhandledServerError, (source, args) => BackIfLoading());

			// Both calibration answers end with OnBack, but only the accept path also dismisses
			// the GuiDialog.
			EventManager.SubscribeTo(global::EventManager.Event.OnAcceptCalibration, OnAcceptCalibration);
			EventManager.SubscribeTo(global::EventManager.Event.OnDeclineCalibration, OnDeclineCalibration);

			// A saved session pushes the book survey screen with the saved SessionData as its
			// argument.
			EventManager.SubscribeTo<SessionData>(global::EventManager.Event.OnSessionSaved, OnSessionDataSaved);
			EventManager.SubscribeTo(global::EventManager.Event.OnStudentLoggedIn, StudentLoggedIn);
			// The end of a result returns to book selection and reloads the next planned reading.
			EventManager.SubscribeTo(global::EventManager.Event.OnEndOfResult, GoBackToBooksMenu);

			// Wizards
			EventManager.SubscribeTo<GuiWizard.Config>(global::EventManager.Event.OnShowWizard, OnShowWizard);

			// Ending a session hides the headbox and dismisses the menu; logout and login errors
			// both clear the screen stack.
			EventManager.SubscribeTo(global::EventManager.Event.OnSessionEnding, OnSessionEnding);
			EventManager.SubscribeTo(global::EventManager.Event.OnLogout, OnLogout);
			EventManager.SubscribeTo(global::EventManager.Event.OnTeacherLoggedIn, ShowTeacherMain);
			// Any change of active institution drops the teacher's stack back to GuiTeacherMain.
			EventManager.SubscribeTo<Institution>(global::EventManager.Event.OnActiveInstitutionChanged, OnInstitutionChanged);

			EventManager.SubscribeTo(global::EventManager.Event.OnCreateUser, OnCreateUser);

			EventManager.SubscribeTo<ReadingGroup>(global::EventManager.Event.OnEditGroup, OnEditGroup);
			EventManager.SubscribeTo<PlannedReading>(global::EventManager.Event.OnEditReading, OnEditReading);
			// Creating and editing a report share one handler; the wizard works on whichever
			// Report the event carries.
			EventManager.SubscribeTo<Report>(global::EventManager.Event.OnCreateReport, OnEditReport);
			EventManager.SubscribeTo<Report>(global::EventManager.Event.OnEditReport, OnEditReport);
			// The tuple holds the reading to delete and an optional callback, which runs only
			// after a single reading has been hidden.
			EventManager.SubscribeTo<Tuple<PlannedReading, Action>>(global::EventManager.Event.OnPromptDeleteReading, OnPromptDeleteReading);

			// Institutions arrive by id and teachers as a User; each is resolved into its own
			// wizard below.
			EventManager.SubscribeTo<long>(global::EventManager.Event.OnEditInstitution, OnEditInstitution);
			EventManager.SubscribeTo<User>(global::EventManager.Event.OnEditTeacher, OnEditTeacherSettings);

			// Headbox stuff
			EventManager.SubscribeTo(global::EventManager.Event.OnTrackingStarted, ResetHeadbox);
			// A headbox warning allows and shows the box; restored and dismissed both hide it;
			// tracking start only re-enables it.
			EventManager.SubscribeTo(global::EventManager.Event.OnHeadboxWarning, ShowHeadbox);
			EventManager.SubscribeTo(global::EventManager.Event.OnHeadboxRestored, HideHeadbox);
			EventManager.SubscribeTo(global::EventManager.Event.OnHeadboxDismissed, HideHeadbox);

			// Error handling
			EventManager.SubscribeTo(global::EventManager.Event.OnTrackerNotFound, OnTrackerNotFound);
			// Tracker and login failures are reported through toasts or a stack reset. They do not
			// move to another screen.
			EventManager.SubscribeTo(global::EventManager.Event.OnTrackerInvalid, OnTrackerInvalid);
			EventManager.SubscribeTo(global::EventManager.Event.OnLoginError, OnLoginError);
		}

		private void OnTrackerInvalid()
		{
			// Passes true as the second argument to Toast.Show, while the not-found toast below
			// passes false.
			Toast.Show(Language.GetTextValue("error.tracker.invalid"), true);
		}

		private void OnTrackerNotFound()
		{
			Toast.Show(Language.GetTextValue("error.tracker.notfound"), false);
		}

		#endregion

		#region Barebones

		/// <summary>
		/// Logs the call and pushes GuiBookSurvey, which receives the saved data as its transition
		/// argument.
		/// </summary>
		private void OnSessionDataSaved(MonoBehaviour mono, SessionData data)
		{
			UnityDebug.LogMethod(mono, data);
			var transition = ScreenTransition.CreatePushTransition<GuiBookSurvey, SessionData>(data);
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, transition);
		}

		#endregion

		#region Session Cycle

		/// <summary>
		/// Uses a secure transition to GuiCalibration instead of the push transitions used for
		/// dialogs.
		/// </summary>
		private void ShowRecalibrate()
		{
			var transition = ScreenTransition.CreateSecureTransition<GuiCalibration>();
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, transition);
		}

		/// <summary>
		/// Sets eye tracking before going back, so the recorder's setting is in place when the
		/// previous screen returns.
		/// </summary>
		private void OnAcceptCalibration()
		{
			SessionRecorder.UseEyeTracking = true;
			ScreenController.DismissScreen<GuiDialog>();
			EventManager.TriggerEvent(global::EventManager.Event.OnBack);
		}

		private void OnDeclineCalibration()
		{
			SessionRecorder.UseEyeTracking = false;
			EventManager.TriggerEvent(global::EventManager.Event.OnBack);
		}

		#endregion

		#region User Cycle

		/// <summary>
		/// Secures book selection and resets its books at once, then loads highlights and the next
		/// planned reading in one task. The screen is filled from inside the job callback. The
		/// calibration choice below is made right away and does not wait for the task. With no
		/// TRACKER_POSITION and a non-External calibration, only the tracker position screen is
		/// pushed. With a Forced type and TRACKER_POSITION null, for example, recalibration is not
		/// started here.
		/// </summary>
		private void StudentLoggedIn()
		{
			DRASATORRaygun.SendRaygun("StudentLoggedIn", true);
			var screen = ScreenController.SecureScreen<GuiBookSelection>(true, true);
			screen.ResetBooks();

			var task = TaskFactory.Create("StudentLoggedIn");
			task.AddJob("GetHighlighting", t => Server.GetHighlighting((r, s) =>
			{
				WordHighlightEngine.UpdateHighlights(r);
				t.MarkJobComplete(s);
			}));
			// Reads Login.CurrentUser and SelectedInstitution when the job runs, so both must be
			// set by then.
			task.AddJob("GetNextPlannedReading", t => Server.GetNextPlannedReading(Login.CurrentUser.Id, Login.SelectedInstitution.Id, (bundle, status) =>
			{
				screen.Initialize(bundle);
				t.MarkJobComplete(status);
			}));
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);

			CalibrationType calibType = GazeHandler.GetEyeTracker().GetCalibrationType();
			if (Configuration.TRACKER_POSITION == null && calibType != CalibrationType.External) {
				var t = ScreenTransition.CreatePushTransition<GuiTrackerPosition>();
				EventManager.TriggerEvent (global::EventManager.Event.InvokeTransition, null, t);
			} else {
				// An External type with a stored position, or any other type not listed, opens
				// nothing further.
				switch (calibType) {
					case CalibrationType.Optional:
						ShowCalibrationDialog ();
						break;
					case CalibrationType.Forced:
						ShowRecalibrate ();
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Requests the transition back to book selection, then starts a fresh load. That load
		/// secures the same screen again, this time with the new bundle.
		/// </summary>
		private void GoBackToBooksMenu()
		{
			// The result screen is popped, then book selection is secured, so the back action
			// cannot return to the result.
			var transition = ScreenTransition.CreateCustomTransition<GuiBookSelection>(c => {
				c.PopScreen (false);
				c.SecureScreen<GuiBookSelection> (	//Can't- get back from result
					beforeShow: s => s.ResetBooks()
				);
			});
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, transition);
			ShowBooksMenu();
		}

		/// <summary>
		/// The job stores the bundle under "next" and reports whether the HTTP status equalled OK.
		/// "showDialog" goes into the carry before loading starts, so OnStudentLoadComplete can
		/// read it.
		/// </summary>
		private void ShowBooksMenu(bool showDialogBefore = false)
		{
			var task = TaskFactory.Create("ShowBooksMenu")
				.AddJob("GetNextPlannedReading", t => Server.GetNextPlannedReading(Login.CurrentUser.Id, Login.SelectedInstitution.Id,
					(r, s) => t.MarkJobComplete("next", r, s == global::System.Net.HttpStatusCode.OK)))
				.SetOnComplete(OnStudentLoadComplete);

			task.GetCarry().SetValue("showDialog", showDialogBefore);
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		/// <summary>
		/// Runs when the ShowBooksMenu task finishes and reads back the "next" and "showDialog"
		/// carry values written there.
		/// </summary>
		private void OnStudentLoadComplete(LoadingCarry carry, bool status)
		{
			var bundle = carry.GetValue<NextReadingBundle>("next");
			// A failed load or a missing bundle stops here. A missing PlannedReading is logged as
			// "null" with an empty title.
			if (!status || bundle == null)
			{
				return;
			}
			var reading = bundle.PlannedReading;
			Debug.LogFormat("To Perform PR={0} (\"{1}\")", reading == null ? "null" : reading.Id.ToString(), reading == null ? "" : reading.Title);

			ShowBooksMenu(bundle, carry.GetValue<bool>("showDialog"));
		}

		/// <summary>
		/// Secures book selection with the loaded bundle. When asked, it then pushes the
		/// calibration dialog above it.
		/// </summary>
		private void ShowBooksMenu(NextReadingBundle bundle, bool showDialog)
		{
			var transition = ScreenTransition.CreateCustomTransition<GuiBookSelection>(c =>
				c.SecureScreen<GuiBookSelection, NextReadingBundle>(bundle));

			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, transition);

			if (showDialog)
			{
				ShowCalibrationDialog();
			}
		}

		/// <summary>
		/// Offers three answers. Yes starts the calibration transition from GuiBookSelection and
		/// does not dismiss the dialog here. No turns eye tracking off, and already calibrated
		/// turns it on; with AutoHide false, both of these dismiss the dialog themselves.
		/// </summary>
		private void ShowCalibrationDialog()
		{
			var args = new GuiDialog.Args
			{
				AutoHide = false,
				Header = Language.GetTextValue("calib.header"),
				Subtitle = Language.GetTextValue("bookselect.prompt.subtitle"),
				SpriteName = "icon_calib_track_default",
			};
			args.AddOption(Language.GetTextValue("main.yes"), d => EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, GuiBookSelection.TransitionCalibrate()));
			args.AddOption(Language.GetTextValue("main.no"), d =>
			{
				d.Dismiss();
				SessionRecorder.UseEyeTracking = false;
			});
			args.AddOption(Language.GetTextValue("bookselect.alreadycalib"), d =>
			{
				d.Dismiss();
				SessionRecorder.UseEyeTracking = true;
			});

			var dialogTransition = ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, dialogTransition);
		}

		#endregion

		#region Gui Handling

		/// <summary>
		/// Touches Headbox and Menu directly, so both optional injections must be present when a
		/// session ends.
		/// </summary>
		private void OnSessionEnding()
		{
			HideHeadbox();
			Menu.Dismiss();
		}

		/// <summary>
		/// The stack is reset first, so BackIfLoading checks the screen that is current after the
		/// reset.
		/// </summary>
		private void OnLogout()
		{
			ScreenController.ResetScreenStack();

			BackIfLoading();
		}

		private void OnLoginError()
		{
			ScreenController.ResetScreenStack();
		}

		#endregion

		#region Load Handling

		/// <summary>
		/// Acts only when the current screen is a GuiLoading. It hides that screen, passing false,
		/// and then raises OnBack; on any other screen it does nothing.
		/// </summary>
		private void BackIfLoading()
		{
			var gui = ScreenController.GetCurrentScreen();
			var screen = gui as GuiLoading;
			if (screen != null)
			{
				Debug.Log("ERROR BACK IF LOADING");
				screen.Hide(false);
				EventManager.TriggerEvent(global::EventManager.Event.OnBack);
			}
		}

		#endregion

		#region Teacher Utilities

		/// <summary>
		/// Loads highlights in a task but pushes GuiTeacherMain at once, without waiting for the
		/// task to finish.
		/// </summary>
		private void ShowTeacherMain()
		{
			DRASATORRaygun.SendRaygun("TeacherLoggedIn", true);
            var task = TaskFactory.Create("TeacherLoggedIn");
			task.AddJob("GetHighlighting", t => Server.GetHighlighting((r, s) =>
			{
				WordHighlightEngine.UpdateHighlights(r);
				t.MarkJobComplete(s);
			}));
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
			var transition = ScreenTransition.CreatePushTransition<GuiTeacherMain>();
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition,this, transition);
		}

		/// <summary>
		/// Rebuilds the stack with GuiTeacherMain at its root for the newly selected institution.
		/// </summary>
		private void OnInstitutionChanged(MonoBehaviour source, Institution newInst)
		{
			var transition = ScreenTransition.CreateCustomTransition<GuiTeacherMain>(
				                 c => c.ResetScreenStackTo<GuiTeacherMain>());
			
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, transition);
		}

		/// <summary>
		/// Reads the selected institution once and captures it, so every job queries the same
		/// institution id. Consents and book infos are always fetched. Local institutions finish
		/// into the local-user wizard. Other institutions also fetch their users in a parallel job
		/// and finish into the external-user wizard. Each parallel job passes its idx back when it
		/// completes or fails.
		/// </summary>
		private void OnCreateUser()
		{
			var curInst = Login.SelectedInstitution;
			var task = TaskFactory.Create("CreateUserWizard")
				.AddJob("GetInstitutionConsents", t => t.Server.GetInstitutionConsents(curInst.Id,
					(r, s) => t.MarkJobComplete("consents", r, s), (r, s) => t.MarkJobFailed()))
				.AddParallelJob("GetBookInfosForInstitutions", (t, idx) => 
					t.Server.GetBookInfosForInstitutions(new long[] { curInst.Id }, 
						(r, s) => t.MarkJobComplete("infos", r, s, idx), 
						(r, s) => t.MarkJobFailed(idx)));

			if (curInst.DataSource == DataSource.Local)
			{
				task.SetOnComplete(OnCreateLocalUserReady);
			}
			else
			{
				task.AddParallelJob("GetUsersForInstitution", (t, idx) => 
						t.Server.GetUsersForInstitution(curInst.Id,
							(r, s) => t.MarkJobComplete("users", r, s, idx), (r, s) => t.MarkJobFailed(idx)))
					.SetOnComplete(OnCreateExternalUserReady);
			}
			
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		/// <summary>
		/// Every consent key becomes an option with IsPositive false. Two keys, for example, give
		/// two options, both unset. The wizard receives the infos, culture and callbacks, and only
		/// a successful load opens it.
		/// </summary>
		private void OnCreateLocalUserReady(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var initialSettings = new UserSettings
				{
					ConsentOptions = carry.GetValue<List<string>>("consents")
						.Select(s => new UserSettings.ConsentOption { ConsentKey = s, IsPositive = false }).ToList()
				};
				var infos = carry.GetValue<List<BookInfo>>("infos");
				
				var wizard = new UserWizardController(Login.SelectedInstitution, infos, initialSettings,
					Configuration.LANGUAGE_CULTURE, OnCreateLocalUserComplete, OnSettingsError, Toast.ShowError);
				
				EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
			}			
		}

		/// <summary>
		/// Register stores the new id under "userid". The settings job runs only if that key exists
		/// and the form is not a teacher's, so teachers and failed registrations skip it. Form and
		/// settings go into the carry before loading starts.
		/// </summary>
		private void OnCreateLocalUserComplete(RegisterModel form, UserSettings settings)
		{
			var task = TaskFactory.Create("CreateLocalUser")
				.AddJob("Register", t => Server.Register(form, (l,s) => OnRegistrationSuccess(t, l, s), (e,s) => OnRegistrationError(t, e, s)))
				.AddConditionalJob("SaveUserSettings", t => t.GetCarry().ContainsKey("userid") && !form.IsTeacher, SaveUserSettings)
				.SetOnComplete(OnCreateUserSuccess);
			
			task.GetCarry().SetValue("form", form);
			task.GetCarry().SetValue("settings", settings);
			
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		/// <summary>
		/// Stores the server-assigned id under "userid", the key that the conditional settings job
		/// checks.
		/// </summary>
		private void OnRegistrationSuccess(LoadingTask task, long id, global::System.Net.HttpStatusCode status)
		{
			task.MarkJobSuccess("userid", id);
		}

		/// <summary>
		/// The job is marked failed on every error; a toast is shown only when an error object came
		/// back.
		/// </summary>
		private void OnRegistrationError(LoadingTask task, RequestError error, global::System.Net.HttpStatusCode status)
		{
			task.MarkJobFailed();
			if (error != null)
			{
				Toast.ShowError(error.Code);
			}
		}

		/// <summary>
		/// Shared by the local and external flows. It takes the "settings" object from the carry
		/// and overwrites its Id with the current "userid" before saving, so the same object is
		/// saved under each new user's id.
		/// </summary>
		private void SaveUserSettings(LoadingTask t)
		{
			var settings = t.GetCarry().GetValue<UserSettings>("settings");
			settings.Id = t.GetCarry().GetValue<long>("userid");
			
			Server.SaveUserSettings(settings,
				(r, s) => t.MarkJobComplete(r), (r, s) => t.MarkJobFailed());
		}

		/// <summary>
		/// The message key depends on IsTeacher and is formatted with the full name; OnBack follows
		/// only on success.
		/// </summary>
		private void OnCreateUserSuccess(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var form = carry.GetValue<RegisterModel>("form");
				var message = form.IsTeacher ? "wizard.user.created.teacher" : "wizard.user.created.student";				
				Toast.Show(Language.GetTextValueFormatted(message, form.FullName), false);
				EventManager.TriggerEvent(global::EventManager.Event.OnBack);
			}			
		}

		/// <summary>
		/// Builds the external wizard from the loaded users and infos plus default consent options.
		/// Its callbacks cover completion, a missing user and a settings error.
		/// </summary>
		private void OnCreateExternalUserReady(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var initialSettings = new UserSettings
				{
					ConsentOptions = carry.GetValue<List<string>>("consents")
						.Select(s => new UserSettings.ConsentOption { ConsentKey = s, IsPositive = false }).ToList()
				};
				var institution = Login.SelectedInstitution;
				
				var wizard = new ExternalUserWizardController(institution, 
					carry.GetValue<List<User>>("users"),
					carry.GetValue<List<BookInfo>>("infos"), 
					initialSettings, Configuration.LANGUAGE_CULTURE,
					OnExternalUserComplete, 
					OnExternalUserError, 
					OnSettingsError);
				
				EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
			}
		}

		private void OnExternalUserError()
		{
			Toast.Show(LanguageManager.Instance.GetTextValue("wizard.extuser.error.nouser"), false);
		}

		/// <summary>
		/// Adds jobs in pairs, one pair per user. Two users, for example, give
		/// ActivateExternalUser0, SaveUserSettings0, ActivateExternalUser1, SaveUserSettings1. All
		/// of them write and read the same "userid" and "settings" keys, and each save is
		/// conditional on "userid" being present.
		/// </summary>
		private void OnExternalUserComplete(IEnumerable<ExternalUser> extUsers, UserSettings settings)
		{
			var task = TaskFactory.Create("CreateExternalUser")
				.SetOnComplete(OnActivateUserComplete);
			int idx = 0;
			foreach (var user in extUsers)
			{
				task.AddJob("ActivateExternalUser" + idx, 
						t => t.Server.ActivateExternalUser(Login.SelectedInstitution.Id, user,
							(r, s) => t.MarkJobComplete("userid", r, s), (r, e) => t.MarkJobFailed()))
					.AddConditionalJob("SaveUserSettings" + idx, "userid", SaveUserSettings);
				idx++;
			}
			
			task.GetCarry().SetValue("users", extUsers);
			task.GetCarry().SetValue("settings", settings);
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		/// <summary>
		/// Joins the given names with the localized "main.and" for the toast. OnBack is raised
		/// whether or not activation succeeded.
		/// </summary>
		private void OnActivateUserComplete(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var users = carry.GetValue<IEnumerable<ExternalUser>>("users");
				var names = DRASATORUtils.EnumerateNaturalSentence(users.Select(u => u.GivenName), Language.GetTextValue("main.and"));
				
				Toast.Show(Language.GetTextValueFormatted("wizard.user.created.student", names), false);
			}

			EventManager.TriggerEvent(global::EventManager.Event.OnBack);
		}
		
		/// <summary>
		/// Pushes GuiStudent directly through the screen controller and does not go through an
		/// InvokeTransition event.
		/// </summary>
		private void ShowStudent(MonoBehaviour source, User user)
		{
			ScreenController.PushScreen<GuiStudent, User>(user);
		}

		/// <summary>
		/// Opens GuiStudent on tab index 2 and applies the plot settings from the tuple before the
		/// screen is shown.
		/// </summary>
		private void ShowStudentAnalysis(MonoBehaviour source, Tuple<User, Dictionary<string, object>> data)
		{
			ScreenController.PushTabScreen<GuiStudent, User>(data.Item1,
				beforeShow: s => s.SetPlotSettings(data.Item2), targetTabIndex: 2);
		}

		/// <summary>
		/// A null group means a new group, which is created and bound to the selected institution.
		/// The institution's students are fetched without a loading task, and the wizard opens from
		/// the response callback.
		/// </summary>
		private void OnEditGroup(MonoBehaviour source, ReadingGroup group)
		{
			var instId = Login.SelectedInstitution.Id;
			if (group == null)
			{
				group = new ReadingGroup();
				group.InstitutionId = instId;
			}
			
			Server.GetUsersForInstitution(instId, (r, s) => OnStudentsRetrieved(r, s, group));
		}

		private void OnStudentsRetrieved(List<User> response, global::System.Net.HttpStatusCode status, ReadingGroup group)
		{
			var wizard = new ReadingGroupWizardController(group, response, SaveReadingGroup);
			EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
		}

		/// <summary>
		/// The job succeeds on the server callback, and completion always raises OnBack because its
		/// arguments are ignored. StartLoading is raised with a null source.
		/// </summary>
		private void SaveReadingGroup(ReadingGroup group)
		{
			var task = TaskFactory.Create("ReadingGroupWizardCompleted")
				.AddJob("SaveReadingGroup", t => t.Server.SaveReadingGroup(group, 
					(r, s) => t.MarkJobSuccess()))
				.SetOnComplete((_, __) => EventManager.TriggerEvent(global::EventManager.Event.OnBack));
			
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, null, task);
		}
		
		/// <summary>
		/// The reading must be non-null because its Chain is read. A plain reading loads
		/// institution books and opens the single-reading wizard. A chained reading also loads the
		/// chain in parallel and opens the chain wizard.
		/// </summary>
		private void OnEditReading(MonoBehaviour source, PlannedReading reading)
		{
			var task = TaskFactory.Create("OnEditReading")
				.AddJob("GetInstitutionBooks", t => t.Server.GetBookInfosForInstitutions(new []{ Login.SelectedInstitution.Id }, 
					(r, s) => t.MarkJobComplete("books", r, s), (e, s) => t.MarkJobFailed()));
			task.GetCarry().SetValue("reading", reading);
			
			if (reading.Chain == null)
			{
				task.SetOnComplete(OnEditReadingReady);
			}
			else
			{
				task.AddParallelJob("GetPlannedReadingChain", (t, idx) => 
						t.Server.GetPlannedReadingChain(reading.Chain.Id,
							(r, s) => t.MarkJobComplete("chain", r, s, idx), (r, e) => t.MarkJobFailed(idx)))
					.SetOnComplete(OnEditReadingChainReady);
			}

			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		/// <summary>
		/// The single-reading wizard gets both save callbacks, so it can save either a planned
		/// reading or a chain.
		/// </summary>
		private void OnEditReadingReady(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var readingInfo = carry.GetValue<PlannedReading>("reading");
				var books = carry.GetValue<List<BookInfo>>("books");
				var plan = Login.SelectedInstitution.Plan;
				var wizard = new PlannedReadingWizardController(plan, readingInfo, books, SavePlannedReading, SaveReadingChain, OnSettingsError);
				EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
			}
		}

		private void OnSettingsError()
		{
			Toast.Show(LanguageManager.Instance.GetTextValue("error.reading.nobooks"), false);
		}

		/// <summary>
		/// The chain wizard gets only SaveReadingChain.
		/// </summary>
		private void OnEditReadingChainReady(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var chainInfo = carry.GetValue<PlannedReadingChain>("chain");
				var books = carry.GetValue<List<BookInfo>>("books");
				var plan = Login.SelectedInstitution.Plan;
				var wizard = new PlannedReadingWizardController(plan, chainInfo, books, SaveReadingChain, OnSettingsError);
				EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
			}
		}
		
		private void SavePlannedReading(PlannedReading reading)
		{
			var task = TaskFactory.Create("PlannedReadingWizardCompleted")
				.AddJob("SavePlannedReading", t => t.Server.SavePlannedReading(reading, 
					(r, s) => t.MarkJobSuccess()))
				.SetOnComplete((_, __) => EventManager.TriggerEvent(global::EventManager.Event.OnBack));
			
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, null, task);
		}

		/// <summary>
		/// The chain save counts as successful only when the returned chain has an Id above zero.
		/// OnBack still follows either way.
		/// </summary>
		private void SaveReadingChain(PlannedReadingChain chain)
		{
			var task = TaskFactory.Create("PlannedReadingWizardCompleted")
				.AddJob("SavePlannedReadingChain", t => t.Server.SavePlannedReadingChain(chain, 
					(r, s) => t.MarkJobComplete(r.Id > 0), (r, s) => t.MarkJobFailed()))
				.SetOnComplete((_, __) => EventManager.TriggerEvent(global::EventManager.Event.OnBack));
			
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, null, task);
		}

		#region Report Stuff

		private void OnEditReport(MonoBehaviour source, Report newReport)
		{
			var wizard= new ReportWizardController(newReport, SaveReport, OnErrorReportDates);
			EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
		}

		private void OnErrorReportDates()
		{
			Toast.Show(LanguageManager.Instance.GetTextValue("error.endbeforestart"), false);
		}

		/// <summary>
		/// A positive Id means the report exists, and only its Info is saved. Id 0 or below creates
		/// the whole report instead. Id 0, for example, takes the CreateReport path.
		/// </summary>
		private void SaveReport(Report report)
		{
			var task = TaskFactory.Create("ReportWizardCompleted");

			if (report.Id > 0)
			{
				task.AddJob("SaveReportInfo", t => t.Server.SaveReportInfo(report.Info,
					(_, s) => t.MarkJobComplete(s), (r, s) => t.MarkJobFailed()));
			}
			else
			{
				task.AddJob("CreateReport", t => t.Server.CreateReport(report,
					(r, s) => t.MarkJobComplete(s), (r, s) => t.MarkJobFailed()));
			}

			task.SetOnComplete(OnSaveReportComplete);
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, null, task);
		}

		/// <summary>
		/// Goes back whatever the outcome, since isSuccess is not read.
		/// </summary>
		private void OnSaveReportComplete(LoadingCarry carry, bool isSuccess)
		{
			EventManager.TriggerEvent(global::EventManager.Event.OnBack);
		}

		#endregion Report Stuff
		
		/// <summary>
		/// Wraps the push in a stack-trace scope. The description names the source and the wizard
		/// controller's type, or "[None]" when the config has no controller.
		/// </summary>
		private void OnShowWizard(MonoBehaviour source, GuiWizard.Config config)
		{
			using (DRASATORRaygun.SetStackTraceInfo("OnShowWizard(MonoBehaviour source, GuiWizard+Config config)",
				"OnShowWizard(" + source.CallstackPrint() + "," + "GuiWizard.Config." + (config.WizardController?.GetType()?.Name??"[None]") + ")"))
			{ 
				ScreenController.PushScreen<GuiWizard, GuiWizard.Config>(config);
			}
		}

		/// <summary>
		/// The No option is added first. For a single reading, Yes marks it hidden and saves it,
		/// and the dialog is dismissed and the callback run only inside the save response. For a
		/// chain, the texts name the localized chain type and title, Yes removes the whole chain,
		/// and the tuple's callback is not used.
		/// </summary>
		private void OnPromptDeleteReading(MonoBehaviour source, Tuple<PlannedReading, Action> tuple)
		{
			var reading = tuple.Item1;
			var args = new GuiDialog.Args
			{
				AutoHide = false
			};
			args.AddOption(Language.GetTextValue("main.no"), d => d.Dismiss());
			
			ScreenTransition dialogTransition;
			if (reading.Chain == null)
			{
				args.Header = Language.GetTextValue("reading.dialog.header");
				args.Subtitle = Language.GetTextValue("reading.dialog.question");
				args.AddOption(Language.GetTextValue("main.yes"), d =>
				{
					reading.IsHidden = true;
					Server.SavePlannedReading(reading, (r, s) =>
					{
						d.Dismiss();
						if (tuple.Item2 != null)
						{
							tuple.Item2();
						}	
					});
				});
			}
			else
			{
				var type = Language.GetEnumValue(reading.Chain.Type);
				args.Header = Language.GetTextValue("reading.chain.dialog.header");
				args.Subtitle = Language.GetTextValueFormatted("reading.chain.dialog.question", type, reading.Chain.Title);
				args.AddOption(Language.GetTextValue("main.yes"), d => RemoveReadingChain(d, reading.Chain));
			}

			dialogTransition = ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, dialogTransition);
		}

		/// <summary>
		/// The dialog is dismissed when the task completes, whether the hide succeeded or failed.
		/// </summary>
		private void RemoveReadingChain(GuiDialog dialog, PlannedReadingChain.ChainInfo chain)
		{
			var task = TaskFactory.Create("GuiPlannedReadings.RemoveReadingChain")
				.AddJob("HidePlannedReadingChain", t => t.Server.HidePlannedReadingChain(chain.Id, 
					(b, s) => t.MarkJobComplete(b), (e, s) => t.MarkJobFailed()))
				.SetOnComplete((c, b) => dialog.Dismiss());
			
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		#region Edit Institution

		/// <summary>
		/// Looks the institution up among the current user's institutions; FirstOrDefault yields
		/// null if the id is not among them. The id is captured so the completion callback can
		/// authorize teachers for it.
		/// </summary>
		private void OnEditInstitution(MonoBehaviour source, long institutionId)
		{
			var user = Login.CurrentUser;
			var institution = user.Institutions.FirstOrDefault(i => i.Id == institutionId);
			var wizard = new InstitutionWizardController(institution, user,
				d => OnInstitutionWizardCompleted(institutionId, d));
			
			EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
		}

		private void OnInstitutionWizardCompleted(long institutionId, List<User> changes)
		{
			//We don't need to wait on the response.
			//This allows us to gracefully go back while aysync authorize the teachers.
			//This also means that less code is probably better code.
			Server.AuthorizeTeachers(institutionId, changes);
			EventManager.TriggerEvent(global::EventManager.Event.OnBack);
		}

		#endregion

		/// <summary>
		/// Loads the teacher's settings for the selected institution and stores the teacher under
		/// "user" for the wizard built on completion.
		/// </summary>
		private void OnEditTeacherSettings(MonoBehaviour source, User teacher)
		{
			var task = TaskFactory.Create("TeacherSettings")
				.AddJob("UserSetting", t => t.Server.GetUserSettings(teacher.Id, Login.SelectedInstitution.Id, 
					(o, s) => t.MarkJobComplete("settings", o, s), (e, s) => t.MarkJobFailed()));
				
			task.SetOnComplete(OnEditTeacherSettingsReady);
			task.GetCarry().SetValue("user", teacher);
			EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
		}

		/// <summary>
		/// Opens the settings wizard only after a successful load, pairing the stored teacher with
		/// the loaded settings.
		/// </summary>
		private void OnEditTeacherSettingsReady(LoadingCarry carry, bool success)
		{
			if (success)
			{
				var wizard = new TeacherSettingsWizardController(carry.GetValue<User>("user"), 
					carry.GetValue<UserSettings>("settings"), SaveTeacherSettings);
				
				EventManager.TriggerEvent(global::EventManager.Event.OnShowWizard, this, wizard.GetWizardConfig());
			}
		}

		private void SaveTeacherSettings(UserSettings settings)
		{
			//We don't need to wait on the response.
			Server.SaveUserSettings(settings, null, null);
			EventManager.TriggerEvent(global::EventManager.Event.OnBack);
		}
		#endregion

		#region Headbox Stuff

		/// <summary>
		/// Only allows the headbox to appear again; it does not show it.
		/// </summary>
		private void ResetHeadbox()
		{
			Headbox.CanAppear = true;
		}

		/// <summary>
		/// CanAppear is set before Show, so a headbox that was blocked earlier can appear.
		/// </summary>
		private void ShowHeadbox()
		{
			Headbox.CanAppear = true;
			Headbox.Show();
		}

		private void HideHeadbox()
		{
			Headbox.Hide();
		}

		#endregion
	}
}
