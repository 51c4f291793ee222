using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Session;
using Xunit;

namespace SytaRen.Test.Tests.Review
{
	/// <summary>The figures a finished reading gets before upload, and the summaries the teacher sees.</summary>
	public class SessionStatisticsTests
	{
		[Fact]
		public void AFinishedReadingGetsItsPagesWordsAndSpeeds()
		{
			var data = ReviewData.Session();
			data.Look(0.2f, 0.5f, 0);
			data.Look(0.6f, 1.0f, 1);
			// A pause of more than half a second before this look is not reading time.
			data.Look(2.0f, 2.5f, 2);
			data.Look(2.5f, 2.6f, null);
			data.Look(2.7f, 3.0f, 0);
			// After the end of the session: not counted.
			data.Look(61f, 61.5f, 3);

			SessionUtils.CalculateStatistics(data);

			var info = data.Info;
			Assert.Equal((0, 1), (info.FirstPage, info.LastPage));
			// Page 0 is counted once although it was shown twice: 3 + 1 words in one minute.
			Assert.Equal(4, info.PresentedWordsCount);
			Assert.Equal(4f, info.PresentedWPM);
			// Three distinct words over 2 s of reading time.
			Assert.Equal(3, info.SeenWordsCount);
			Assert.Equal(90f, info.SeenWPM, 2);
		}

		[Fact]
		public void WithoutTrackingOrPagesTheSeenFiguresStayAndNothingIsPresented()
		{
			var data = ReviewData.Session();
			data.Events.Clear();
			data.Look(0.2f, 0.5f, 0);
			data.Info.IsEyeTracked = false;
			data.Info.SeenWordsCount = 5;
			data.Info.SeenWPM = 50;

			SessionUtils.CalculateStatistics(data);

			Assert.Equal((0, 0, 0, 0f), (data.Info.FirstPage, data.Info.LastPage, data.Info.PresentedWordsCount, data.Info.PresentedWPM));
			Assert.Equal((5, 50f), (data.Info.SeenWordsCount, data.Info.SeenWPM));
		}

		[Fact]
		public void SummariesOverSessionsMarkMissingDataWithMinusOne()
		{
			var tracked = new SessionInfo { Id = 1, IsEyeTracked = true, SeenWPM = 80, PresentedWPM = 40, PresentedWordsCount = 40 };
			var untracked = new SessionInfo { Id = 2, SeenWPM = 999, PresentedWPM = 20, PresentedWordsCount = 10 };

			Assert.Equal(80f, new[] { tracked, untracked }.GetAverageSeenWPM());
			Assert.Equal(30f, new[] { tracked, untracked }.GetAveragePresentedWPM());
			Assert.Equal(-1f, new[] { untracked }.GetAverageSeenWPM());
			Assert.Equal(-1f, new SessionInfo[0].GetAveragePresentedWPM());

			// Misread evidence is counted per session: two of session 1's 40 words.
			var stats = new SessionStats();
			stats.WordProblemEvidences.Add(new SessionStats.WordProblemEvidence { Word = "hund",
				Evidence = new List<JsonTuple<long, int>> { new JsonTuple<long, int>(1, 3), new JsonTuple<long, int>(2, 3) } });
			stats.WordProblemEvidences.Add(new SessionStats.WordProblemEvidence { Word = "kat",
				Evidence = new List<JsonTuple<long, int>> { new JsonTuple<long, int>(1, 5) } });
			Assert.Equal(0.05f, SessionUtils.GetFractionMisread(tracked, stats));
			Assert.Equal(0.1f, SessionUtils.GetFractionMisread(untracked, stats));
		}

		[Fact]
		public void AttentionCountsLeaveOutHiddenOnesButTheBusiestSessionCountsThem()
		{
			Attention Att(long type, bool hidden = false) => new WordAttention { TypeId = type, Hidden = hidden };
			var stats = new SessionStats();
			stats.Attentions[1] = new List<Attention> { Att(3), Att(3) };
			stats.Attentions[2] = new List<Attention> { Att(3), Att(3, true), Att(3, true), Att(6), Att(6) };

			Assert.Equal(new[] { Tuple.Create(3L, 3), Tuple.Create(6L, 2) }, SessionUtils.GetAttentionCounts(stats));
			Assert.Empty(SessionUtils.GetAttentionCounts(null));
			Assert.Equal(2L, SessionUtils.WithMostAttentions(stats, 3));
		}
	}
}
