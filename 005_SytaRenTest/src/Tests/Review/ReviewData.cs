using System;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Session;
using Xunit;
using static SytaRen.TransferModel.Session.SessionData;

namespace SytaRen.Test.Tests.Review
{
	internal static class ReviewData
	{
		/// <summary>
		/// A finished reading as the server sends it for review: page 0 holds "Hej" "med" "dig"
		/// (words 0-2), page 1 holds "Slut" (word 3); pages 0, 1 and 0 again at 0, 10 and 20 s.
		/// </summary>
		internal static SessionData Session(long id = 7, float length = 60)
		{
			var layout = new BookLayout();
			var page0 = new PageLayout();
			page0.Words.AddRange(new[] { Word(0, "Hej"), Word(1, "med"), Word(2, "dig") });
			var page1 = new PageLayout();
			page1.Words.Add(Word(3, "Slut"));
			layout.AddPageMeasures(0, page0);
			layout.AddPageMeasures(1, page1);
			var data = new SessionData
			{
				Info = new SessionInfo { Id = id, UserId = 1, LengthSeconds = length, IsEyeTracked = true, Book = new BookInfo { Id = 1 } },
				BookLayout = layout,
			};
			data.Events.Add(new SessionEvent(SessionEventType.PageChange, 0, 0));
			data.Events.Add(new SessionEvent(SessionEventType.PageChange, 1L, 10));
			data.Events.Add(new SessionEvent(SessionEventType.PageChange, 0, 20));
			return data;
		}

		static WordMeasure Word(int index, string word)
		{
			return new WordMeasure(word, word, index, index, 20, false, false, new JsonRect(10 + 50 * index, 500, 40, 20));
		}

		/// <summary>Adds a gaze point (to both scanpaths) belonging to the session.</summary>
		internal static ScanpathPoint Look(this SessionData data, float start, float end, int? word, int? fixation = null)
		{
			var point = new ScanpathPoint
			{
				Parent = data, StartTime = start, EndTime = end, WordIndex = word, Fixation = fixation,
				Hit = word.HasValue ? ScanpathPoint.HitType.Word : ScanpathPoint.HitType.Unknown,
			};
			data.CleanedScanpath.AddLast(point);
			data.RawScanpath.AddLast(point);
			return point;
		}

		/// <summary>
		/// The screen controller's part in showing a screen: the screen's loading jobs run on the
		/// loading overlay; the answer tells whether they succeeded (null while they run).
		/// </summary>
		internal static Func<bool?> LoadAsync(this TestProgram program, IAsyncInitialization screen)
		{
			var task = program.Resolve<LoadingTask.Factory>().Create("AsyncInit");
			screen.AddAsyncJobs(task, out var beforeShow);
			Assert.True(beforeShow);
			bool? loaded = null;
			task.SetOnComplete((carry, success) => loaded = success);
			program.Resolve<EventManager>().TriggerEvent(EventManager.Event.StartLoading, null, task);
			program.RunUntil(() => loaded != null, 120);
			return () => loaded;
		}
	}
}
