/*
 * Runs a list of named jobs in order, each usually returning an HttpRequest that is kept for
 * progress, request-GUID and URL reporting. Callers add jobs, call StartNextJob, and each job
 * reports back through MarkJobSuccess, MarkJobComplete or MarkJobFailed; success of the cursor job
 * starts the next one, while failure halts the queue. Parallel jobs that directly follow a job are
 * started in the same pass and receive their own index. Per-job start and end times, GUIDs and
 * URIs sit in lists indexed by job position, and InvokeOnComplete hands the shared LoadingCarry
 * and a success flag to the callback.
 */
using System;
using System.Collections.Generic;
using SytaRen.Web;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using SytaRen.Loading;
using System.Net;
using SytaRen.Utilities.Extensions;
using System.Text;

namespace SytaRen.Loading
{
    public class LoadingTask
    {
        private bool hasFailed;
        
        private List<Job> jobs;
        private List<string> requests;
        private List<Uri> uris;
        /// <summary>
        /// Cursor into jobs: -1 until the first start, then the lowest job not yet known to be
        /// complete; IsTaskComplete and StillWorking move it forward past completed entries.
        /// </summary>
        private int index;
        private System.Action<LoadingCarry, bool> onComplete = null;
        /// <summary>
        /// Start and end times per started job; a slot is added to both lists together, and a null
        /// end time marks a job still running.
        /// </summary>
        private List<DateTimeOffset> jobsStarted = new List<DateTimeOffset>();
        private List<DateTimeOffset?> jobsCompleted = new List<DateTimeOffset?>();
        private LoadingCarry carry;

        [Inject]
        public IServerAPI Server { get; set; }

        [Inject]
        public IErrorLogger Logger { private get; set; }
        [Inject]
        public DRASATORRaygun DRASATORRaygun { get; set; }

        /// <summary>
        /// This is the exception info of last exception, if any
        /// </summary>
        public string stackTrace { get; set; }
        /// <summary>
        /// This is the stack trace for wherever the last exception was thrown.
        /// </summary>
        public string errorStackTrace { get; set; }
        public string queueHistory { get; set; }

        public long Number { get; set; }
        public int Count { get { return jobs.Count; } }
        public int Cursor { get { return index; } }
        public int Active { get { return jobsStarted.Count - index; } }
        public string Id { get; private set; }
        public bool IsFaded { get; set; }
        public Image ToRotate { get; set; }
        public bool Warned { get; set; }
        public bool Timeout { get; private set; }
        /// <summary>
        /// Request returned by the most recently started job; GetProgress reads its Status to fill
        /// in the current job's share.
        /// </summary>
        SytaRen.Web.HttpRequest curReporter = null;

        /// <summary>
        /// Zenject factory that creates a task from its id string.
        /// </summary>
        public class Factory : PlaceholderFactory<string, LoadingTask>
        {
        }

        /// <summary>
        /// Run starts a sequential job; RunParallel is used instead for Parallel jobs and is given
        /// the job's own index, which it must pass to the MarkJob methods when it finishes.
        /// </summary>
        public struct Job
        {
            public string Id { get; set; }
            public float? Timeout { get; set; }
            public bool Parallel { get; set; }
            public System.Func<LoadingTask, HttpRequest> Run { get; set; }
            public System.Func<LoadingTask, int, HttpRequest> RunParallel { get; set; }
        }

        public LoadingTask(string id)
        {
            hasFailed = false;

            index = -1;
            jobs = new List<Job>();
            carry = new LoadingCarry();
            requests = new List<string>();
            uris = new List<Uri>();
            Timeout = false;
            Id = id;
        }

        /// <summary>
        /// Out-of-range positions yield a default Job, with null delegates and no timeout, rather
        /// than throwing.
        /// </summary>
        public Job this[int index]
        {
            get
            {
                if (index >= 0 && index < jobs.Count)
                {
                    return jobs[index];
                }
                return new Job();
            }
        }

        public LoadingTask AddJob(Job job)
        {
            jobs.Add(job);
            return this;
        }

