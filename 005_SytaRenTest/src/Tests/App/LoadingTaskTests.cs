/*
 * Checks how loading tasks run once a StartLoading event hands them over with a loading overlay
 * present. Jobs run in order and a parallel job holds the task until it reports back. Conditional
 * jobs run only when their named carry value exists, and the outcome and carried values reach the
 * OnComplete callback. The other tests cover failure and thrown exceptions, queueing behind a
 * running task, a task started while the previous one fades out, and a job timeout. Progress is
 * driven by program.Frames or RunUntil, so each assertion reflects the state after a set number of
 * frames.
 */
using System;
using System.Collections.Generic;
using NSubstitute;
using SytaRen.Loading;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class LoadingTaskTests
    {
        [Fact]
        public void StartLoadingRunsSequentialParallelAndConditionalJobsWithTheirCarry()
        {
            using var program = new TestProgram();
            // The overlay is kept so that IsLoading can be read during and after the task.
            var overlay = program.AddLoadingOverlay();
            var ran = new List<string>();
            Action finishParallel = null;
            LoadingCarry carry = null;
            bool? success = null;
            // First stores 1 under first. The parallel job only keeps a way to finish and returns
            // null, so the task waits for it. Skipped needs the key missing, which nothing sets.
            // Run needs parallel.
            var task = program.Resolve<LoadingTask.Factory>().Create("Jobs")
                .AddJob("First", t => t.MarkJobSuccess("first", 1))
                .AddParallelJob("Parallel", (t, index) => { finishParallel = () => t.MarkJobComplete("parallel", 2, true, index); return null; })
                .AddConditionalJob("Skipped", "missing", t => ran.Add("Skipped"))
                .AddConditionalJob("Run", "parallel", t => { ran.Add("Run"); t.MarkJobSuccess(); })
                .SetOnComplete((c, ok) => { carry = c; success = ok; });

            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.StartLoading, null, task);
            // Three frames in, the parallel job hasn't reported, so neither conditional job has
            // run and no result exists yet.
            program.Frames(3);
            Assert.Null(success);
            Assert.Empty(ran);
            Assert.True(overlay.IsLoading());

            // MarkJobComplete with true and the job's index stores 2 under parallel and releases
            // the task. The ten frames that follow let Run and the completion happen.
            finishParallel();
            program.Frames(10);

            Assert.True(success);
            Assert.Equal(new[] { "Run" }, ran);
            // The carry given to OnComplete holds the values of both the sequential job and the
            // parallel one.
            Assert.Equal(1, carry.GetValue<int>("first"));
            Assert.Equal(2, carry.GetValue<int>("parallel"));
            Assert.Equal("Complete", task.GetStatus());
            Assert.False(overlay.IsLoading());
        }

        [Fact]
        public void FailedOrThrowingJobEndsTheTaskUnsuccessfully()
        {
            using var program = new TestProgram();
            program.AddLoadingOverlay();
            var factory = program.Resolve<LoadingTask.Factory>();
            var results = new List<string>();
            // MarkJobFailed ends the task, so NotRun never adds its entry.
            var failed = factory.Create("Failed")
                .AddJob("Fail", t => t.MarkJobFailed())
                .AddJob("NotRun", t => results.Add("NotRun"))
                .SetOnComplete((c, ok) => results.Add("Failed " + ok));
            // The exception thrown by this job is logged through IErrorLogger and gives an
            // unsuccessful outcome, as the asserts below check.
            var thrown = factory.Create("Thrown")
                .AddJob("Throw", t => throw new InvalidOperationException("job broke"))
                .SetOnComplete((c, ok) => results.Add("Thrown " + ok));

            var events = program.Resolve<EventManager>();
            events.TriggerEvent(EventManager.Event.StartLoading, null, failed);
            // Both tasks are triggered in the same frame. The results arrive in trigger order,
            // each reporting false.
            events.TriggerEvent(EventManager.Event.StartLoading, null, thrown);
            program.Frames(10);

            Assert.Equal(new[] { "Failed False", "Thrown False" }, results);
            // IErrorLogger is a substitute in this program, so Received checks that the thrown
            // exception reached it.
            program.Resolve<IErrorLogger>().Received().LogException(Arg.Is<Exception>(e => e.Message == "job broke"));
        }

        [Fact]
        public void QueuedTaskStartsOnlyWhenTheCurrentOneEnds()
        {
            using var program = new TestProgram();
            program.AddLoadingOverlay();
            var factory = program.Resolve<LoadingTask.Factory>();
            LoadingTask first = null;
            bool secondStarted = false;
            var events = program.Resolve<EventManager>();
            // The First job keeps its task and never reports back, which keeps that task busy.
            events.TriggerEvent(EventManager.Event.StartLoading, null, factory.Create("First").AddJob("Wait", t => first = t));
            events.TriggerEvent(EventManager.Event.StartLoading, null, factory.Create("Second").AddJob("Go", t => { secondStarted = true; t.MarkJobSuccess(); }));

            // After five frames with First still waiting, Second hasn't begun.
            program.Frames(5);
            Assert.False(secondStarted);

            // Completing First's only job ends that task, and the queued Second starts within the
            // next five frames.
            first.MarkJobSuccess();
            program.Frames(5);
            Assert.True(secondStarted);
        }

        [Fact]
        public void TaskStartedWhileTheLastOneFadesOutRunsToItsEnd()
        {
            using var program = new TestProgram();
            var overlay = program.AddLoadingOverlay();
            var factory = program.Resolve<LoadingTask.Factory>();
            var events = program.Resolve<EventManager>();
            LoadingTask waiting = null;
            var faded = factory.Create("Faded").AddJob("Wait", t => waiting = t);
            // With IsFaded set, the overlay is still loading three frames after the job succeeds.
            // The next task is started inside that window.
            faded.IsFaded = true;
            events.TriggerEvent(EventManager.Event.StartLoading, null, faded);
            program.Frames(10);
            waiting.MarkJobSuccess();
            program.Frames(3);
            Assert.True(overlay.IsLoading());

            bool? success = null;
            events.TriggerEvent(EventManager.Event.StartLoading, null,
                factory.Create("Next").AddJob("Wait", t => waiting = t).SetOnComplete((c, ok) => success = ok));
            // The job of Next waits ninety frames, yet it still completes successfully once
            // marked, and the overlay then stops loading.
            program.Frames(90);
            waiting.MarkJobSuccess();
            program.Frames(5);

            Assert.True(success);
            Assert.False(overlay.IsLoading());
        }

        [Fact]
        public void JobPastItsTimeoutFailsTheTask()
        {
            using var program = new TestProgram();
            program.AddLoadingOverlay();
            bool? success = null;
            var task = program.Resolve<LoadingTask.Factory>().Create("Slow")
                .AddJob("NeverAnswers", t => { }, 0.05f)
                .SetOnComplete((c, ok) => success = ok);

            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.StartLoading, null, task);

            // RunUntil is given a limit of 1000 and returns false if success never gets a value.
            Assert.True(program.RunUntil(() => success.HasValue, 1000));
            Assert.False(success);
            Assert.Equal("Timeout", task.GetStatus());
            // Only the TaskTimeout tag, LogType.Log and the two flags are pinned. The message may
            // be any text.
            program.Resolve<IErrorLogger>().Received().LogError("TaskTimeout", Arg.Any<string>(), LogType.Log, true, false);
        }
    }
}
