/*
 * Runs application startup: it logs the launch arguments and screen size, forces fullscreen at the
 * configured resolution unless tests are running, then sets frame rate, time scale, language and
 * DOTween before wiring quit, logout and login events and pushing the login screen. The launcher
 * lock removal, version check and microphone request are deferred to the next frame. A newer
 * server version launches the patcher and quits, while an equal or older one may show patch notes
 * once. Quitting asks for confirmation while server connections are active.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using DG.Tweening;
using SmartLocalization;
using UnityEngine;
using Zenject;
using static SytaRen.Screen.GuiDialog;
using Object = UnityEngine.Object;

namespace SytaRen.Services {
	using Screen = UnityEngine.Screen;

	public class ApplicationSetup : MonoBehaviour {
		[Inject]
		public EventManager EventManager { private get; set; }
		[Inject]
		public IServerAPI Server { private get; set; }
		[Inject]
		public LanguageManager Language { private get; set; }
		[Inject]
		public Services.Configuration Configuration { private get; set; }
		[Inject]
		public IScreenController ScreenController { private get; set; }
		[Inject]
		public FileCacheSender FileCache { private get; set; }
		[Inject]
		public LoadingTask.Factory TaskFactory { private get; set; }

		/// <summary>
		/// Set once patch notes have been shown, so the logout-triggered version checks never show
		/// them a second time in the same run.
		/// </summary>
		private bool hasShownPatch = false;

		private void Start() {
			Debug.LogFormat("Launch Arguments: {0}", Environment.GetCommandLineArgs().Skip(1).BuildString(" "));
			Debug.LogFormat("DRASATOR Started with resolution={1} x {2}, actual={0}",
				Screen.currentResolution.ToString(),
				Screen.width,
				Screen.height
				);


			// Launching with "-runTests" leaves fullscreen and resolution untouched; frame rate,
			// language and events are still set up below.
			if (!Environment.GetCommandLineArgs().Contains("-runTests")) {
				if (!Screen.fullScreen) {
					Screen.fullScreen = true;
				}

				if (Screen.width != Configuration.RESOLUTION[0] || Screen.height != Configuration.RESOLUTION[1]) {
					if (Screen.resolutions.Any(r => r.width == Configuration.RESOLUTION[0] && r.height == Configuration.RESOLUTION[1]))
					{
						Screen.SetResolution((int)Configuration.RESOLUTION[0], (int)Configuration.RESOLUTION[1], true);
						Debug.LogFormat("Changed resolution to target {0}", Configuration.RESOLUTION.BuildString(" x "));
					}
					else
					{
						Debug.LogWarningFormat("Target resolution is unavailable on system");
						// Picks the supported mode with the smallest summed width and height
						// difference; for a 1920 x 1080 target, 1680 x 1050 scores 240 + 30 = 270
						// and beats 1600 x 1200 at 320 + 120 = 440.
						Resolution closest = Screen.resolutions.MinBy(r =>
							Math.Abs(r.width  - Configuration.RESOLUTION[0])
								+ Math.Abs(r.height - Configuration.RESOLUTION[1])
							);
						Screen.SetResolution(closest.width, closest.height, true);
						Debug.LogFormat("Using closest match: {0} x {1}", closest.width, closest.height);
					}
				}
			}

			Application.targetFrameRate = Configuration.TARGET_FPS;
			Time.timeScale = 1;
			Language.SetLanguage(Configuration.LANGUAGE);
			DOTween.Init(false, true, LogBehaviour.Verbose);

			EventManager.SubscribeTo(EventManager.Event.OnApplicationQuit, QuitApplication);
			// Each logout schedules a fresh version check, so an update released mid-session is
			// caught at the next return to login.
			EventManager.SubscribeTo(EventManager.Event.OnLogout, () => this.StartNextFrame(CheckForUpdates));
			EventManager.SubscribeTo(EventManager.Event.OnUserLoggedIn, OnUserLoggedIn);

			ScreenController.PushScreen<GuiLogin>();

			Console.WriteLine("Started");

			// These calls wait a frame so they run after Start has pushed the login screen, which
			// the version check result may need.
			this.StartNextFrame(() => RemoveLauncherLock());
			this.StartNextFrame(() => CheckForUpdates());
			this.StartNextFrame(() => Application.RequestUserAuthorization(UserAuthorization.Microphone));
		}

		private void RemoveLauncherLock()
		{
			if (File.Exists("LauncherWaitingForDRASATOR.lock")) {
				File.Delete("LauncherWaitingForDRASATOR.lock");
			}
		}

		private void CheckForUpdates() {
			Server.GetVersion(Configuration.SERVER_AUTH_CLIENT_ID, MaybeShowUpdatePrompt);
		}

		private void MaybeShowUpdatePrompt(string newestVersion, HttpStatusCode status) {
			// Any non-OK status is ignored without logging, leaving the user on the login screen.
			if (status == HttpStatusCode.OK) {
				var serverVersion = new VersionNumber(newestVersion);
				var localVersion = new VersionNumber(Configuration.VERSION);
				
				if (serverVersion > localVersion) {
					StartPatcherAndExit();
				}
				else if (!hasShownPatch 
				      && Environment.GetCommandLineArgs().Any(a => a == "-LaunchArg=default"))
				{
					GuiLogin login = ScreenController.GetTopScreen<GuiLogin>();
					if (login != null) {
						login.ShowPatchNotes();
						hasShownPatch = true;
					}
				}
			}
		}

		private void StartPatcherAndExit() {
			var patcherPath = "Patcher\\" + "DRASATORPatcher.exe";
			string fullPath = FileUtils.CombinePaths(FileUtils.GetRootFolder(), patcherPath);

			if (File.Exists(fullPath)) {
				System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(fullPath);
				psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
				System.Diagnostics.Process.Start(psi);
				Debug.Log("Patcher launched, waiting two seconds before closing.");
				// Blocks the main thread for two seconds, so the game freezes before quitting.
				System.Threading.Thread.Sleep(2000);
				Application.Quit();
			}
			else {
				// A missing patcher only logs a warning, and the outdated client keeps running.
				Debug.LogWarningFormat("Attempting to launch patcher but file ('{0}') does not exist.", fullPath);
			}
		}

		public void QuitApplication() {
			// With active connections, a dialog that stays open until an option is picked offers
			// No, which dismisses it, and Yes, which quits.
			if (Server.HasActiveConnections()) {
				Args dialogueArgs = new Args();
				dialogueArgs.Header = Language.GetTextValue("dialog.exitwarning.header");
				dialogueArgs.Subtitle = Language.GetTextValue("dialog.exitwarning.subtitle");
				dialogueArgs.AddOption(Language.GetTextValue("main.no"), (d) => d.Dismiss());
				dialogueArgs.AddOption(Language.GetTextValue("main.yes"), _ => Application.Quit());
				dialogueArgs.AutoHide = false;
				ScreenTransition transition = ScreenTransition.CreatePushTransition<GuiDialog, Args>(dialogueArgs);
				EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, transition);
			}
			else {
				Application.Quit();
			}
		}

		private void OnUserLoggedIn() {
			FileCache.TrySendFileCache();
		}

	}
}