        /// <summary>
        /// The wrapped action returns no request, so StartNextJob records an empty GUID and the
        /// placeholder URI for this job.
        /// </summary>
        public LoadingTask AddJob(string id, Action<LoadingTask> job, float? timeout = null)
        {
            return AddJob(new Job() { Id = id, Run = t => { job(t); return null; }, Timeout = timeout });
        }

        public LoadingTask AddJob(string id, Func<LoadingTask, HttpRequest> job, float? timeout = null)
        {
            return AddJob(new Job() { Id = id, Run = t => job(t), Timeout = timeout });
        }

        public LoadingTask AddConditionalJob(string id, Predicate<LoadingTask> predicate, Action<LoadingTask> job)
        {
            return AddConditionalJob(id, predicate, t => { job(t); return null; });
        }
        public LoadingTask AddConditionalJob(string id, string requiredCarry, Action<LoadingTask> job)
        {
            return AddConditionalJob(id, requiredCarry, t => { job(t); return null; });
        }

        public LoadingTask AddJob(string id, Func<LoadingTask, HttpRequest> job)
        {
            jobs.Add(new Job() { Id = id, Run = job });
            return this;
        }

        /// <summary>
        /// A parallel job only runs if it directly follows another job; StartNextJob launches it
        /// together with the preceding non-parallel job.
        /// </summary>
        public LoadingTask AddParallelJob(string id, Func<LoadingTask, int, HttpRequest> job)
        {
            jobs.Add(new Job() { Id = id, Parallel = true, RunParallel = job });
            return this;
        }

        /// <summary>
        /// When the predicate fails, or there is no job, the step is marked successful at once and
        /// a fresh HttpRequest is returned so progress reporting still has a non-null reporter.
        /// </summary>
        public LoadingTask AddConditionalJob(string id, Predicate<LoadingTask> predicate, Func<LoadingTask, HttpRequest> job)
        {
            AddJob(id, t => {
                if(predicate(t))
                {
                    if (job != null)
                    {
                        return job(t);
                    }
                    else
                        t.MarkJobSuccess();
                }
                else
                {
                    t.MarkJobSuccess();
                }
                return new HttpRequest();
            });
            return this;
        }
        public LoadingTask AddConditionalJob(string id, string requiredCarry, Func<LoadingTask, HttpRequest> progressJob)
        {
            // The step runs only if an earlier job stored a carry value under requiredCarry;
            // otherwise it is skipped as a success.
            return AddConditionalJob(id, t=> t.GetCarry().ContainsKey(requiredCarry), progressJob);
        }

        public LoadingTask SetOnComplete(Action<LoadingCarry, bool> onComplete)
        {
            this.onComplete = onComplete;
            return this;
        }
        
        public LoadingCarry GetCarry()
        {
            return carry;
        }

        /// <summary>
        /// Records the finish of job idx (-1 meaning the cursor job) and only tries to start the
        /// next one if it is the cursor job; a parallel job finishing first just records its time,
        /// and the advance happens once the cursor reaches it.
        /// </summary>
        public void MarkJobSuccess(int idx = -1)
        {
            if(idx == -1)
            {
                idx = index;
            }
            jobsCompleted[idx] = DateTimeOffset.UtcNow;
            if (idx == index)
            {
                StartNextJob();
            }
        }

        public void MarkJobSuccess<T>(string key, T t, int idx=-1)
        {
            MarkJobComplete(key, t, true, idx);
        }

        public void MarkJobComplete(bool isSuccess, int idx = -1)
        {
            if(isSuccess)
            {
                MarkJobSuccess(idx);
            } else
            {
                MarkJobFailed(idx);
            }
        }

        public void MarkJobComplete<T>(string key, T t, bool isSuccess, int idx = -1)
        {
            // The value is stored before completion is reported, so a next job started by the
            // success path can already read it.
            carry.SetValue(key, t);
            MarkJobComplete(isSuccess, idx);
        }

