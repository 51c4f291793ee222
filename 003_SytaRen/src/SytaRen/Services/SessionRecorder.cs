/*
 * Records one reading session. When a book begins, it builds a SessionData with client, tracker,
 * user and institution details, then starts audio capture and gaze tracking. When the book ends or
 * is terminated, it hands the data to a LoadingTask whose jobs stop tracking, upload the data and
 * refresh the session info. The jobs share values through the task carry under the keys "data",
 * "incomplete", "termination" and "audio". The calibration result is kept from the OnCalibrated
 * event, cleared on login, and copied into the session when tracking stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SytaRen.Audio;
using SytaRen.EyeTracking;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using UnityEngine;
using Zenject;

namespace SytaRen.Services
{
    public class SessionRecorder : ISessionRecorder, IInitializable
    {
        [Inject]  public IServerAPI     Server         { private get; set; }
        [Inject]  public EventManager    EventManager   { private get; set; }
        [Inject]  public Tracking        Tracking       { private get; set; }
        [Inject]  public ILoginManager   Login          { private get; set; }
        [Inject]  public IErrorLogger     Logger         { private get; set; }
        [Inject]  public Configuration   Configuration  { private get; set; }
        [Inject]  public GazeHandler     GazeHandler    { private get; set; }
        [Inject]  public IAudioCapture   AudioCapture   { private get; set; }
        [Inject]  public LoadingTask.Factory TaskFactory { private get; set; }
        [Inject]  public DRASATORRaygun       DRASATORRaygun      { private get; set; }
        
        /// <summary>
        /// Non-null only between StartTracking and ProcessFinishedSession. After that the loading
        /// task owns the data through its carry.
        /// </summary>
        private SessionData session = null;
        /// <summary>
        /// Written by the SessionData overload of StopTracking, then copied into the carry so the
        /// save job can upload it.
        /// </summary>
        private AudioClip audio = null;
        public bool UseEyeTracking { get; set; } = true;

        /// <summary>
        /// Set at book start. StopTracking reads start args, book info and layout from it, so a
        /// book must have begun first.
        /// </summary>
        private GuiBook guiBook = null;

        public CalibrationResult Calibration { get; set; }
        
        /// <summary>
        /// Each handler here depends on its event. Without OnBeginBook no session is ever created,
        /// and the end events then return early.
        /// </summary>
        public void Initialize()
        {
            EventManager.SubscribeTo(EventManager.Event.OnApplicationQuit, OnApplicationQuit);
            EventManager.SubscribeTo<GuiBook>(EventManager.Event.OnBeginBook, StartTracking);
            EventManager.SubscribeTo<SessionTermination>(EventManager.Event.OnSessionEndOfBook, OnSessionComplete);
            EventManager.SubscribeTo(EventManager.Event.OnSessionTerminated, OnSessionTerminated);
            EventManager.SubscribeTo<CalibrationResult>(EventManager.Event.OnCalibrated, OnCalibrated);
            EventManager.SubscribeTo(EventManager.Event.OnLogin, OnLogin);
        }

        private void OnCalibrated(MonoBehaviour source, CalibrationResult payload)
        {
            Calibration = payload;
        }

        private void OnLogin()
        {
            // Clears the stored calibration, so a session after a new login carries none until
            // OnCalibrated fires again.
            OnCalibrated(null, null);
        }

        private void OnApplicationQuit()
        {
            // Only finalizes the data in memory as aborted and incomplete; no upload task is
            // created. With no active session the overload returns false at once.
            StopTracking(session, SessionTermination.Abort , true);
        }

        private void StartTracking(MonoBehaviour mono, GuiBook book)
        {
            Debug.Log("Starting Tracking");
            guiBook = book;
            // A new book start replaces any unfinished session object without saving it.
            session = new SessionData();
            session.Info = new SessionInfo();
            session.BookLayout = guiBook.ActiveBookLayout;

            session.Info.ClientVersion = Configuration.VERSION;
            session.Info.Hidden = false;
            session.Info.IsEyeTracked = UseEyeTracking;
            session.Info.EyeTracker = Configuration.TRACKER.ToString();
            IEyeTracker tracker = GazeHandler.GetEyeTracker();
            if (tracker != null)
            {
                session.Info.TrackerId = tracker.GetSerialNumber();
                session.Info.EyeTrackerModel = tracker.GetModel();
            }
            else
            {
                // Without a tracker, only TrackerId is explicitly nulled. EyeTrackerModel keeps
                // whatever SessionInfo starts with.
                session.Info.TrackerId = null;
            }
            session.Info.UserId = Login.CurrentUser.Id;
            session.Info.InstitutionId = Login.SelectedInstitution.Id;
            AudioCapture.StartRecording();
            // Capture starts first so its reported start time can anchor the session; now is used
            // only when it reports none. LengthSeconds is later measured from this value.
            session.Info.GlobalStartTime = AudioCapture.GetStartTime() ?? DateTimeOffset.Now;
            
            Tracking.StartTracking(session, guiBook);
        }

        private void OnSessionTerminated()
        {
            ProcessFinishedSession(true, SessionTermination.Manually);
        }
        private void OnSessionComplete(MonoBehaviour source, SessionTermination termination)
        {
            ProcessFinishedSession(false, termination);
        }

        /// <summary>
        /// The incomplete flag becomes IsCompleted = !incomplete. Manual termination passes true
        /// and end of book passes false.
        /// </summary>
        private void ProcessFinishedSession(bool incomplete, SessionTermination termination)
        {
            if(session==null)
                return;
            EventManager.TriggerEvent(EventManager.Event.OnSessionEnding);
            
            
            // The jobs are listed in this order: stop tracking, upload the data, then refresh the
            // session info. The later jobs read the "data" and "audio" values that the earlier
            // ones put in the carry.
            LoadingTask task = TaskFactory.Create("SaveSessionData")
                .AddJob("StopTracking", StopTracking)
                .AddJob("SaveSessionData", 
                    t => Server.SaveSessionData(t.GetCarry().GetValue<SessionData>("data"), (r, s) => OnSessionDataSaved(t,r,s))
                    )
                .AddJob("MaybeUpdateSessionInfo", MaybeUpdateSessionInfo)
                .SetOnComplete(OnSessionUploadComplete);
            task.GetCarry().SetValue("data", session);
            task.GetCarry().SetValue("incomplete", incomplete);
            task.GetCarry().SetValue("termination", termination);
            // Clearing the field before loading starts means a repeated end event returns early
            // instead of queuing a second upload.
            session = null;
            EventManager.TriggerEvent(EventManager.Event.StartLoading, null, task);
        }
        
        

        /// <summary>
        /// Job wrapper. It pulls the session arguments from the carry, finalizes the data, logs the
        /// summary and stores the audio clip. The job is marked failed only when there was no data
        /// at all.
        /// </summary>
        private void StopTracking(LoadingTask task)
        {
            SessionData data = task.GetCarry().GetValue<SessionData>("data");
            bool incomplete = task.GetCarry().GetValue<bool>("incomplete");
            SessionTermination term = task.GetCarry().GetValue<SessionTermination>("termination");
            
            bool success = StopTracking(data, term, incomplete);
            if (!success)
            {
                Debug.LogWarningFormat("Tracking.StopTracking success={0}!", success);
                if (data == null)
                    task.MarkJobFailed();
            }
            
            LogSessionInfoToServer(data, audio);
            
            task.GetCarry().SetValue("audio", audio);
            task.MarkJobComplete(success);
        }

        private bool StopTracking(SessionData data, SessionTermination term, bool incomplete)
        {
            if (data == null)
            {
                return false;
            }
            // GetAudio also yields the end time used for LengthSeconds below.
            audio = GetAudio(out DateTimeOffset endTime);
            data.Info.AudioFormat = AudioCapture.GetAudioRecorder();
            data.Info.IsAudioRecorded = audio != null;

            GuiBook.BookStartArgs args = guiBook.GetStartArgs();

            data.Info.ReadingId = args.PlannedReadingId;
            data.Info.ReadingSettings = args.ReadingSettings;
            data.Info.Book = guiBook.GetCurrentBookInfo();
            data.Info.BookId = data.Info.Book.Id;
            
            // For example, a start at 10:00:00 and an end at 10:02:30 give 150 seconds.
            data.Info.LengthSeconds = (float) (endTime - data.Info.GlobalStartTime).TotalSeconds;
            data.CalibrationResult = Calibration;
            data.Info.Termination = term;
            data.Info.IsCompleted = !incomplete;
            // When no layout was captured at start, the current measures are taken. Otherwise a
            // missing or differing current layout is only reported, and the original layout is
            // kept.
            if (data.BookLayout == null)
            {
                data.BookLayout = guiBook.GetLayoutMeasures();
            }
            else
            {
                BookLayout layout = guiBook.GetLayoutMeasures();
                if (layout == null || layout != data.BookLayout)
                {
                    DRASATORRaygun.SendRaygun("CRITICAL! StopTracking Layout Problem!!!", false);
                }
            }

            bool scanOk = StopScanpathTracking();
            if (!scanOk)
            {
                Debug.LogWarningFormat("Tracking.StopTracking success={0}!", scanOk);
            }

            // This runs last, after tracking stops, and filters on the session's FirstPage and
            // LastPage values.
            RemoveUnseenPages(data);
            return true;
        }



        private void RemoveUnseenPages(SessionData session)
        {
            // The keys are copied and the filtered result materialized with ToArray before any
            // removal, so the dictionary is not changed while it is being enumerated. For example,
            // pages 1–10 with FirstPage 3 and LastPage 5 keep only pages 3, 4 and 5.
            var pages = new HashSet<int>(session.BookLayout.data.Keys);
            int[] unseenPages = pages.Where(i => i < session.Info.FirstPage || i > session.Info.LastPage).ToArray();
            foreach (int page in unseenPages)
            {
                session.BookLayout.data.Remove(page);
            }
        }

        /// <summary>
        /// endTime defaults to now and is replaced by the capture's end time when one is reported.
        /// An exception from StopRecording is logged, and the clip is still fetched afterwards.
        /// </summary>
        private AudioClip GetAudio(out DateTimeOffset endTime)
        {
            endTime = DateTimeOffset.Now;
            AudioClip recording;
            try
            {
                AudioCapture.StopRecording();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            recording = AudioCapture.TryGetAudioClip();
            if (AudioCapture.GetEndTime().HasValue)
            {
                endTime = AudioCapture.GetEndTime().Value;
            }

            return recording;
        }

        private bool StopScanpathTracking()
        {
            return Tracking.StopTracking();
        }


        private void LogSessionInfoToServer(SessionData data, AudioClip audio)
        {
            try
            {
                User user = Login.CurrentUser;
                IEyeTracker tracker = GazeHandler.GetEyeTracker();

                // Without a tracker, default stats are reported.
                TrackingStats stats = tracker?.GetTrackingStats() ?? default(TrackingStats);
                int? calStars = data.CalibrationResult?.Stars;
                // Finds the first HeadboxDismissed event. The resulting text is "True (at … sec)"
                // when there is one, and "False (at  sec)" when there is none.
                var headboxAppearedEvent = data.Events.FirstOrDefault(e => e.EventType == SessionData.SessionEventType.HeadboxDismissed);
                // Counts only HeadboxWarning events whose value is true.
                int headboxAppeared = data.Events.Count(e =>
                    e.EventType == SessionData.SessionEventType.HeadboxWarning && e.GetValue<bool>());
                string headboxDismissed =
                    $"{headboxAppearedEvent != null} (at {headboxAppearedEvent?.Time.ToString() ?? string.Empty} sec)";

                // PagesRead is LastPage − FirstPage + 1, so pages 3 to 5 give 3.
                string reportText = $"StartTime: {data.Info.GlobalStartTime} (Duration={data.Info.LengthSeconds} sec)\n" +
                        $"IsTeacher={user.IsTeacher}\n" +
                        $"PagesRead={data.Info.LastPage - data.Info.FirstPage + 1}, Ending={data.Info.Termination}, " +
                        $"TargetEnd={data.Info.ReadingSettings.EndRule} ({data.Info.ReadingSettings.EndValue})\n" +
                        $"IsAudioRecorded: {data.Info.IsAudioRecorded}, " +
                        $"AudioLength: {(audio == null ? "missing" : audio.length.ToString())} sec\n" +
                        $"Events: {data.Events.Count}  \n" + 
                        $"HeadboxAppear: {headboxAppeared}, HeadboxDismissed: {headboxDismissed}\n"+
                        $"EyeTrackerConnected: {tracker?.HasTracker() ?? false}, IsEyeTracked: {data.Info.IsEyeTracked}, " +
                        $"CalibrationStars: {calStars}\n" +
                        $"ScanpathPointsRaw: {data.RawScanpath.Count}\n" +
                        $"GazeDelay[min={stats.MinimumDelay}, max={stats.MaximumDelay}, avg={stats.AverageDelay}, stddev={stats.StdDev} ms]";

                // Carries the same figures as the text report, but as named fields for the
                // structured report.
                DataCollector collector = new DataCollector
                {
                    {"StartTime", $"{data.Info.GlobalStartTime} (Duration={data.Info.LengthSeconds} sec)"},
                    {"IsTeacher", $"{user.IsTeacher}"},
                    {"PagesRead", $"{data.Info.LastPage - data.Info.FirstPage + 1}"}, 
                    {"IsAudioRecorded", $"{data.Info.IsAudioRecorded}, " +
                                        $"AudioLength: {(audio == null ? "missing" : audio.length + " sec")}"},
                    {"Events", $"{data.Events.Count}"},  
                    { "HeadboxAppear", $"{headboxAppeared}, HeadboxDismissed: {headboxDismissed}"},
                    {"EyeTrackerConnected",  $"{tracker?.HasTracker() ?? false}, IsEyeTracked: {data.Info.IsEyeTracked}, " +
                                             $"CalibrationStars: {calStars}"},
                    {"EyeTrackerModel", tracker?.GetModel() ?? ""??""},
                    {"EyeTrackerSerial", tracker?.GetSerialNumber() ?? ""??""},
                    {"ScanpathPointsRaw", $"{data.RawScanpath.Count}"},
                    {"GazeDelay", $"[min={stats.MinimumDelay}, max={stats.MaximumDelay}, avg={stats.AverageDelay}, stddev={stats.StdDev} ms]"}
                };
                
                collector.GroupingKey = "SessionComplete";
                collector.AddTag(collector.GroupingKey);
                collector.AddTag("NonCritical");
                collector.Message = "SessionComplete";
                collector.DontLogNextError = true;

                DRASATORRaygun.Send(collector);
                Logger.LogError("SessionComplete", reportText, LogType.Log, true);
                Debug.Log(reportText);
                
                // With no clip, the whole session length counts as the difference. For example, a
                // 120 s session with 113.5 s of audio differs by 6.5 s and is reported, while a 4
                // s session with no audio is not.
                float difference = audio==null ? data.Info.LengthSeconds : Math.Abs(audio.length - data.Info.LengthSeconds);
                if(difference >= 5)
                {
                    float audioLength = audio == null ? 0 : audio.length;
                    DRASATORRaygun.LogErrorToRaygun(
                        "SessionAudioDifference",
                        new SortedDictionary<string, string>
                        {
                            {"SessionLength", $"{data.Info.LengthSeconds} sec"},
                            {"AudioLength", $"{audioLength} sec"},
                            {"Difference", $"{difference} sec"}
                        },
                        "SessionAudioDifference"
                        );
                    Logger.LogError("SessionAudioDifference", $"Session has difference in length with audio ({difference} sec). " +
                                                              $"AudioCapture log:\n{AudioCapture.GetLog()}", LogType.Error);
                }                
            }
            catch (Exception e)
            {
                // Any failure while building or sending the reports is only logged, so the
                // StopTracking job still stores the audio and completes.
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// A refresh request is issued only for a positive Id. Otherwise the callback runs directly
        /// with status 0, so the job is marked done and no request is returned.
        /// </summary>
        private HttpRequest MaybeUpdateSessionInfo(LoadingTask task)
        {
            if (task.GetCarry().GetValue<SessionData>("data").Id > 0)
            {
                return Server.GetSessionInfos(
                    new [] { task.GetCarry().GetValue<SessionData>("data").Id },
                    allowHidden: false,
                    (r, s) => OnSessionInfoUpdate(task, r, s)
                );
                
            }
            else
            // We should get an invalid session error from above. But let's just make sure we are not waiting for this job anymore. 
            {
                OnSessionInfoUpdate(task, null, (HttpStatusCode) 0); 
                return null;
            }
        }

        private void OnSessionInfoUpdate(LoadingTask task, List<SessionInfo> newInfo, HttpStatusCode status)
        {
            // The info is replaced only on OK with a non-null first entry. The job is marked
            // successful either way, so a failed refresh does not hold up the task.
            if (status == HttpStatusCode.OK && newInfo != null && newInfo.Count > 0 && newInfo[0] != null)
            {
                // We don't care about stale data. However if data changes, this is where we update.
                task.GetCarry().GetValue<SessionData>("data").Info = newInfo.First();
            }
            else
            {
                Debug.Log("Retrieval of new session info failed!");
            }
            task.MarkJobSuccess();
        }

        private void OnSessionDataSaved(LoadingTask task, SessionData response, HttpStatusCode status)
        {
            // The carry's "data" becomes the server response, so later jobs and the completion
            // handler see the server's Id and info.
            task.GetCarry().SetValue("data", response);
            // The error is recorded only when the status is not OK and the response Id is not
            // positive. Otherwise "sessionId" is stored.
            if (status != HttpStatusCode.OK && response.Id <= 0)
            {
                Debug.LogWarningFormat($"SessionData was not uploaded to server!");
                task.GetCarry().SetValue("OnSessionDataSavedError", "SessionData was not uploaded to server!");
            }
            else
            {
                task.GetCarry().SetValue("sessionId", response.Id);
            }

            AudioClip clip = task.GetCarry().GetValue<AudioClip>("audio");
            if (clip != null)
            {
                // The audio upload is started but not waited for. The job is marked successful
                // right away, and the upload outcome is only logged.
                Server.SaveAudio(response.Id, clip, OnSessionAudioUploaded);
            }
            else if (response.Info.IsAudioRecorded)
            {
                // The info claims audio was recorded but no clip reached the carry, so the error
                // includes the capture log.
                Logger.LogError("NoAudioToSave", $"No audio received for session {response.Id} to store. " +
                                                         $"AudioCapture log:\n{AudioCapture.GetLog()}", LogType.Error);
                Debug.LogWarningFormat($"No audio recorded.");
            }

            task.MarkJobSuccess();
        }

        private void OnSessionAudioUploaded(bool success, HttpStatusCode status)
        {
            if (success)
            {
                Debug.Log("Session audio uploaded successfully.");
            }
            else
            {
                Debug.Log("Session audio upload failed!");
            }
        }

        /// <summary>
        /// OnSessionSaved fires even when the data is null; the success flag is not consulted.
        /// </summary>
        private void OnSessionUploadComplete(LoadingCarry carry, bool success)
        {
            SessionData session = carry.GetValue<SessionData>("data");
            if (session == null)
            {
                Logger.LogError("SessionData after upload is null!", string.Empty, LogType.Warning, false);
            }

            EventManager.TriggerEvent(EventManager.Event.OnSessionSaved, null, session);
        }
    }
}
