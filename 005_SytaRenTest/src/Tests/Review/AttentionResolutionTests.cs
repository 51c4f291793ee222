using System.Collections.Generic;
using System.Linq;
using SytaRen.AttentionPatterns;
using SytaRen.Extensions;
using SytaRen.TransferModel.Session;
using Xunit;

namespace SytaRen.Test.Tests.Review
{
	/// <summary>The attention patterns of a session resolved against its gaze and book, as replay and review list them.</summary>
	public class AttentionResolutionTests
	{
		/// <summary>
		/// Scanpath: fixation 1 on "med" (1.0-1.5), fixation 2 on "dig" (2.0-2.3), a loose point,
		/// fixation 3 on "Slut" (12.0-12.4), and number 1 again later (21.0-21.3).
		/// </summary>
		static SessionData Session()
		{
			var data = ReviewData.Session();
			data.Look(1.0f, 1.2f, 0, 1);
			data.Look(1.2f, 1.5f, 1, 1);
			data.Look(2.0f, 2.3f, 2, 2);
			data.Look(3.0f, 3.2f, null);
			data.Look(12.0f, 12.4f, 3, 3);
			data.Look(21.0f, 21.3f, 1, 1);
			return data;
		}

		[Fact]
		public void ASessionsAttentionsResolveToTimesPagesAndFocusWords()
		{
			var data = Session();
			data.AddAttention(new FixationAttention { Id = 11, TypeId = 3, FixationIndices = new List<int> { 2, 1 } });
			data.AddAttention(new ScanpathAttention { Id = 12, TypeId = 2, Links = new List<int> { 1, 2 } });
			data.AddAttention(new WordAttention { Id = 13, TypeId = 7, WordIndex = 3, StartTime = 12, EndTime = 13 });
			// Neither of these can be shown: a word attention without a word, and one of another session.
			data.AddAttention(new WordAttention { Id = 14, TypeId = 7, WordIndex = -1, StartTime = 5, EndTime = 6 });
			data.Attentions[3].Add(new FixationAttention { Id = 15, TypeId = 3, SessionId = 8, FixationIndices = new List<int> { 1 } });

			var resolved = data.GetResolvedAttentions();

			Assert.Equal(new[] {
				(11L, 1.0f, "med", 0), (12L, 1.2f, "dig", 0), (13L, 12f, "Slut", 1) },
				resolved.Select(a => (a.Attention.Id, a.GetStartTime(), a.GetFocusWord(), a.GetPageIndex())));
			Assert.IsType<ResolvedScanpathAttention>(resolved[1]);
		}

		[Fact]
		public void AFixationAttentionSpansItsFixationsOnceEachAndMarksItsFocusWord()
		{
			var data = Session();
			var attention = new ResolvedFixationAttention(
				new FixationAttention { SessionId = 7, FixationIndices = new List<int> { 1, 2 } }, data);

			// The gap between the two fixations is inside; the repeat of number 1 at 21 s is not.
			Assert.Equal(new[] { true, true, false, false },
				new[] { 1.0f, 1.8f, 2.4f, 21.1f }.Select(attention.IsTimeWithin));
			Assert.Equal(((int?)1, (int?)2, (int?)null), (attention.GetWordIndex(1.3f), attention.GetWordIndex(2.1f), attention.GetWordIndex(1.8f)));
			Assert.Equal(DRASATORConstants.COLOR_RED_REPLAY_FOCUS, attention.GetColor(1.3f));
			Assert.Equal(DRASATORConstants.COLOR_GRAY_REPLAY_SECONDARY, attention.GetColor(2.1f));

			var elsewhere = new ResolvedFixationAttention(
				new FixationAttention { SessionId = 8, FixationIndices = new List<int> { 1 } }, data);
			Assert.Equal((false, -1f), (elsewhere.IsValid(), elsewhere.GetStartTime()));
		}

		[Theory]
		[InlineData(1.3f, true, 1, false)]
		[InlineData(2.1f, true, 2, true)]
		[InlineData(1.7f, false, null, false)]
		public void AScanpathAttentionHoldsOnlyWhileItsLinksLast(float time, bool within, int? word, bool focus)
		{
			// Links are positions in the scanpath; the last one holds the focus word.
			var attention = new ResolvedScanpathAttention(new ScanpathAttention { Links = new List<int> { 1, 2 } }, Session());

			Assert.Equal((within, word), (attention.IsTimeWithin(time), attention.GetWordIndex(time)));
			Assert.Equal(focus ? DRASATORConstants.COLOR_RED_REPLAY_FOCUS : DRASATORConstants.COLOR_GRAY_REPLAY_SECONDARY, attention.GetColor(time));
		}

		[Fact]
		public void AScanpathAttentionWithALinkPastTheScanpathHasNoFocusWord()
		{
			var attention = new ResolvedScanpathAttention(new ScanpathAttention { Links = new List<int> { 1, 99 } }, Session());

			Assert.Equal((false, (int?)null), (attention.IsTimeWithin(100f), attention.GetFocusWordIndex()));
		}

		[Theory]
		[InlineData(12.0f, true)]
		[InlineData(12.5f, true)]
		[InlineData(13.0f, true)]
		[InlineData(13.01f, false)]
		[InlineData(11.99f, false)]
		public void AWordAttentionHoldsFromItsStartToItsEnd(float time, bool within)
		{
			var attention = new ResolvedWordAttention(new WordAttention { WordIndex = 3, StartTime = 12, EndTime = 13 }, Session());

			Assert.Equal((within, within ? 3 : (int?)null), (attention.IsTimeWithin(time), attention.GetWordIndex(time)));
		}
	}
}
