/*
 * Tests the error reporter DRASATORRaygun and the DataCollector reports it sends. It covers the
 * context a report picks up from the running loading task, the session tag, and how repeated
 * reports are throttled. WithReporter changes static state for the length of one test: the engine
 * arguments, DryRun and the stack-trace hook on RaygunErrorMessage. It restores all three in
 * finally so later tests see the usual setup. The collector test needs no program and checks how
 * prefixes nest into key names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mindscape.Raygun4Unity.Messages;
using SytaRen.Loading;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class ErrorReportTests
    {
        /// <summary>
        /// The reporter only builds reports outside batch mode (in batch mode it runs dry), so the
        /// engine is started for this test without "-batchmode", and set back afterwards.
        /// </summary>
        private static void WithReporter(Action<TestProgram, DRASATORRaygun> test)
        {
            string dataPath = Path.Combine(TestProgram.Root, "SytaRen_Data");
            string persistentPath = Path.Combine(TestProgram.Root, "persistent");
            // DryRun is static, so its value is saved here and put back in finally whatever the
            // test does.
            bool dryRun = DRASATORRaygun.DryRun;
            // Configure takes the data path, persistent path, screen size and command-line
            // arguments. It runs before the TestProgram is created, so the program starts in the
            // engine configured here.
            PlayerLoopHost.Configure(dataPath, persistentPath, 1920, 1080, new string[0]);
            try
            {
                DRASATORRaygun.DryRun = false;
                using var program = new TestProgram();
                test(program, program.Resolve<DRASATORRaygun>());
            }
            finally
            {
                DRASATORRaygun.DryRun = dryRun;
                // Clearing the static post-process hook keeps it from outliving the program that
                // is disposed above.
                RaygunErrorMessage.OnPostProcessStackTrace = null;
                PlayerLoopHost.Configure(dataPath, persistentPath, 1920, 1080, new[] { "-batchmode" });
            }
        }

        [Fact]
        public void ReportCollectsTheRunningTaskAndTagsTheSession()
        {
            WithReporter((program, raygun) =>
            {
                program.AddLoadingOverlay();
                // The job does nothing and never reports back, so the task stays Running while the
                // report is sent.
                var task = program.Resolve<LoadingTask.Factory>().Create("Pending").AddJob("Wait", t => { });
                program.Resolve<EventManager>().TriggerEvent(EventManager.Event.StartLoading, null, task);
                // The initializer adds custom data. Send then adds the task fields beside it,
                // under Task_ keys.
                var report = new DataCollector { { "Screen", "Login" } };
                report.Message = "Broken";
                report.GroupingKey = "Broken group";

                raygun.Send(report);

                Assert.Equal("Login", report.CustomData["Screen"]);
                Assert.Equal("Pending", report.CustomData["Task_ActiveTask"]);
                Assert.Equal("Wait", report.CustomData["Task_StepActive"]);
                Assert.Equal("Running", report.CustomData["Task_Status"]);
                // The tags come out in this order: the grouping key, Client, then the session id
                // from the static SessionGuid.
                Assert.Equal(new[] { "Broken group", "Client", "Session=" + DRASATORRaygun.SessionGuid }, report.Tags);
            });
        }

        [Fact]
        public void RepeatedReportIsMarkedDuplicateThenDropped()
        {
            WithReporter((program, raygun) =>
            {
                var warnings = new List<string>();
                Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Warning) warnings.Add(text); };
                // Six reports with the same message and an empty stack trace, so all of them match
                // each other.
                var reports = Enumerable.Range(0, 6).Select(i => new DataCollector { Message = "Same", StackTrace = "" }).ToList();

                reports.ForEach(raygun.Send);

                // Traced through the asserts: the first report goes out without a Duplicate tag,
                // the second is tagged Duplicate1 and the fifth DuplicateSpam. The sixth gets no
                // tags at all, and one spam warning is logged.
                Assert.DoesNotContain("Duplicate", reports[0].Tags);
                Assert.Contains("Duplicate1", reports[1].Tags);
                Assert.Contains("DuplicateSpam", reports[4].Tags);
                Assert.Empty(reports[5].Tags);
                Assert.Equal(new[] { "Raygun Spam Detected" }, warnings);
            });
        }

        [Fact]
        public void CollectorNestsPrefixesDropsBlanksAndUnfoldsExceptions()
        {
            var data = new DataCollector();
            // Prefix returns a disposable scope. Keys set inside it are joined to the prefix with
            // underscores and scopes nest, so Page under Screen and Book 2 becomes
            // Screen_Book_2_Page, with its value stored as the string 3.
            using (data.Prefix("Screen"))
            {
                using (data.Prefix("Book", 2))
                {
                    data["Page"] = 3;
                    // A whitespace-only value and a null value are not stored at all.
                    data["Empty"] = " ";
                    data["Null"] = null;
                }
                // Assigning Exception writes the message of the exception and of its inner one
                // under the current prefix, with Inner_Exception added for the nested level. It
                // also appends each exception's type name to Tags.
                data.Exception = new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            data["Top"] = "yes";
            // Duplicate returns a copy whose CustomData can change without touching the original,
            // as the last two asserts show.
            var copy = data.Duplicate();
            copy["Top"] = "changed";

            Assert.Equal("3", data.CustomData["Screen_Book_2_Page"]);
            Assert.False(data.CustomData.Contains("Screen_Book_2_Empty") || data.CustomData.Contains("Screen_Book_2_Null"));
            Assert.Equal("outer", data.CustomData["Screen_Exception_Message"]);
            Assert.Equal("inner", data.CustomData["Screen_Exception_Inner_Exception_Message"]);
            Assert.Equal(new[] { "InvalidOperationException", "ArgumentException" }, data.Tags);
            Assert.Equal("yes", data.CustomData["Top"]);
            Assert.Equal("changed", copy.CustomData["Top"]);
        }
    }
}