        /// <summary>
        /// Only HttpStatusCode.OK counts as success; any other status, including other 2xx codes,
        /// fails the job.
        /// </summary>
        public void MarkJobComplete(HttpStatusCode http, int idx = -1)
        {
            MarkJobComplete(http == HttpStatusCode.OK, idx);
        }

        public void MarkJobComplete<T>(string key, T t, HttpStatusCode http, int idx = -1)
        {
            carry.SetValue(key, t);
            MarkJobComplete(http, idx);
        }

        /// <summary>
        /// Stamps the job as finished and sets the failure flag but does not start another job, so
        /// the queue stops here; out-of-range indexes are only logged.
        /// </summary>
        public void MarkJobFailed(int idx = -1)
        {
            errorStackTrace = DRASATORRaygun.ObtainStackTrace(true);
            if (idx == -1)
            {
                idx = index;
            }
            if(idx >= 0 && idx < jobsCompleted.Count)
            {
                jobsCompleted[idx] = DateTimeOffset.UtcNow;
                hasFailed = true;
            }
            else
            {
                Debug.Log("Out of bounds.");
            }
        }

        /// <summary>
        /// well start the next job, if we are allowed by the limitations
        /// </summary>
        public void StartNextJob()
        {
            // Guards against nested calls, for example from a job that reports success
            // synchronously inside Run; such a nested call returns without starting anything.
            if (_alreadyStartingJob) return;
            _alreadyStartingJob = true;
            try
            {
                if (IsTaskComplete())
                {
                    return;
                }

                // A started job at or after the cursor is still running, so nothing new begins
                // until it completes.
                if (index >= 0 && index < jobsStarted.Count)
                {
                    return;
                }
                // The next job's position equals the number already started, e.g. with 3 started
                // the job at index 3 runs.
                index = jobsStarted.Count;
                jobsStarted.Add(DateTimeOffset.UtcNow);
                jobsCompleted.Add(null);
                using (DRASATORRaygun.SetStackTraceInfo("StartNextJob()", $"StartNextJob()->{jobs[index].Id}")) //build stack trace
                {
                    try
                    {
                        curReporter = jobs[index].Run(this);
                        // GUID and URI are recorded per job even when Run returns no request,
                        // using an empty GUID and a placeholder URI, so these lists stay aligned
                        // with job positions.
                        requests.Add(curReporter?.Web?.GetRequestHeader(Auth2HttpConnection.REQUEST_GUID_HEADER_KEY) ?? "");
                        uris.Add(curReporter?.Web?.uri ?? new Uri("http://sytaren.example/no_url"));
                        // Launches every Parallel job directly after the current one in the same
                        // pass while the cursor stays on the first job.
                        for (int i = index + 1; i < jobs.Count && jobs[i].Parallel; i++)
                        {
                            jobsStarted.Add(DateTimeOffset.UtcNow);
                            jobsCompleted.Add(null);
                            curReporter = jobs[i].RunParallel(this, i);
                            requests.Add(curReporter?.Web?.GetRequestHeader(Auth2HttpConnection.REQUEST_GUID_HEADER_KEY) ?? "");
                            uris.Add(curReporter?.Web?.uri ?? new Uri("http://sytaren.example/no_url"));
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception marks the cursor job failed, which stops the queue.
                        MarkJobFailed();
                        Logger.LogException(e);
                    }
                }
            }
            finally
            {
                _alreadyStartingJob = false;
            }
        }

        private bool _alreadyStartingJob = false;

        /// <summary>
        /// Moves the cursor past every job with a completion time, so calling it changes Cursor;
        /// e.g. with 3 jobs and slots 0 and 1 completed, the cursor moves to 2 and the result is
        /// false.
        /// </summary>
        public bool IsTaskComplete()
        {
            if (index == -1)
                return false;
            if (index >= jobs.Count)
                return true;
            while (index < jobsCompleted.Count && jobsCompleted[index] != null)
            {
                index++;
            }
            return index >= jobs.Count;
        }

        public bool HasTaskFailed()
        {
            return hasFailed;
        }

        public void InvokeOnComplete()
        {
            if (onComplete != null)
            {
                onComplete(carry, !HasTaskFailed());
            }
        }

        /// <summary>
        /// Each job weighs 1/Count; e.g. 4 jobs, cursor 1 and current reporter at 0.5 give 0.25 +
        /// 0.125 = 0.375. Before the first start the cursor is -1 and the negative sum is clamped
        /// to 0.
        /// </summary>
        public float GetProgress()
        {
            float jobCountRatio = 1f / Count;
            float progress = Cursor * jobCountRatio;
            float curStatus = curReporter == null ? 0f : curReporter.Status;
            return Math.Max(0f, progress + jobCountRatio * curStatus);
        }

        /// <summary>
        /// Will return the still running job duration
        /// </summary>
        public double GetCurJobDuration()
        {
            if (jobsStarted.IsEmpty() || index == -1)
                return 0f;
            // Once the cursor has passed every started job, the time since the first job started
            // is returned instead.
            if (index >= jobsStarted.Count)
            {
                return (DateTimeOffset.UtcNow - jobsStarted[0]).TotalSeconds;
            }
            return (DateTimeOffset.UtcNow - jobsStarted[index]).TotalSeconds;
        }

        /// <summary>
        /// will return the timeout of the still running job.
        /// </summary>
        public float? GetCurJobTimeout()
        {
            if (Cursor >= 0 && Cursor < Count)
            {
                return this[index].Timeout;
            }
            return null;
        }

        /// <summary>
        /// Will return all job timestamps
        /// </summary>
        public List<DateTimeOffset> GetJobTimestamps()
        {
            return jobsStarted;
        }


        /// <summary>
        /// Will return when all the jobs were completed at
        /// </summary>
        public List<DateTimeOffset?> GetJobCompletedTimestamps()
        {
            return jobsCompleted;
        }

        /// <summary>
        /// Will return the url of the job cleaned of query values
        /// </summary>
        public string GetCleanedUri(int i)
        {
            if(uris.Count > i)
            {
                var uri = uris[i].ToString();
                int cleanIndex = uri.IndexOf('?');
                if (cleanIndex == -1)
                    return "";
                StringBuilder removedQuery = new StringBuilder();
                removedQuery.Append(uri.Substring(0, cleanIndex));
                int end = uri.IndexOf('=', cleanIndex);
                // Each pass copies from the '?' or '&' up to and including the next '=', then
                // jumps to the next '&'.
                while (end > 0)
                {
                    removedQuery.Append(uri.Substring(cleanIndex, end - cleanIndex + 1));
                    cleanIndex = uri.IndexOf('&', end);
                    if (cleanIndex == -1)
                        break;
                    end = uri.IndexOf('=', cleanIndex);
                }
                return removedQuery.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns null both for positions without a recorded request and for jobs whose GUID was
        /// empty.
        /// </summary>
        public string GetRequestGuid(int i)
        {
            if (requests.Count > i)
            {
                if (!String.IsNullOrEmpty(requests[i]))
                {
                    return requests[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Checks in precedence order: timeout, failure, completion, not started, running; Warned
        /// only changes the wording, and the IsTaskComplete call may advance the cursor.
        /// </summary>
        public string GetStatus()
        {
            if (Timeout)
                return "Timeout";
            if (hasFailed)
                return "Failed";
            if (IsTaskComplete()) 
                return Warned ? "Slow Complete" : "Complete";
            else if (index < 0)
                return "Not Started";
            else
                return Warned ? "Slow Running" : "Running";
        }

        /// <summary>
        /// will mark there is a timeout.
        /// </summary>
        public void MarkTimeout()
        {
            // Stamps the cursor job finished without setting the failure flag or starting another
            // job.
            jobsCompleted[index] = DateTimeOffset.UtcNow;
            Timeout = true;
        }

        /// <summary>
        /// Will return if it is still working
        /// </summary>
        public bool StillWorking()
        {
            // Advances the cursor over completed started jobs and reports whether one is still
            // pending; jobs not yet started do not count.
            while (index < jobsStarted.Count)
            {
                if (jobsCompleted[index] == null)
                    return true;
                index++;
            }
            return false;
        }
    }
}
