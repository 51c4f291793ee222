/*
 * Builds session event lists and checks the SessionData queries: which reading help shows at a
 * time, events in a span, page changes around a time, and the event before another.
 * SessionSnippets then joins clips of two sessions into one timeline counted from zero, shifting
 * each clip's events and scanpath points by where the clip starts.
 */
using System;
using System.Linq;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using Xunit;
using static SytaRen.TransferModel.Session.SessionData;

namespace SytaRen.Test.Tests.TransferModel
{
	public class SessionQueryTests
	{
		internal static SessionData Session(long id, params SessionEvent[] events)
		{
			var data = new SessionData { Info = new SessionInfo { Id = id, FirstPage = 3 } };
			data.Events.AddRange(events);
			return data;
		}

		static SessionEvent Help(float time, ReadingHelpType mode)
		{
			return new SessionEvent(SessionEventType.HelpSelected, new HelpSelectedEventValue(7, mode), time);
		}

		static SessionData Reading()
		{
			// Page 0 from 0 s; enhance help on word 7 at 2 s, closed at 4 s; audio help at 5 s; page 1 at 6 s
			// (a long, as Json.NET reads it).
			return Session(1,
				new SessionEvent(SessionEventType.PageChange, 0, 0),
				Help(2, ReadingHelpType.Enhance),
				Help(4, ReadingHelpType.None),
				Help(5, ReadingHelpType.Audio),
				new SessionEvent(SessionEventType.AudioFilePlayed, "a.ogg", 5),
				new SessionEvent(SessionEventType.PageChange, 1L, 6));
		}

		[Fact]
		public void EventsAnswerWhatShowsAndWhatComesBeforeAndAfter()
		{
			var data = Reading();

			// The enhance help opened at 2 s is still showing at 3 s, before the None event at 4 s
			// closes it.
			Assert.Equal(2f, data.GetReadingHelpShowing(3).Time);
			Assert.False(data.IsReadingHelpShowing(4.5f));
			Assert.False(data.IsReadingHelpShowing(5.5f));
			// Both ends of the span count, and the audio file event at 5 s is included along with
			// the help at 5 s.
			Assert.Equal(new[] { 2f, 4f, 5f, 5f }, data.GetEventsBetween(2, 5).Select(e => e.Time));
			Assert.Equal(new[] { 2f, 4f, 5f }, data.GetEventsBetween(2, 5, SessionEventType.HelpSelected).Select(e => e.Time));
			Assert.Equal("a.ogg", data.GetAudioEvents().Single().GetValue<string>());

			// The previous page change must lie before 6 s, so it is the one at 0 s, while the
			// next one may fall at 6 s itself.
			Assert.Equal(0f, data.GetPreviousPageChange(6).Time);
			Assert.Equal(6f, data.GetNextPageChange(6).Time);
			Assert.Equal(6f, data.GetFirstPageChange(1).Time);
			Assert.Null(data.GetFirstPageChange(2));
			var audio = data.GetAudioEvents().Single();
			Assert.Equal(0f, data.GetEventBefore(audio, SessionEventType.PageChange).Time);
			// The event just before the audio one in the list is the help selected at the same 5
			// s.
			Assert.Equal(SessionEventType.HelpSelected, data.GetEventBefore(audio).EventType);
		}

		[Theory]
		[InlineData(5, 5)]
		[InlineData(5L, 5)]
		public void EventValuesReadAsInt(object value, int expected)
		{
			Assert.Equal(expected, new SessionEvent(SessionEventType.PageChange, value, 0).GetValueInt());
		}

		[Fact]
		public void OtherEventValuesDoNotReadAsInt()
		{
			// A string is not parsed, so it throws InvalidCastException, and null throws
			// NullReferenceException.
			Assert.Throws<InvalidCastException>(() => new SessionEvent(SessionEventType.PageChange, "5", 0).GetValueInt());
			Assert.Throws<NullReferenceException>(() => new SessionEvent(SessionEventType.PageChange, null, 0).GetValueInt());
			Assert.Null(Session(1).GetReadingHelpShowing(1));
		}

		[Fact]
		public void SnippetsJoinClipsOfSessionsIntoOneTimeline()
		{
			// Clip 1: session 1 from 10 s to 14 s; clip 2: session 2 from 0 s to 6 s, joined at 4 s.
			var first = Session(1,
				new SessionEvent(SessionEventType.PageChange, 2, 8),
				new SessionEvent(SessionEventType.AudioFilePlayed, "x", 12.5f),
				new SessionEvent(SessionEventType.AudioFilePlayed, "late", 15));
			var second = Session(2, new SessionEvent(SessionEventType.HelpCharacter, 1, 1));
			first.CleanedScanpath.AddLast(new ScanpathPoint { StartTime = 13.5f, EndTime = 14.5f });
			second.CleanedScanpath.AddLast(new ScanpathPoint { StartTime = 5, EndTime = 7 });
			var snippets = new SessionSnippets();
			snippets.Intervals.Add(new SessionSnippets.Interval { SessionId = 1, StartTime = 10, EndTime = 14 });
			snippets.Intervals.Add(new SessionSnippets.Interval { SessionId = 2, StartTime = 0, EndTime = 6 });
			snippets.Data.Add(first);
			snippets.Data.Add(second);

			// The clips last 14 − 10 = 4 s and 6 − 0 = 6 s, which is 10 s in all.
			Assert.Equal(10f, snippets.LengthSeconds);
			// Time 6 is past clip 1's 4 s, so it falls in clip 2 at 6 − 4 = 2 s, while time 1 lies
			// in clip 1 at 10 + 1 = 11 s.
			Assert.Equal((2L, 2f), (snippets.GetInfo(6).Id, snippets.GetSessionTime(6)));
			Assert.Equal((1L, 11f), (snippets.GetInfo(1).Id, snippets.GetSessionTime(1)));

			// Each clip opens with its session and the page open at its start (the first page when none).
			var events = snippets.GetEvents().Select(e => (e.Time, e.EventType, e.Value.ToString()));
			// Clip 1 shows page 2, changed at 8 s before the clip. Its audio event at 12.5 s
			// becomes 2.5, and the one at 15 s, past the clip end, is left out. Session 2 has no
			// page change, so its clip shows FirstPage 3, and its event at 1 s becomes 4 + 1 = 5.
			Assert.Equal(new[] {
				(0f, SessionEventType.SessionChange, "1"), (0f, SessionEventType.PageChange, "2"),
				(2.5f, SessionEventType.AudioFilePlayed, "x"),
				(4f, SessionEventType.SessionChange, "2"), (4f, SessionEventType.PageChange, "3"),
				(5f, SessionEventType.HelpCharacter, "1") }, events);
			// Points are shifted but not cut: 13.5–14.5 becomes 3.5–4.5 though the clip ends at 4,
			// and 5–7 becomes 9–11.
			Assert.Equal(new[] { (3.5f, 4.5f), (9f, 11f) }, snippets.GetScanpath().Select(p => (p.StartTime, p.EndTime)));
			Assert.Equal(new[] { 9f }, snippets.GetScanpathBetween(8, 10).Select(p => p.StartTime));
		}
	}
}
