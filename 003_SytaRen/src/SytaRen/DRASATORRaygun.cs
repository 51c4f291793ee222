/*
 * Reports errors and log messages to Raygun for the session. Awake gives the session a new GUID
 * and, in batch mode, only sets the static DryRun flag, which makes the send paths return early;
 * otherwise it creates the client, hooks Unity's log callbacks and Raygun's stack trace
 * post-processing, and sends a launch message. Every report becomes a RaygunMessage and passes
 * through InternalSendRaygun, which drops spam, lets OnDataCollect subscribers add tags and data,
 * cleans the tags and sends under a lock. A per-thread stack of method-name replacements, pushed
 * by SetStackTraceInfo and popped by disposing its marker, renames matching frames.
 */
using Mindscape.Raygun4Unity;
using Mindscape.Raygun4Unity.Messages;
using Zenject;
using SytaRen.Services;
using SytaRen.Unity;
using System.Collections;
using System.Collections.Generic;
using SytaRen.Utilities.Extensions;
using System;
using System.Linq;
using System.Text;
using SytaRen.Extensions;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace SytaRen
{
	public class DRASATORRaygun : MonoBehaviour
	{


		[Inject]
		public IUnityRunner runner { private get; set; }

		[Inject]
		public EventManager EventManager { private get; set; }

		[Inject]
		public Configuration Configuration { private get; set; }

		public static string SessionGuid { get; set; }
		/// <summary>
		/// When true, the next ForwardedLogError is dropped and the flag cleared; the
		/// LogErrorToRaygun methods set it after sending, and Send sets it when the collector asks
		/// for it.
		/// </summary>
		public bool DontLogNextServerErrorToRaygun { get; set; }

		/// <summary>
		/// LogErrorCount counts every Error and Exception log, suppressed or not; HideLogError is
		/// how many upcoming ones to suppress, decremented as each is skipped.
		/// </summary>
		public int LogErrorCount { get; set; }
		public int HideLogError { get; set; }


		private RaygunClient raygunClient;
		/// <summary>
		/// Keyed by serialized stack trace plus message; the value is how many times that key has
		/// passed IsSpam since the last reset.
		/// </summary>
		private Dictionary<string, int> alreadySentMessages = new Dictionary<string, int>();
		/// <summary>
		/// Message prefix to remaining allowance: a positive value is used up one message at a
		/// time, 0 blocks, and -1 always passes.
		/// </summary>
		private Dictionary<string, int> spamMessageIgnores = new Dictionary<string, int>();
		private bool alreadySending = false;
		private int taskSlowCounter;
		/// <summary>
		/// ThreadStatic gives each thread its own stack; it is created lazily because a field
		/// initializer would run on only one thread.
		/// </summary>
		[ThreadStatic]
		private static Stack<ExtendedStackTraceInfo> _extendedStackTraceInfos;
		public static bool DryRun;
		/// <summary>
		/// Starts far in the past, so the first IsSpam check resets the counters.
		/// </summary>
		private DateTime resetSpamCountersTime = DateTime.FromFileTime(0);
		private int mainThreadId;

		#region LogMessages

		//This method will be registered to catch all log messages for handling uncaught exceptions.
		void Application_logMessageReceived(string condition, string stackTrace, LogType type)
		{
			// Only Error and Exception logs are reported; warnings, asserts and plain logs are
			// ignored.
			if (type == LogType.Exception || type == LogType.Error)
			{
				LogErrorCount++;
				if (HideLogError > 0)
				{
					HideLogError--;
				}
				else
				{
					DataCollector dc = new DataCollector();
					using (dc.Prefix("Log"))
					{
						dc["Type"] = type;
					}
					dc.Message = condition;
					dc.StackTrace = stackTrace;
					Send(dc);
				}
			}
		}

		void Application_logMessageReceivedThreaded(string condition, string stackTrace, LogType type)
		{
			// Main thread messages are handled by Application_logMessageReceived.
			if (System.Threading.Thread.CurrentThread.ManagedThreadId == mainThreadId)
			{
				return;
			}

			if (type == LogType.Exception || type == LogType.Error)
			{
				LogErrorCount++;
				if (HideLogError > 0)
				{
					HideLogError--;
				}
				else
				{
					DataCollector dc = new DataCollector();
					using (dc.Prefix("Log"))
					{
						// Thread data is gathered here on the worker thread, before the send is
						// moved to the main thread.
						dc.AddThreadData();
						dc["Type"] = type;
					}
					dc.Message = condition;
					dc.StackTrace = stackTrace;

					//WARNING, runs on main thread
					runner.RunOnMain(() => {
						Send(dc);
					});
				}
			}
		}

		public void ForwardedLogError(string name, string description, bool nonCritical)
		{
			// Consumes the flag for one call only, so exactly one forwarded error after an
			// explicit log is dropped; ForwardedLogException never checks it.
			if (DontLogNextServerErrorToRaygun)
			{
				DontLogNextServerErrorToRaygun = false;
				return;
			}

			DataCollector dc = new DataCollector();
			dc["Details"] = description;
			dc.Message = name;
			if (nonCritical)
			{
				dc.AddTag("NonCritical");
			}

			Send(dc);
		}

		public void ForwardedLogException(string name, string description)
		{
			DataCollector dc = new DataCollector();
			dc["Details"] = description;
			dc.Message = name;

			Send(dc);
		}



		//This is the custom methods for sending log messages.
		public void SendRaygun(string condition, bool nonCritical = false)
		{
			if (DryRun)
			{
				return;
			}
			List<string> tags = new List<string>();
			if (nonCritical)
			{
				tags.Add("NonCritical");
			}

			RaygunMessage message = raygunClient.BuildMessage(condition, StackTraceUtility.ExtractStackTrace(), tags, null);
			InternalSendRaygun(message);
		}

		public void SendRaygun(Exception e)
		{
			if (DryRun)
			{
				return;
			}

			InternalSendRaygun(raygunClient.BuildMessage(e, null, null));
		}

		void InternalSendRaygun(RaygunMessage raygunMessage)
		{
			if (DryRun)
			{
				return;
			}

			alreadySending = true;
			try
			{
				if (IsSpam(raygunMessage))
				{
					UnityEngine.Debug.LogWarning("Raygun Spam Detected");
					return;
				}

				// Defaults are filled in so the DataCollector below and the tag cleanup always
				// have collections to write into.
				raygunMessage.Details.UserCustomData = raygunMessage.Details.UserCustomData ?? new SortedDictionary<string, string>();
				raygunMessage.Details.Tags = raygunMessage.Details.Tags ?? new List<string>();
				// Failures while subscribers add data through OnDataCollect are swallowed so the
				// report is still sent.
				try
				{
					DataCollector dc = new DataCollector(raygunMessage.Details.UserCustomData, raygunMessage.Details.Tags);
					dc.AddTag("Session", SessionGuid);
					dc.AddTag("Client");
					dc.AddTag(raygunMessage.Details.GroupingKey);
					EventManager.TriggerEvent(global::EventManager.Event.OnDataCollect, null, dc);
				}
				catch
				{
				}

				// Tags are cleaned and sorted only when they are a List<string>; other list types
				// are sent as they are.
				List<string> tagList = raygunMessage.Details.Tags as List<string>;
				if (tagList != null)
				{
					RemoveEmpty(tagList);
					tagList.Sort();
				}

				// The prefix is added after IsSpam, so the spam prefixes and duplicate keys see
				// the message without it.
				raygunMessage.Details.Error.Message = "[CLIENT] " + raygunMessage.Details.Error.Message;

				lock (raygunClient)	//Having multiple errors with multiple threads wasn't cool
				{
					raygunClient.Send(raygunMessage);
				}
			}
			finally
			{
				alreadySending = false;
			}
		}

		private void RemoveEmpty(List<string> tagList)
		{
			// Removes blank tags by swapping each with the last entry and dropping the end, which
			// reorders the list; the caller sorts afterwards, and i is not advanced so the
			// swapped-in tag is checked too.
			for (int i = 0; i < tagList.Count; )
			{
				if (string.IsNullOrWhiteSpace(tagList[i]))
				{
					tagList.Swap(i, tagList.Count - 1);
					tagList.RemoveAt(tagList.Count - 1);
				}
				else
				{
					i++;
				}
			}
		}

		private bool IsSpam(RaygunMessage raygunMessage)
		{
			// Counters reset lazily, only when a message is checked after the one-day window set
			// in ResetSpamCounters.
			if (DateTime.UtcNow > resetSpamCountersTime)
			{
				ResetSpamCounters();
			}

			string nameToCheck = raygunMessage.Details.Error.Message;
			// A message matching a listed prefix is decided here alone and never counted in
			// alreadySentMessages; the first matching prefix wins.
			foreach (var spamMessageIgnore in spamMessageIgnores)
			{
				if (nameToCheck.StartsWith(spamMessageIgnore.Key))
				{
					if (spamMessageIgnore.Value > 0)
					{
						spamMessageIgnores[spamMessageIgnore.Key] = spamMessageIgnore.Value - 1;
						return false;
					}
					else
					{
						return spamMessageIgnore.Value == 0;
					}
				}
			}


			// The key is taken before any Duplicate prefix is added, so repeats of one error share
			// a key. Count 0 sends unchanged, 1 to 4 send marked with Duplicate and Duplicate1 to
			// Duplicate4 tags, 4 also adds DuplicateSpam, and 5 or more is dropped: at most five
			// reports per key per window.
			nameToCheck = SimpleJson.SerializeObject(raygunMessage.Details.Error.StackTrace) + "--" + raygunMessage.Details.Error.Message;
			int count = Extensions.CollectionExtensions.GetValueOrDefault(alreadySentMessages, nameToCheck);
			if (count < 5)
			{
				if (count > 0)
				{
					raygunMessage.Details.Error.Message = "Duplicate: " + raygunMessage.Details.Error.Message;
					if (string.IsNullOrWhiteSpace(raygunMessage.Details.GroupingKey))
					{
						// With no grouping key the prefixed message becomes the key, so the
						// duplicate's key differs from the first report's.
						raygunMessage.Details.GroupingKey = raygunMessage.Details.Error.Message;
					}
					else
					{
						raygunMessage.Details.GroupingKey = "Duplicate: " + raygunMessage.Details.GroupingKey;
					}
					raygunMessage.Details.Tags = raygunMessage.Details.Tags ?? new List<string>();
					raygunMessage.Details.Tags.Add("Duplicate");
					raygunMessage.Details.Tags.Add("Duplicate" + count);
					if (count == 4)
					{
						raygunMessage.Details.Tags.Add("DuplicateSpam");
					}
				}
				count++;
				alreadySentMessages[nameToCheck] = count;
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Returned by SetStackTraceInfo for a using block, so disposing it pops the entry that
		/// call pushed; markers must be disposed in reverse order of creation on the same thread.
		/// </summary>
		public struct ExtendedStackTraceMarker : IDisposable
		{
			public void Dispose()
			{
				PopExtendedStackTraceInfo();
			}
		}

		public struct ExtendedStackTraceInfo
		{
			public string method;
			public string replacement;
		}

		public static ExtendedStackTraceMarker SetStackTraceInfo(string method, string replacement)
		{
			if (_extendedStackTraceInfos == null)
			{
				_extendedStackTraceInfos = new Stack<ExtendedStackTraceInfo>(100);
			}
			_extendedStackTraceInfos.Push(new ExtendedStackTraceInfo() { method = method, replacement = replacement });
			return default(ExtendedStackTraceMarker);
		}

		private static void PopExtendedStackTraceInfo()
		{
			if (_extendedStackTraceInfos == null || _extendedStackTraceInfos.Count == 0)
			{
				Debug.LogError("Unbalanced PopExtendedStackTraceInfo");
				return;
			}
			_extendedStackTraceInfos.Pop();
		}

		void ProcessStackTrace(List<RaygunErrorStackTraceLineMessage> stackTrace, bool isException)
		{
			if (stackTrace.Count == 0)
			{
				return;
			}

			if (_extendedStackTraceInfos != null && _extendedStackTraceInfos.Count > 0)
			{
				// Stack.ToArray yields the latest push first, so walking j downward applies
				// markers oldest first; pushing A then B gives [B, A] and A is handled first.
				ExtendedStackTraceInfo[] reversedES = _extendedStackTraceInfos.ToArray();
				int tempTop = stackTrace.Count;
				for (int j = reversedES.Length - 1; j >= 0; j--)
				{
					ExtendedStackTraceInfo es = reversedES[j];
					bool hasMatch = false;
					// Each marker is searched from tempTop-1 toward index 0, so a newer marker
					// must match at a lower index than the previous match.
					for (int i = tempTop - 1; i >= 0; i--)
					{
						if (stackTrace[i].MethodName == es.method)
						{
							tempTop = i;
							// Clamped to 1 so the next search can still reach index 0 and the
							// failure message's tempTop-1 index stays valid.
							if (tempTop == 0)
							{
								tempTop = 1;
							}

							stackTrace[i].MethodName = es.replacement;
							hasMatch = true;
							break;
						}
					}

					if (!hasMatch)
					{
						Debug.LogFormat("Failed to match {0}->{1} in call stack. Expected above index {2} \"{3}.{4}\"n\nCallStack:\n{5}\n\nPreviousMatches:\n{6}",
							es.method, es.replacement, tempTop - 1, stackTrace[tempTop - 1].ClassName ?? "(unknown class)", stackTrace[tempTop - 1].MethodName ?? "(unknown method)",
							stackTrace.BuildString(slm => slm.ToStringReflect(), "\n"),
							stackTrace.Take(j).BuildString(esti => esti.MethodName, ","));
					}
				}
			}

			if (!isException)
			{
				// Since the last entry is not this class, the loop below is sure to stop inside
				// the list.
				if (!string.Equals(stackTrace[stackTrace.Count - 1].ClassName, "DRASATORRaygun"))
				{
					int countDownTop = 0;
					while (stackTrace[countDownTop].ClassName == "DRASATORRaygun")
					{
						countDownTop++;
					}

					// Keeps one leading frame of this class and drops the rest; with three such
					// frames the first two are removed.
					if (countDownTop > 1)
					{
						stackTrace.RemoveRange(0, countDownTop - 1);
					}
				}
			}
		}

		public void LogErrorToRaygun(string groupingKey, IDictionary customData, string condition, params object[] args)
		{
			if (DryRun)
			{
				return;
			}

			RaygunMessage raygunMessage = raygunClient.BuildMessage(string.Format(condition, args), StackTraceUtility.ExtractStackTrace(), null, customData);
			raygunMessage.Details.GroupingKey = groupingKey;
			InternalSendRaygun(raygunMessage);
			DontLogNextServerErrorToRaygun = true;
		}

		public void LogErrorToRaygun(string condition, params object[] args)
		{
			if (DryRun)
			{
				return;
			}

			InternalSendRaygun(raygunClient.BuildMessage(string.Format(condition, args), StackTraceUtility.ExtractStackTrace(), null, null));
			DontLogNextServerErrorToRaygun = true;
		}

		public void LogErrorToRaygun(Exception e, DataCollector data)
		{
			if (DryRun)
			{
				return;
			}

			InternalSendRaygun(raygunClient.BuildMessage(e, data.Tags, data.CustomData));
			DontLogNextServerErrorToRaygun = true;
		}

		public void LogErrorToRaygunGrouped(string groupingKey, string condition, params object[] args)
		{
			if (DryRun)
			{
				return;
			}

			RaygunMessage raygunMessage = raygunClient.BuildMessage(string.Format(condition, args), StackTraceUtility.ExtractStackTrace(), null, null);
			raygunMessage.Details.GroupingKey = groupingKey;
			InternalSendRaygun(raygunMessage);
			DontLogNextServerErrorToRaygun = true;
		}
		#endregion

		void Awake()
		{
			// The server connection sends the session guid as a header in batch mode too.
			SessionGuid = Guid.NewGuid().ToString();
			if (Application.isBatchMode)
			{
				Debug.Log("DRASATORRaygun - Batch Mode detected, switching to dry run!");
				// DryRun is set before the client exists and before the log hooks are registered,
				// so in batch mode nothing is sent.
				DryRun = true;
				return;
			}

			runner = runner;

			raygunClient = new RaygunClient(Configuration.RAYGUN_API_KEY);
			raygunClient.ApplicationVersion = Configuration.VERSION;
			RaygunErrorMessage.OnPostProcessStackTrace += ProcessStackTrace;
			// Recorded so the threaded log handler can tell main-thread messages apart.
			mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			Application.logMessageReceived += this.Application_logMessageReceived;
			Application.logMessageReceivedThreaded += this.Application_logMessageReceivedThreaded;

			// Counters are filled before the first send, which goes out tagged NonCritical.
			ResetSpamCounters();
			SendRaygun("SytaRen Launched", true);
		}

		private void ResetSpamCounters()
		{
			resetSpamCountersTime = DateTime.UtcNow.AddDays(1);

			alreadySentMessages.Clear();
			spamMessageIgnores.Clear();
			spamMessageIgnores.Add("SessionComplete", -1);
			// The trailing space means only that word followed by a space matches, so TaskSlow
			// does not also catch TaskSlowComplete.
			spamMessageIgnores.Add("TaskSlow ", 10);
			spamMessageIgnores.Add("TaskSlowComplete ", 10);
			spamMessageIgnores.Add("TaskTimeout ", 10);
			spamMessageIgnores.Add("TaskSlowFailed ", 10);
			spamMessageIgnores.Add("TaskFailed ", 10);
		}

		//Hide Obtain -> Obtains stack for this stack trace, including Self -> Obtain -> (non-obtains, to return)
		//		If hide obtain is false then it will return the callstack including self and obtain and whatever else is inside of it.
		public string ObtainStackTrace(bool hideObtain = true)
		{
			if (DryRun)
			{
				return StackTraceUtility.ExtractStackTrace();
			}

			RaygunMessage raygunMessage = raygunClient.BuildMessage("", StackTraceUtility.ExtractStackTrace(), null, null);
			StringBuilder sb = new StringBuilder();
			// With hideObtain, frames up to and including the first ObtainStackTrace frame are
			// skipped; if that frame is never found, hideObtain stays true and the whole trace is
			// written below.
			foreach (var sl in raygunMessage.Details.Error.StackTrace)
			{
				if (hideObtain)
				{
					if (sl.ClassName == "SytaRen.DRASATORRaygun" && sl.MethodName == "ObtainStackTrace")
					{
						hideObtain = false;
					}
				}
				else
				{
					StackLineToStringBuilder(sl, sb);
				}
			}
			if (hideObtain)
			{
				raygunMessage.Details.Error.StackTrace.ForEach(sl => StackLineToStringBuilder(sl, sb));
			}

			if (sb.Length > 0)
			{
				// Drops the newline added after the last frame.
				sb.Length -= 1;
			}
			return sb.ToString();
		}

		private void StackLineToStringBuilder(RaygunErrorStackTraceLineMessage sl, StringBuilder sb)
		{
			// Writes one frame as Class.Method in File:Line, omitting null parts and a zero line
			// number.
			if (sl.ClassName != null)
			{
				sb.Append(sl.ClassName);
				sb.Append(".");
			}
			if (sl.MethodName != null)
			{
				sb.Append(sl.MethodName);
			}
			if (sl.FileName != null)
			{
				sb.Append(" in ");
				sb.Append(sl.FileName);
			}
			if (sl.LineNumber != 0)
			{
				sb.Append(":");
				sb.Append(sl.LineNumber);
			}
			sb.Append("\n");
		}

		public void Send(DataCollector dc)
		{
			if (DryRun)
			{
				return;
			}

			RaygunMessage raygunMessage;
			// An exception carries its own stack trace; otherwise the collector's trace is used,
			// or the current one if it has none.
			if (dc.Exception != null)
			{
				raygunMessage = raygunClient.BuildMessage(dc.Exception, dc.Tags, dc.CustomData);
			}
			else
			{
				raygunMessage = raygunClient.BuildMessage(dc.Message, dc.StackTrace ?? StackTraceUtility.ExtractStackTrace(), dc.Tags, dc.CustomData);
			}

			raygunMessage.Details.GroupingKey = dc.GroupingKey;
			InternalSendRaygun(raygunMessage);
			if (dc.DontLogNextError)
			{
				DontLogNextServerErrorToRaygun = true;
			}
		}
	}
}
