/*
 * Reports client errors to the server, with a spam filter, and reacts to global server errors.
 * Initialize hooks Unity's log stream and the server's global error callback, so it must run after
 * injection because it reads Server. Unity exceptions and explicit LogException or LogError calls
 * all go through HandleMessage. HandleMessage drops a repeat of the same name within 300 seconds,
 * then builds a ClientError with client, version, platform, tracker, user and level data and sends
 * it through Server. The explicit calls also forward to DRASATORRaygun, and a server error fires
 * an event after any toast or logging.
 */
using SytaRen.EyeTracking;
using SytaRen.Screen;
using SytaRen.Services;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using Zenject;

namespace SytaRen.Web
{
	public class ExceptionLogger : IErrorLogger, IInitializable
	{
		/// <summary>
		/// Seconds during which a repeat of the same error name is dropped after it was last
		/// reported.
		/// </summary>
		private static readonly int LOCKOUT_EXCEPTION_DURATION = 300;

        /// <summary>
        /// Maps the full error name to the local time it was last sent; an entry is added or
        /// refreshed only when a message gets past the filter, and nothing here removes entries.
        /// </summary>
        private Dictionary<string, DateTime> errorLockoutTime;
        
        [Inject]
        public SmartLocalization.LanguageManager Language { private get; set; }

        [Inject]
        public EventManager EventManager { private get; set; }

        [Inject]
        public IToast Toast { private get; set; }

        [Inject]
        public ILoginManager Login { private get; set; }

        [Inject]
        public GazeHandler GazeHandler { private get; set; }

        [Inject]
        public Configuration Configuration { private get; set; }

        [Inject]
        public IServerAPI Server { private get; set; }

        [Inject]
        public DRASATORRaygun DRASATORRaygun { private get; set; }

        public ExceptionLogger()
        {
            errorLockoutTime = new Dictionary<string, DateTime>();
        }

		public void Initialize()
		{
			Application.logMessageReceived += HandleMessage;
			// From here on every Unity log message reaches the three-argument HandleMessage and
			// every unhandled server error reaches OnGlobalServerError.
			Server.SetGlobalErrorCallback(OnGlobalServerError);
		}

		public void LogException(Exception e)
		{
			string name = e.GetType().ToString();
			string descriptions = e.ToString();
			HandleMessage(name, descriptions, LogType.Exception, false);
			// The forward happens even when HandleMessage dropped the server report as a repeat.
			this.DRASATORRaygun.SendRaygun(e);
        }

		public void LogError(string name, string description, LogType logType = LogType.Exception, bool bypassSpamFilter = false, bool nonCritical = false)
        {
            HandleMessage(name, description, logType, bypassSpamFilter);
            // Forwarded whatever the spam filter decided, since bypassSpamFilter only affects
            // HandleMessage.
            this.DRASATORRaygun.ForwardedLogError(name, description, nonCritical);
        }

        public void HandleMessage(string condition, string stackTrace, LogType type)
        {
            // Matches the logMessageReceived signature; only exceptions are reported, so errors
            // and warnings logged through Unity are ignored, and these never bypass the filter.
            if (type == LogType.Exception)
            {
                HandleMessage(condition, stackTrace, type, false);
            }
        }

        public void HandleMessage(string name, string descriptions, LogType type, bool bypassSpamFilter)
        {
            DateTime now = DateTime.Now;

            if (!bypassSpamFilter)
            {
                // Example with the 300 s window: a name sent at 10:00:00 and seen again at
                // 10:03:00 is dropped without refreshing its time, so the next copy at 10:05:01 is
                // sent. The key is the full name, so names that differ after ':' are tracked
                // apart.
                if (IsLockedOut(name, now))
                {
                    // We're locked out, so just abort.
                    return;
                }
                else
                {
                    UpdateLockout(name, now);
                }
            }

            User user = Login.CurrentUser;

            // Duplicate identical errors within 5 min moments just cost spamming inbox and bandwidth for 
            // data that we don't care about. Add basic spam filter.
            string typeName;
			// Keeps the text before the first ':', so 'NullReferenceException: Object reference'
			// gets the ErrorName 'NullReferenceException', while Details keep the whole name.
			if (name.Contains(":"))
			{
				typeName = name.Split(':')[0];
			}
			else
			{
				typeName = name;
			}

			IEyeTracker tracker = this.GazeHandler.GetEyeTracker();
			// Stays null when there is no tracker object or it reports no device.
			string trackerID = null;
			if (tracker != null && tracker.HasTracker())
			{
				trackerID = tracker.GetSerialNumber();
			}
			ClientError payload = new ClientError
			{
				Client = Configuration.SERVER_AUTH_CLIENT_ID,
				ClientVersion = Configuration.VERSION,
				TrackerId = trackerID
			};
			payload.Platform = "Unity" + Application.platform.ToString();
			payload.Timestamp = DateTimeOffset.Now;
			// Null when no user is logged in.
			payload.UserId = user?.Id;
			payload.Level = ConvertLogLevel(type);
			payload.ErrorName = typeName;
			payload.Details = $"{name}\n{descriptions}";
            ClientError clientError = payload;

            Server.LogError(clientError, null);
        }

		private ClientError.ErrorLevel ConvertLogLevel(LogType type)
		{
			// Exception and Error map to Critical, Warning to Warning, anything else such as Log
			// or Assert to Debug.
			switch (type)
			{
			case LogType.Exception:
			case LogType.Error:
				return ClientError.ErrorLevel.Critical;
			case LogType.Warning:
				return ClientError.ErrorLevel.Warning;
			default:
				return ClientError.ErrorLevel.Debug;
			}
		}

		private void UpdateLockout(string key, DateTime now)
		{
			errorLockoutTime[key] = now;
		}

		private bool IsLockedOut(string key, DateTime now)
		{
			return errorLockoutTime.ContainsKey(key) && errorLockoutTime[key].AddSeconds(LOCKOUT_EXCEPTION_DURATION) > now;
		}

        private void OnGlobalServerError(RequestError error, HttpStatusCode status)
        {
            // A null error is logged as Unknown with 'null' texts instead of being dereferenced.
            Debug.LogFormat("Global Server Error: Code={0}, Text={1}, Description={2}, HttpStatus={3}", error == null ? RequestError.ErrorType.Unknown : error.Code, error == null ? "null" : error.Text, error == null ? "null" : error.Description, status);
            switch (status)
            {
                // A status of 0, which names no HTTP code, shows the localized 'error.connection'
                // toast.
                case 0:
                    Toast.Show(Language.GetTextValue("error.connection"));
                    break;
                case HttpStatusCode.Unauthorized:
                    Debug.LogWarningFormat("TODO: Something when suddenly unauthorized? Logout?");
                    break;
            }

			// Surface some server code in the log to help diagnose game version mismatch.
			if (error != null && error.Code == RequestError.ErrorType.InvalidClientVersion)
			{
				// Goes through the spam filter, so a repeated version mismatch with the same text
				// reaches the server at most once per 300 seconds, though it is forwarded to
				// DRASATORRaygun each time.
				LogError(error.Text, error.Description, LogType.Exception);
			}

			// Fires for every global server error, whatever branch ran above.
			EventManager.TriggerEvent(EventManager.Event.OnUnhandledServerError, null, error);
        }
	}
}
