/*
 * Runs loading tasks one at a time behind an overlay and reports on how they went. StartLoading
 * takes a task, either directly or through the StartLoading event. If a task is already running,
 * the new one is queued. Otherwise the overlay is shown, the spinner starts and the
 * WaitForTaskComplete coroutine drives the task's jobs frame by frame, shows a percentage, reports
 * slow jobs and times out stalled ones. When a task ends, its completion callback runs, and then
 * either the next queued task starts, carrying a history string, or the overlay hides. While the
 * overlay is inactive, a separate small icon spins as long as server connections are open. A saved
 * message fades in and out, and CollectCustomData dumps the current task's state into error
 * reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SytaRen.Screen;
using SytaRen.Web;
using SmartLocalization;
using SytaRen.Extensions;
using Newtonsoft.Json;

namespace SytaRen.Loading
{
	public class GuiLoading: MonoBehaviour, IShowable, ILoading, Zenject.IInitializable
	{
		private const float TIME_PER_ROTATION = 1.0f;
		private const float TIME_FADE = 1.0f;
		private const double TASK_WARNING_DURATION = 3.0f;
		private const double JOB_WARNING_DURATION = 3.0f;
		/// <summary>
		/// Seconds a job may run before it is timed out, used when the task gives no timeout of its
		/// own.
		/// </summary>
		private const float TIMEOUT_DEFAULT = 60.0f;
		
		[SerializeField] TMP_Text progressLabel = null;
		[SerializeField] Image bgLoadingIcon = null;

		CanvasGroup canvas = null;
		Tweener animationTweener = null;
		Tweener bgConnTweener = null;

		/// <summary>
		/// Tasks that arrive while curTask is set; they are started in arrival order as each task
		/// finishes.
		/// </summary>
		Queue<LoadingTask> queuedTasks;
		/// <summary>
		/// Non-null while a task runs; StartLoading queues new tasks instead of starting them
		/// whenever this is set.
		/// </summary>
		LoadingTask curTask;
		/// <summary>
		/// Tasks finished since the overlay last hid; GetProgress uses it to give earlier tasks
		/// their share, and it resets to zero once the queue drains.
		/// </summary>
		int completedThisRun;
		Image toRotate;
		/// <summary>
		/// When false the overlay is never faded in, so it stays active at alpha zero after Show.
		/// </summary>
		bool faded;

		/// <summary>
		/// These flags let Awake and Start run their work once, since Initialize, StartLoading and
		/// Hide also call them directly besides Unity.
		/// </summary>
		bool isAwake = false;
		bool isStarted = false;

		long taskCounter = 0;

		[Zenject.Inject]
		public GuiMenu Menu { private get; set; }

		[Zenject.Inject]
		public IServerAPI Server { private get; set; }

		[Zenject.Inject]
		public IErrorLogger Logger { private get; set; }

		[Zenject.Inject]
		public EventManager EventManager { private get; set; }

		[Zenject.Inject]
		public DRASATORRaygun DRASATORRaygun { private get; set; }
		
		public void Initialize()
		{
			Awake(); // Need to run awake now because intializables are called in Awake

			// Can't TryRaygun because that requires initializables to fire.
			EventManager.SubscribeTo(EventManager.Event.OnUnhandledServerError, OnUnhandledServerError);
		}

		/// <summary>
		/// Fails the current job with -1 only while the task is still running, so a finished or
		/// already failed task is left as it is.
		/// </summary>
		void OnUnhandledServerError()
		{
			if (curTask != null)
			{
				if(curTask.HasTaskFailed() || curTask.IsTaskComplete())
				{
					// Too late we've already failed already.
					return;
				}
				
				curTask?.MarkJobFailed(-1);
			}
		}

		void Awake()
		{
			if(!isAwake)
			{
				queuedTasks = new Queue<LoadingTask>();
				completedThisRun = 0;
				canvas = GetComponent<CanvasGroup>();
				
				// Subscriptions sit inside the isAwake guard so handlers are registered once, even
				// though Awake is reached from Initialize, Start and Unity.
				EventManager.SubscribeTo(EventManager.Event.OnDataSaved, OnSavedEventReceived);
				EventManager.SubscribeTo<LoadingTask>(EventManager.Event.StartLoading, StartLoading);
				EventManager.SubscribeTo(EventManager.Event.OnServerConnOpened, (c, o) => OnServerConnOpened(c, o));
				EventManager.SubscribeTo(EventManager.Event.OnServerConnClosed, OnServerConnClosed);
				EventManager.SubscribeTo<DataCollector>(EventManager.Event.OnDataCollect, CollectCustomData);
				
				isAwake = true;
			}
		}
		
		void Start()
		{
			if(!isStarted)
			{
				Awake();
				
				isStarted = true;
			}
		}

        /// <summary>
        /// Numbering happens before the queue check, so a queued task keeps the number from its
        /// arrival, not from when it actually starts.
        /// </summary>
        public void StartLoading(LoadingTask task)
        {
			progressLabel.text = "";
            task.Number = taskCounter++;

            using (var stackTraceSetter = DRASATORRaygun.SetStackTraceInfo("StartLoading(LoadingTask)", "StartLoading(" + task.CallstackPrint() + ")"))
			{
				// A task that already has a stack trace keeps it, so the trace records where it
				// was first requested.
				if(task.stackTrace == null)
				{
					task.stackTrace = DRASATORRaygun.ObtainStackTrace(true);
				}

				if (curTask != null)
				{
					queuedTasks.Enqueue(task); // Start down the road when we're back
					return;
				}
				else
				{
					// Start forces Awake, so the queue and canvas exist even if this runs before
					// Unity has called Start.
					Start(); // Might be too early we want to force this
					// Show leaves alpha at zero; only FadeIn below makes the overlay visible.
					Show(reset: true, refresh: true);
				}

				curTask = task;
				toRotate = task.ToRotate;
				faded = task.IsFaded;

				if (faded)
				{
					FadeIn();
				}

				// Stop background animation
				StopBgConnAnimation();

				// Only Hide clears animationTweener, so a task started from the queue keeps the
				// earlier spin and its own ToRotate image is not animated.
				if (animationTweener == null)
				{
					StartAnimation(toRotate);
				}

				// Starts the first job here; the coroutine starts each later one when Active drops
				// to zero.
				curTask.StartNextJob();

				// Wait for the task to complete
				StartCoroutine(WaitForTaskComplete());
			}
        }

		public bool IsLoading()
		{
			return gameObject.activeInHierarchy;
		}

		/// <summary>
		/// The parameters are ignored; Show just activates the overlay at alpha zero and reports no
		/// show duration.
		/// </summary>
		public float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens = null)
		{
			gameObject.SetActive(true);
			canvas.DOKill();
			canvas.alpha = 0;
			return 0;
		}

		/// <summary>
		/// Returns how long the overlay takes to disappear: 0 when it is deactivated at once,
		/// TIME_FADE when it fades out.
		/// </summary>
		public float Hide(bool immediately)
		{
			Start();

			curTask = null;
			if (animationTweener != null)
			{
				animationTweener.Kill(true);
				animationTweener = null;
			}

			StopAllCoroutines();

			if (progressLabel != null)
			{
				progressLabel.gameObject.SetActive(false);
			}

			// Rechecks server connections through StartNextFrame, because StartBgConnAnimation
			// does nothing while the overlay is still active.
			this.StartNextFrame(OnServerConnOpened);

			// At alpha zero, as with unfaded tasks, there is nothing to fade, so the overlay is
			// deactivated straight away.
			if (immediately || Mathf.Approximately(canvas.alpha, 0.0f))
			{
				gameObject.SetActive(false);
				return 0.0f;
			}
			else
			{
				FadeOutHide();
				return TIME_FADE;
			}
		}

		/// <summary>
		/// Writes the current task's trace, queue history, step position, per-step timings, status
		/// and carried values into an error report; it writes nothing when no task is running.
		/// </summary>
		public void CollectCustomData(MonoBehaviour caller, DataCollector data)
        {
            if (curTask != null)
            {
                using (data.Prefix("Task"))
				{
					data["StartedFrom"] = curTask.stackTrace;
					if (curTask.queueHistory != null)
					{
						data["QueueHistory"] = "[\n" + curTask.queueHistory + "\n]";
					}

					data["FailedFrom"] = curTask.errorStackTrace;
					data["ActiveTask"] = curTask.Id;
					data["StepCount"] = curTask.Count;
					data["StepPosition"] = curTask.Cursor;
					data["StepActive"] = curTask[curTask.Cursor].Id;

					LoadingCarry carry;
					using (data.Prefix("Steps"))
					{
						AddTaskTimestampsDictionary(data);

						// Marks every step that has no start timestamp as Pending, with index
						// Count standing for OnComplete; for example, Count 3 with one timestamp
						// gives steps 1 and 2 plus 3 OnComplete.
						for (int i = curTask.GetJobTimestamps().Count; i <= curTask.Count; i++)
						{
							data[string.Format("{0} {1}", i, i < curTask.Count? curTask[i].Id : "OnComplete")] = "Pending";
						}
					}
						
					data["Status"] = curTask.GetStatus();
					
					// Carry dump
					carry = curTask.GetCarry();

					using (data.Prefix("Carry"))
					{
						var keys = carry.GetKeys();

						foreach(var key in keys)
						{
							var value = carry.GetValue<object>(key);

							using(data.Prefix(key))
							{
								if(value == null)
								{
									data["Type"] = "null";
								}
								else
								{
									data["Type"] = value.GetType().Name;
									// Attempt to grab the count
									if(value is ICollection)
									{
										data["Value.Count"] = ((ICollection)value).Count;
									}
									else
									{
										data["Value"] = value.ToString();
									}
								}
							}
						}
					}
				}
            }
        }

		void OnServerConnClosed(MonoBehaviour mono, object amountLeft)
		{
			if (bgLoadingIcon != null)
			{
				// amountLeft is the number of connections still open; the icon stops only when
				// none remain.
				if ((int)amountLeft < 1)
				{
					StopBgConnAnimation();
				}
			}
		}

		void OnServerConnOpened()
		{
			// Used after Hide, when no event is at hand, to ask the server for the current
			// connection state.
			OnServerConnOpened(Server.HasActiveConnections() ? 1 : 0);
		}

		void OnServerConnOpened(MonoBehaviour mono, object amountNow)
		{
			OnServerConnOpened((int)amountNow);
		}

		void OnServerConnOpened(int amountNow)
		{
			if (amountNow > 0) // Gets called after one is added to list already.
			{
				StartBgConnAnimation();
			}
		}

		void StartBgConnAnimation()
		{
			// Spins only while the overlay is inactive and no spin already runs, so it never runs
			// beside the main spinner or twice at once.
			if (bgLoadingIcon != null && bgConnTweener == null && !IsLoading())
			{
				bgLoadingIcon.gameObject.SetActive(true);
				bgConnTweener = AnimationUtils.StartRotateAnimation(bgLoadingIcon.rectTransform, 0.5f, Ease.Linear);
			}
		}

		void StopBgConnAnimation()
		{
			if (bgConnTweener != null)
			{
				bgConnTweener.Kill();
				bgConnTweener = null;
			}

			if (bgLoadingIcon != null)
			{
				bgLoadingIcon.gameObject.SetActive(false);
			}
		}

		void StartLoading(MonoBehaviour source, LoadingTask task)
		{
			if (task.ToRotate == null)
			{
				// Tasks raised through the event without an image to rotate spin the menu logo
				// instead.
				task.ToRotate = Menu.GetLogo();
			}
			StartLoading(task);
		}

        void OnSavedEventReceived(MonoBehaviour mono, object savedObj)
        {
            string savedStr = LanguageManager.Instance.GetTextValue("loading.saved");
            TriggerText(savedStr);
        }

        /// <summary>
        /// The label fades in over 0.75s, TriggerTextHide fades it out over 0.5s, and
        /// ResetProgressLabel then hides it.
        /// </summary>
        void TriggerText(string text)
        {
            progressLabel.gameObject.SetActive(true);
            progressLabel.color = progressLabel.color.WithAlpha(0f);
            progressLabel.SetTextSafe(text);

            progressLabel.
            DOColorAlpha(1f, 0.75f).
            SetEase(Ease.OutCubic).
            OnComplete(TriggerTextHide).
            Play();
        }

        void TriggerTextHide()
        {
            progressLabel.
            DOColorAlpha(0f, 0.5f).
            SetEase(Ease.InCirc).
            OnComplete(ResetProgressLabel).
            Play();
        }

        void ResetProgressLabel()
        {
            progressLabel.gameObject.SetActive(false);
            // Alpha goes back to 1 because WaitForTaskComplete writes progress text without
            // touching the label's alpha.
            progressLabel.color = progressLabel.color.WithAlpha(1f);
        }

		void FadeIn()
		{
			GetComponent<CanvasGroup>().DOFade(1, TIME_FADE).SetEase(Ease.OutQuart);
		}

		void FadeOutHide()
		{
			// The overlay is deactivated only when the fade ends, so IsLoading stays true for the
			// whole fade.
			GetComponent<CanvasGroup>().DOFade(0, TIME_FADE).SetEase(Ease.OutQuart).OnComplete(()=>this.gameObject.SetActive(false));
		}

		void StartAnimation(Image img)
		{
			if (img != null)
			{
				animationTweener = AnimationUtils.StartRotateAnimation(img.rectTransform, TIME_PER_ROTATION, Ease.InCubic);
			}
		}

		/// <summary>
		/// Each pass either starts the next job when none is active, without yielding, so several
		/// instantly finishing jobs can start in one frame, or updates progress, checks the warning
		/// and timeout, and waits a frame.
		/// </summary>
		IEnumerator WaitForTaskComplete()
		{
			bool hasYielded = false;
			while (curTask != null && !curTask.IsTaskComplete() && !curTask.HasTaskFailed())
			{
				if(curTask.Active == 0)
				{
					curTask.StartNextJob();
				}
				else
				{
					float progressFrac = GetProgress();
					if (progressLabel != null)
					{
						progressLabel.gameObject.SetActive(true);
						progressLabel.text = string.Format("{0:0.}%", progressFrac*100);
					}
					double curDur = curTask.GetCurJobDuration();
 			        // Time since the first job of the task started, so a warning also fires when
 			        // many short jobs add up to a long task.
 			        double totalDur = DateTimeOffset.UtcNow.Subtract(curTask.GetJobTimestamps().First()).TotalSeconds;

					// Needs to be first to not fail above timeouts
					if (!curTask.Warned && (curDur >= TASK_WARNING_DURATION || totalDur >= TASK_WARNING_DURATION))
					{
						// If we're not connected, we don't want to log it.
						if (Server.IsReady())
						{
							string msg = GetTaskTimestampsString();
							Debug.LogWarningFormat(msg);
							DRASATORRaygun.LogErrorToRaygunGrouped("TaskSlow: " + curTask.Id, "TaskSlow {0} Job={1}/{2}", curTask.Id, curTask.Cursor, curTask.Count);
							Logger.LogError("TaskSlow", msg, LogType.Warning);
							curTask.Warned = true;
						}
					}

					// For example, a job with no timeout of its own that has run for 60 seconds is
					// failed and the task is marked as timed out.
					var curTimeout = curTask.GetCurJobTimeout() ?? TIMEOUT_DEFAULT;

					// Then we want to check if we're above the timeouts
					if (curDur >= curTimeout)
					{
                        string msg = GetTaskTimestampsString();
                        curTask.MarkJobFailed(-1);
						curTask.MarkTimeout();
						DRASATORRaygun.LogErrorToRaygunGrouped("TaskTimeout: " + curTask.Id, "TaskTimeout {0} Job={1}/{2}", curTask.Id, curTask.Cursor, curTask.Count);
						Debug.LogWarningFormat("TaskTimeout: " + curTask.Id, "TaskTimeout {0} Job={1}/{2}", curTask.Id, curTask.Cursor, curTask.Count);
						// Log the error (but don't raise the error)
						Logger.LogError("TaskTimeout", GetTaskTimestampsString(), LogType.Log, bypassSpamFilter: true);
					}

					hasYielded = true;

					// Wait for the next frame to update
					yield return null;
				}
			}

			// After a failure, the completion callback is held back until jobs still working have
			// stopped.
			if (curTask.HasTaskFailed() && curTask.StillWorking())
			{
				Debug.Log("Task Failed waiting for parallel tasks to terminate.");
				while(curTask.StillWorking())
				{
					hasYielded = true;
					yield return null;
				}
				Debug.Log("Task Failed parallel tasks completed, moving on.");
			}

			if (curTask != null)
			{
				// An exception from the callback is sent as a report and swallowed, so the queue
				// still moves on.
				try
				{
					curTask.InvokeOnComplete();
				}
				catch (Exception e)
				{
					DRASATORRaygun.SendRaygun(e);
				}
			}

			// Counted before the next task starts, so GetProgress gives the finished task its full
			// share.
			completedThisRun++;

			// Post task logic (All jobs complete)
			if (!curTask.Timeout)
			{
				if (curTask.Warned || curTask.HasTaskFailed())
				{
					SendErrorToRaygun(curTask);

					// Log the error to the server
					if (curTask.HasTaskFailed())
						Logger.LogError("TaskFailed", GetTaskTimestampsString(), LogType.Log, bypassSpamFilter: true);
					else
						Logger.LogError("TaskSlowComplete", GetTaskTimestampsString(), LogType.Log);
				}
			}

			Debug.LogFormat("Task {0} Done after {1} seconds\n{2}", curTask.Id, DateTimeOffset.UtcNow.Subtract(curTask.GetJobTimestamps().First()).TotalSeconds, GetTaskTimestampsString());

			// Makes sure at least one frame passes before the next task starts or the overlay
			// hides, even when every job finished without waiting.
			if (!hasYielded)
			{
				yield return null;
			}

			if(queuedTasks.Count > 0)
			{
				// Builds a record of the finished task, for example {Task:"A",StackTrace:"...",},
				// and puts it before that task's own history, so the chain reads newest first.
				StringBuilder queueHistory = new StringBuilder();
				queueHistory.Append("{Task:\"");
				queueHistory.Append(curTask.Id);
				queueHistory.Append("\",");
				queueHistory.Append("StackTrace:");
				queueHistory.Append(JsonConvert.ToString(curTask.stackTrace));
				queueHistory.Append(",");
				if(curTask.errorStackTrace != null)
				{
					queueHistory.Append("ErrorStackTrace:");
					queueHistory.Append(JsonConvert.ToString(curTask.errorStackTrace));
					queueHistory.Append(",");
				}
				if (curTask.Timeout)
				{
					queueHistory.Append("WasTimeout:\"true\",");
				}
				queueHistory.Append("},\n");

				if (curTask.queueHistory != null)
				{
					queueHistory.Append(curTask.queueHistory);
				}

				// curTask is cleared first, or StartLoading would queue the dequeued task again
				// instead of starting it.
				curTask = null;
				var dequeuedTask = queuedTasks.Dequeue();
				dequeuedTask.queueHistory = queueHistory.ToString();
				StartLoading(dequeuedTask);
			}
			else
			{
				curTask = null;
				Hide(false);
				completedThisRun = 0;
				yield return null;
			}
		}

		/// <summary>
		/// Builds a message such as "TaskFailed: A - step" or "TaskSlowSuccess: A" and uses it as
		/// the grouping key, so reports with the same task and outcome group together.
		/// </summary>
		void SendErrorToRaygun(LoadingTask task)
		{
			DataCollector data = new DataCollector();
			data.DontLogNextError = true;

			data.MessageBuilder.Append("Task");

			data.AddTag("Task", task.Id);
			data.AddTag("TaskJob", task.Cursor);

			if (task.HasTaskFailed())
			{
				// The task failed. We can't make it a warn it'll just be tossed.
				data.MessageBuilder.Append("Failed");
				data.AddTag("TaskFailed");
			}
			else
			{
				data.AddTag("TaskSlow");
				// Task slow recovery
				data.MessageBuilder.Append("SlowSuccess");
			}

			data.MessageBuilder.Append(": ");
			data.MessageBuilder.Append(curTask.Id);

			if (task.HasTaskFailed())
			{
				data.MessageBuilder.Append(" - ");
				data.MessageBuilder.Append(curTask[curTask.Cursor].Id);
			}

			if (!task.HasTaskFailed())
			{
				// We can't do this if the task failed.
				var timeData = data.Duplicate();

				List<DateTimeOffset> timestamps = task.GetJobTimestamps();
				// Adding 0.5 before the int cast rounds to the nearest second: 4.6s between the
				// first and last job start becomes "5s", sent as a separate timer report.
				int seconds = (int)((timestamps[timestamps.Count - 1] - timestamps[0]).TotalSeconds + 0.5);
				timeData.MessageBuilder.Append(" ");
				timeData.MessageBuilder.Append(seconds);
				timeData.MessageBuilder.Append("s");
				timeData.AddTag("TaskTimer");
				timeData.GroupingKey = timeData.Message;
				DRASATORRaygun.Send(timeData);

				data.AddTag("TaskSlowSuccess");
			}

			data.GroupingKey = data.Message;
			DRASATORRaygun.Send(data);
		}

		/// <summary>
		/// Each task in the run gets an equal share; with 1 completed, 2 queued and the current
		/// task at 0.25, the result is (1 + 0.25) / 4 = 0.3125, shown as 31%.
		/// </summary>
		float GetProgress()
		{
			float remainingTasks = completedThisRun + 1 + queuedTasks.Count;
			float amountPerTask = 1.0f / remainingTasks;
			float curProgress = curTask.GetProgress();
			return (completedThisRun + curProgress) * amountPerTask;
		}

		/// <summary>
		/// Gives a header with the job count and cursor, a line per job before the cursor with its
		/// start offset from the first job and its run time, and a total line once the cursor
		/// reaches Count.
		/// </summary>
		string GetTaskTimestampsString()
		{
			var output = new StringBuilder();
			var timestamps = curTask.GetJobTimestamps();
			var completedTimestamps = curTask.GetJobCompletedTimestamps();

			output.Append(curTask.Id);
			output.Append(": Jobs=");
			output.Append(curTask.Count);
			output.Append(" curIndex=");
			output.Append(curTask.Cursor);
			output.Append("\n");

			for(int i = 0; i < curTask.Cursor; i++)
			{
				// Log each item in the operation...
				output.AppendFormat("{0} {1}: ", i, curTask[i].Id);

				if (i < timestamps.Count)
				{
					// A null completion time means the job has started but not finished, so the
					// time so far is measured up to now.
					if (!completedTimestamps[i].HasValue)
					{
						output.AppendFormat("Started after {0:0.} ms. Still running {1:0.} ms\n", (timestamps[i] - timestamps[0]).TotalMilliseconds, (DateTimeOffset.UtcNow - timestamps[i]).TotalMilliseconds);
					}
					else
				    {
						output.AppendFormat("Started after {0:0.} ms. Completed after {1:0.} ms\n", (timestamps[i] - timestamps[0]).TotalMilliseconds, (completedTimestamps[i].Value - timestamps[i]).TotalMilliseconds);
					}
                }
                else
                {
                    output.AppendFormat("Still not started");
                }
            }

			if(curTask.Cursor == curTask.Count)
			{
				// Complete
				if (curTask.Timeout)
				{
					// Total time runs from the first job's start to the last job's completion.
					output.AppendFormat("{0} Timeout: Total Time {1:0.} ms. Finished {2:0.} ms ago\n", curTask.Count, (completedTimestamps[curTask.Count - 1].Value - timestamps[0]).TotalMilliseconds, (DateTimeOffset.UtcNow - completedTimestamps[curTask.Count - 1].Value).TotalMilliseconds);
				}
				else
				{
					output.AppendFormat("{0} OnComplete: Total Time {1:0.} ms. Completed {2:0.} ms ago\n", curTask.Count, (completedTimestamps[curTask.Count - 1].Value - timestamps[0]).TotalMilliseconds, (DateTimeOffset.UtcNow - completedTimestamps[curTask.Count - 1].Value).TotalMilliseconds);
				}
			}

			return output.ToString();
		}
		
		/// <summary>
		/// Holds the same timings as GetTaskTimestampsString, but as report fields under index and
		/// job id prefixes, adding each job's cleaned uri and request guid.
		/// </summary>
		void AddTaskTimestampsDictionary(DataCollector data)
		{
			// Log each item in the operation...
			var timestamps = curTask.GetJobTimestamps();
			var completedTimestamps = curTask.GetJobCompletedTimestamps();

			for (int i = 0; i < curTask.Cursor; i++)
			{
				using (data.Prefix(i))
				using (data.Prefix(curTask[i].Id))
				{
					if (i < timestamps.Count)
					{
						data["Started"] = string.Format("{0:0.}ms", (timestamps[i] - timestamps[0]).TotalMilliseconds);
                        data["Timestamp"] = timestamps[i].ToString(UnityDebug.TIME_FORMAT);
                        data["Uri"] = curTask.GetCleanedUri(i);
                        
						if (!completedTimestamps[i].HasValue)
						{
							data["Time"] = string.Format("{0:0.}ms", (DateTimeOffset.UtcNow - timestamps[i]).TotalMilliseconds);
							data["Status"] = "InProgress";
						}
						else
						{
							data["Time"] = string.Format("{0:0.}ms", (completedTimestamps[i].Value - timestamps[i]).TotalMilliseconds);
							data["Status"] = "Completed";
                        }

						// The request guid is added as both a field and a tag, so a report can be
						// matched to the request that failed.
						data[Auth2HttpConnection.REQUEST_GUID_HEADER_KEY] = curTask.GetRequestGuid(i);
						data.AddTag(Auth2HttpConnection.REQUEST_GUID_HEADER_KEY, curTask.GetRequestGuid(i));
					}
					else
					{
						data["Status"] = "Pending";
					}
				}
			}

			// Complete
			if(curTask.Cursor >= curTask.Count)
			{
				using (data.Prefix(curTask.Count))
				using (data.Prefix("OnComplete"))
				{
					// The OnComplete stage is timed from the last recorded job start up to now.
					data["Started"] = string.Format("{0:0.}ms", (timestamps[timestamps.Count - 1] - timestamps[0]).TotalMilliseconds);
					data["Time"] = string.Format("{0:0.}ms", (DateTimeOffset.UtcNow - timestamps[timestamps.Count - 1]).TotalMilliseconds);
				}
			}
		}
	}
}
