/*
 * Records a reading session. After StartTracking, gaze samples from the event manager are buffered
 * only while tracking is active, no menu is showing and the headbox warning is hidden. Page, help,
 * audio and headbox events are stamped with the current time into the session. StopTracking
 * unsubscribes from gaze data, sorts the buffered samples by timestamp and groups them into
 * clusters, and writes each cluster as one scanpath entry that hits a word, a centered help word,
 * the page image or nothing; session statistics are computed afterwards. StartTracking must come
 * first, since clustering uses the session and sample list it sets up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Plot.Filter;
using SytaRen.Screen;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using Zenject;
using JsonVector2 = SytaRen.TransferModel.Basic.JsonVector2;
using JsonRect = SytaRen.TransferModel.Basic.JsonRect;
using Object = System.Object;

namespace SytaRen
{
    public class Tracking : MonoBehaviour
    {
        /// <summary>
        /// Milliseconds allowed between a cluster's first sample and a new one before a new cluster
        /// starts; also the initial capacity of the cluster list.
        /// </summary>
        private static readonly int MAX_CLUSTER_DURATION = 100;  // ms
        private static readonly bool SAVE_LOCAL_AUDIO_COPY = false;

        private GuiBook guiBook = null;
        private SessionData session = null;

        /// <summary>
        /// Set in OnApplicationQuit; after that StartTracking only reports to Raygun and returns.
        /// </summary>
        private bool quitting = false;
        private bool trackingStarted;
        /// <summary>
        /// Manhattan distance in screen pixels from a cluster's average at which a sample starts a
        /// new cluster; set in StartTracking.
        /// </summary>
        private float scanpathMinimumDiff;
        private List<Gaze> scanpathSamples;

        [Inject]
        public EventManager EventManager { private get; set; }

        [Inject]
        public Services.Configuration Configuration { private get; set; }

        [Inject]
        public GazeHandler GazeHandler { private get; set; }

        [Inject]
        public IErrorLogger Logger { private get; set; }

        [Inject]
        public GuiMenu Menu { private get; set; }

        [Inject]
        public GuiHeadbox Headbox { private get; set; }

        [Inject]
        public DRASATORRaygun DRASATORRaygun { private get; set; }

        /// <summary>
        /// These handlers stay registered for the object's lifetime. Each returns early unless
        /// trackingStarted is set, so nothing is logged before StartTracking or after StopTracking.
        /// Gaze data is subscribed separately in StartTracking.
        /// </summary>
        private void Awake()
        {
            EventManager.SubscribeTo(EventManager.Event.OnPageChanged, LogPageChangeEvent);
            EventManager.SubscribeTo(EventManager.Event.OnSelectHelp, LogHelpEvent);
            EventManager.SubscribeTo(EventManager.Event.OnHelpCharacter, LogHelpCharacterEvent);
            EventManager.SubscribeTo(EventManager.Event.OnAudioPlayed, LogAudioEvent);
            EventManager.SubscribeTo<DataCollector>(EventManager.Event.OnDataCollect, CollectCustomData);

            EventManager.SubscribeTo(EventManager.Event.OnHeadboxWarning, () => LogHeadboxWarning(true));
            EventManager.SubscribeTo(EventManager.Event.OnHeadboxRestored, () => LogHeadboxWarning(false));
            EventManager.SubscribeTo(EventManager.Event.OnHeadboxDismissed, LogHeadboxDismissed);
        }

        private void OnApplicationQuit()
        {
            quitting = true;
        }

        public void StartTracking(SessionData data, GuiBook guiBook)
        {
            if (quitting)
            {
                DRASATORRaygun.SendRaygun("Start tracking being called after Application Quit!");
                return;
            }

            this.guiBook = guiBook;
            
            session = data;

            // The configured cluster size is treated as a percentage of screen width, e.g. 5 on a
            // 1920-pixel-wide screen gives 5 / 100 * 1920 = 96 pixels.
            scanpathMinimumDiff = Configuration.SCANPATH_CLUSTER_SIZE / 100f * UnityEngine.Screen.width;
            GazeHandler.GetEyeTracker()?.ResetStats();
            // A fresh list each start, so samples from an earlier session are not clustered again.
            scanpathSamples = new List<Gaze>();

            trackingStarted = true;
            // Gaze samples are only accepted once trackingStarted is true.
            EventManager.SubscribeTo(EventManager.Event.OnGazeData, LogHover);
            EventManager.TriggerEvent(EventManager.Event.OnTrackingStarted);
            // Called directly to record the page shown at start; it only logs because
            // trackingStarted was just set.
            LogPageChangeEvent();
        }

        /// <summary>
        /// Fills a diagnostic snapshot under a "Tracking" prefix, with session values under a
        /// nested "Session" prefix. Counts that are zero, negative or missing are reported as null
        /// through PositiveOrNull.
        /// </summary>
        public void CollectCustomData(MonoBehaviour caller, DataCollector data)
        {
            using (data.Prefix("Tracking"))
            {
                data["Active"] = trackingStarted;
                if (trackingStarted)
                {
                    data["scanpathSamples"] = scanpathSamples?.Count;
                }
                if (session != null)
                {
                    using (data.Prefix("Session"))
                    {
                        data["Attentions"] = PositiveOrNull(session.Attentions?.Count);
                        data["BookLayout"] = PositiveOrNull(session.BookLayout?.data?.Count);
                        data["Calibration"] = session.CalibrationResult?.WasSuccess;
                        data["CleanedScanPath"] = PositiveOrNull(session.CleanedScanpath?.Count);
                        data["Events"] = PositiveOrNull(session.Events?.Count);
                        data["SessionId"] = PositiveOrNull(session.Id);
                        data["SessionInfoId"] = PositiveOrNull(session.Info?.Id);
                        data["GlobalStartTime"] = session.Info?.GlobalStartTime;
                        data["LengthSeconds"] = PositiveOrNull(session.LengthSeconds);
                        data["RawScanpath"] = PositiveOrNull(session.RawScanpath?.Count);
                        data["SurveyAnswers"] = PositiveOrNull(session.SurveyAnswers?.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Each overload maps zero, negative or missing values to null. An empty list therefore
        /// reports null rather than 0.
        /// </summary>
        private object PositiveOrNull(float value)
        {
            return (value <= 0) ? null : value;
        }

        private object PositiveOrNull(long value)
        {
            return (value <= 0) ? null : value;
        }

        private object PositiveOrNull(int? value)
        {
            if (!value.HasValue)
                return null;
            return (value.Value <= 0) ? null : value;
        }

        private object PositiveOrNull(long? value)
        {
            if(!value.HasValue)
                return null;
            return (value.Value <= 0) ? null : value;
        }

        /// <returns>Whether or not tracking was started, and will therefore stop</returns>
        public bool StopTracking()
        {
            if (!trackingStarted)
                return false;

            // Unsubscribing first stops new samples from being appended while the list is sorted
            // and walked below.
            EventManager.UnSubscribeTo(EventManager.Event.OnGazeData, LogHover);
            trackingStarted = false;


            // Each step is wrapped separately, so a clustering failure still lets statistics be
            // computed, and neither exception reaches the caller.
            TryAndLog(() => ClusterSamples(scanpathSamples, session));
            TryAndLog(() => SessionUtils.CalculateStatistics(session));
            return true;
        }

        private void ClusterSamples(List<Gaze> samples, SessionData session)
        {
            //Verify that the samples are ordered.
            int outOfOrderSampleCount = samples.WhereByPrev((s, p) => p.TimeStamp > s.TimeStamp).Count();
            string outOfOrderDebugStr = $"Clustering gaze samples: {outOfOrderSampleCount} samples out of {samples.Count} are out of order.";
            Debug.LogFormat(outOfOrderDebugStr);
            // Warns only when more than a tenth of the samples are out of order. With 1000
            // samples, 101 out of order warns and 100 does not; with 5 samples, a single one
            // warns.
            if (outOfOrderSampleCount > 0 && outOfOrderSampleCount > samples.Count / 10)
            {
                Logger.LogError("GazeOutOfOrder", outOfOrderDebugStr, LogType.Warning, true, false);
            }
            
            //Verify that the samples are ordered, and in case not - sort it.
            samples.Sort((g1, g2) =>
            {
                return g1.TimeStamp.CompareTo(g2.TimeStamp);
            });

            // Samples are walked in time order. Each one either extends the current cluster, or
            // first causes that cluster to be written out and cleared and then starts the next
            // one.
            List<Gaze> curCluster = new List<Gaze>(MAX_CLUSTER_DURATION);
            foreach (Gaze gaze in samples)
            {
                if (IsNewCluster(gaze, curCluster, session))
                {
                    // The list is reused, so it is cleared only after CloseCluster has read it.
                    TryAndLog(() => CloseCluster(curCluster, session));
                    curCluster.Clear();
                }

                curCluster.Add(gaze);
            }

            // The last cluster is never ended by IsNewCluster, so it is written here. With no
            // samples, the empty list is ignored by CloseCluster.
            TryAndLog(() => CloseCluster(curCluster, session));
        }

        /// <summary>
        /// Exceptions go to the Unity console and to the error logger and are then swallowed.
        /// </summary>
        private void TryAndLog(Action todo)
        {
            try
            {
                todo();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Logger.LogException(e);
            }
        }

        public bool IsTracking()
        {
            // False while the menu is shown, so gaze arriving then is dropped.
            return trackingStarted && !Menu.IsShowingMenu();
        }

        private void LogHover(MonoBehaviour source, Object payload)
        {
            Gaze gaze = payload as Gaze;
            // Only the tracking state is checked here, not the sample itself.
            if (IsGazeLegal(gaze))
            {
                scanpathSamples.Add(gaze);
            }
        }

        private bool IsGazeLegal(Gaze gaze)
        {
            return session != null && 
                   IsTracking() &&
                   !Headbox.IsShowing();
        }

        /// <summary>
        /// A new cluster starts when the sample is at least scanpathMinimumDiff away from the
        /// cluster average, is more than MAX_CLUSTER_DURATION ms after the cluster's first sample,
        /// or falls on a different page than the cluster's last sample. An empty cluster never
        /// splits. For example, with threshold 96 and average (500,300), a sample at (560,340) is
        /// 60 + 40 = 100 away and starts a new cluster.
        /// </summary>
        private bool IsNewCluster(Gaze gaze, List<Gaze> cluster, SessionData data)
        {
            if (cluster.Count > 0)
            {
                Vector2 avg = AverageScreenPos(cluster);
                if (ManhattanDistance(gaze.Coordinates, avg) >= scanpathMinimumDiff)
                    return true;

                if ((gaze.TimeStamp - cluster.First().TimeStamp).TotalMilliseconds > MAX_CLUSTER_DURATION)
                    return true;

                SessionData.SessionEvent pageOfCur = data.GetPreviousPageChange(data.GlobalToRelativeTime(gaze.TimeStamp));
                SessionData.SessionEvent pageOfOldest = data.GetPreviousPageChange(data.GlobalToRelativeTime(cluster.Last().TimeStamp));
                // If either time has no earlier page change, the page test is skipped.
                if ((pageOfCur != null) && (pageOfOldest != null) && (pageOfOldest.GetValueInt() != pageOfCur.GetValueInt()))
                    return true;
            }

            return false;
        }

        //Write cluster as a scanpath entry
        private void CloseCluster(List<Gaze> cluster, SessionData data)
        {
            if (cluster.Count > 0)
            {
                // Entries are tried in order: a page word when no help is showing, otherwise the
                // centered help word; then the page image when no help is showing; otherwise the
                // cluster is logged as unknown.
                DateTime start = cluster.First().TimeStamp;
                DateTime end = cluster.Last().TimeStamp;
                Vector2 coords = AverageScreenPos(cluster);
                
                // Raw eye coordinates are averaged only over samples that have them, and become
                // null when none do.
                Vector2? leftRaw = cluster.Select(g => g.LeftRawCoords).WithValue().Average();
                Vector2? rightRaw = cluster.Select(g => g.RightRawCoords).WithValue().Average();
                float? left = AveragePupil(cluster, true);
                float? right = AveragePupil(cluster, false);
                
                //Find the relative time of this session by comparing to session start time (which exists on the session data).
                float relativeTime = (float) (start - data.Info.GlobalStartTime).TotalSeconds;
                SessionData.SessionEvent pageChangeEvent = data.GetPreviousPageChange(relativeTime);
                // Uses the last page change before the cluster start; if there is none yet, the
                // first page change in the session is used.
                int pageIndex = (pageChangeEvent != null) ? pageChangeEvent.GetValueInt() : data.GetNextPageChange(float.MinValue).GetValueInt();
                JsonVector2 coordsJson = coords.ToJsonVector();

                //Navigate from coords to word, and if found - log that the scanpath hit a word bounding box.
                SessionData.SessionEvent helpEvent = data.GetReadingHelpShowing(relativeTime);
                if (helpEvent == null)
                {
                    WordMeasure wordMeasure = data.BookLayout?.GetWord(coordsJson, pageIndex);
                    // Only a Distance of exactly 0 from the word rectangle counts as a hit; a
                    // nearest word outside it falls through.
                    if (wordMeasure != null && wordMeasure.Rect.Distance(coordsJson) == 0)
                    {
                        JsonVector2 normalized = wordMeasure.Rect.Normalize(coordsJson);
                        // The character within the word is chosen from the x coordinate alone.
                        int characterIndex = wordMeasure.GetCharacterIndex(coordsJson.X);
                        data.LogScanpathWord(wordMeasure.Word.ToLower(), wordMeasure.WordIndex, wordMeasure.TokenIndex, characterIndex, normalized, coordsJson, leftRaw.ToJsonVector(), rightRaw.ToJsonVector(), start, end, left, right, cluster.Count);
                        return;
                    }
                }

                //Else, try again with URW 
                else
                {
                    TransferModel.EventValues.HelpSelectedEventValue helpValue = helpEvent.GetValue<TransferModel.EventValues.HelpSelectedEventValue>();
                    // While help is shown, the help event's word index and help mode together key
                    // the stored centered-word layout.
                    PageLayout.WordHelpPair wordHelpPair  = new PageLayout.WordHelpPair(helpValue.WordIndex.Value, helpValue.HelpMode);
                    PageLayout pageLayout = data.BookLayout?.GetPageLayout(pageIndex);
                    if (pageLayout != null && pageLayout.CenterWords.ContainsKey(wordHelpPair))
                    {
                        WordMeasure wordMeasure = pageLayout.CenterWords[wordHelpPair];
                        if (wordMeasure.Rect.Distance(coordsJson) == 0)
                        {
                            JsonVector2 normalized = wordMeasure.Rect.Normalize(coordsJson);
                            int characterIndex = wordMeasure.GetCharacterIndex(coordsJson.X);
                            data.LogScanpathWord(wordMeasure.Word.ToLower(), wordMeasure.WordIndex, wordMeasure.TokenIndex, characterIndex, normalized, coordsJson, leftRaw.ToJsonVector(), rightRaw.ToJsonVector(), start, end, left, right, cluster.Count);
                            return;
                        }
                    }
                    else {
                        Debug.LogWarningFormat("Could not find stored center word layout for {0}, cluster will be treated as non-hit.", wordHelpPair);
                    }
                }

                //Else, try to link the coords to an image on the page
                if (helpEvent == null)
                {
                    // The image is only tried when no help is showing, so during help a miss on
                    // the centered word is logged as unknown.
                    JsonRect imageRect = data.BookLayout?.GetPageLayout(pageIndex)?.ImageRect;
                    if (imageRect != null) {
                        if (imageRect.Distance(coordsJson) <= 0 && helpEvent == null)
                        {
                            JsonVector2 normalized = imageRect.Normalize(coordsJson);
                            // The image entry is logged with pageIndex + 1, while word lookups
                            // above use pageIndex.
                            data.LogScanpathImage(pageIndex + 1, normalized, coordsJson, leftRaw.ToJsonVector(), rightRaw.ToJsonVector(), start, end, left, right, cluster.Count);
                            return;
                        }
                    }
                }

                //No eye contact was made with a phrase :(
                session.LogScanpathUnknown(coordsJson, leftRaw.ToJsonVector(), rightRaw.ToJsonVector(), start, end, left, right, cluster.Count);
            }
        }

        /// <summary>
        /// Null pupil sizes are skipped, e.g. sizes 3, null and 5 average to 4. The result is null
        /// when no sample has a size.
        /// </summary>
        private float? AveragePupil(IEnumerable<Gaze> cluster, bool isLeft)
        {
            var averageOfNonNull = cluster.Select(g => isLeft ? g.LeftPupilSize : g.RightPupilSize).Where(p => p != null).Select(p => p.Value);
            return averageOfNonNull.Count() == 0 ? null : (float?) averageOfNonNull.Average();
        }

        /// <summary>
        /// Requires a non-empty list; both callers only pass clusters with at least one sample.
        /// </summary>
        private Vector2 AverageScreenPos(List<Gaze> list)
        {
            return list.Select(g => g.Coordinates).Average().Value;
        }

        private float ManhattanDistance(Vector2 first, Vector2 second)
        {
            // For example, (500,300) and (560,340) are 60 + 40 = 100 apart.
            return Math.Abs(first.x - second.x) + Math.Abs(first.y - second.y);
        }

        private void LogPageChangeEvent()
        {
            if (!trackingStarted)
                return;
            
            DateTime now = DateTime.Now;
            // The current page number is stored as a long with local time.
            session.AddEvent(now, SessionData.SessionEventType.PageChange, (long) guiBook.GetPage());
        }

        private void LogHelpEvent(MonoBehaviour source, Object payload)
        {
            if (!trackingStarted)
                return;

            // A direct cast, so a payload of another type throws instead of being skipped.
            TransferModel.EventValues.HelpSelectedEventValue help = (TransferModel.EventValues.HelpSelectedEventValue) payload;
            session.AddEvent(DateTime.Now, SessionData.SessionEventType.HelpSelected, help);
        }

        private void LogHelpCharacterEvent(MonoBehaviour source, Object payload)
        {
            if (!trackingStarted)
                return;

            TransferModel.EventValues.HelpCharacterEventValue help = (TransferModel.EventValues.HelpCharacterEventValue) payload;
            session.AddEvent(DateTime.Now, SessionData.SessionEventType.HelpCharacter, help);
        }

        private void LogAudioEvent(MonoBehaviour source, Object payload)
        {
            if (!trackingStarted)
                return;

            // A payload that is not a string is logged with a null name.
            string name = payload as string;
            session.AddAudioEvent(DateTime.Now, name);
        }
        
        /// <summary>
        /// isShown is true when the warning appears and false when the headbox is restored.
        /// </summary>
        private void LogHeadboxWarning(bool isShown)
        {
            if (!trackingStarted)
                return;
                
            UnityDebug.LogMethod(isShown);
            session.AddEvent(DateTime.Now, SessionData.SessionEventType.HeadboxWarning, isShown);
        }
        
        private void LogHeadboxDismissed()
        {
            if (!trackingStarted)
                return;
            
            UnityDebug.LogMethod();
            session.AddEvent(DateTime.Now, SessionData.SessionEventType.HeadboxDismissed, null);
        }
    }
}
