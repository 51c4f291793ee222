/*
 * Writes transfer models with the sending settings and reads them back with the reading settings,
 * checking that large ids, session events, the cleaned scanpath and the book layout survive.
 * Reading uses no type names, so object event values come back as JObject and whole numbers as
 * long, and GetValue or GetValueInt must convert them.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using Xunit;
using static SytaRen.TransferModel.Session.SessionData;

namespace SytaRen.Test.Tests.TransferModel
{
	public class JsonRoundTripTests
	{
		// The settings 003 uses: Configuration.JSON_SETTINGS to send and HttpResponse's private
		// JSON_SETTINGS to read answers; this library test restates them rather than start the program.
		static readonly JsonSerializerSettings Send = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto };
		static readonly JsonSerializerSettings Read = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None };

		[Fact]
		public void ModelsWithIdsBeyondTheIntRangeGoInASet()
		{
			// 5000000000 is above int.MaxValue, 2147483647.
			const string json = "{\"id\":5000000000}";
			var set = new System.Collections.Generic.HashSet<object> {
				JsonConvert.DeserializeObject<BookInfo>(json, Read),
				JsonConvert.DeserializeObject<SytaRen.TransferModel.Customer.Institution>(json, Read),
				JsonConvert.DeserializeObject<SytaRen.TransferModel.Customer.InstitutionGroup>(json, Read),
				JsonConvert.DeserializeObject<SytaRen.TransferModel.User.User>(json, Read),
				JsonConvert.DeserializeObject<SessionInfo>(json, Read) };

			// A count of five means that no two of the models, all with the same id, were counted
			// as equal.
			Assert.Equal(5, set.Count);
		}

		[Fact]
		public void SessionDataSurvivesSendAndRead()
		{
			var data = SessionQueryTests.Session(5,
				new SessionEvent(SessionEventType.PageChange, 1, 0.5f),
				new SessionEvent(SessionEventType.HelpSelected, new HelpSelectedEventValue(1, ReadingHelpType.Syllables, 2), 1));
			data.BookLayout = BookLayoutTests.Layout();
			var centerKey = new PageLayout.WordHelpPair(1, ReadingHelpType.Syllables);
			data.BookLayout.data[0].CenterWords[centerKey] = BookLayoutTests.Word(1, "med", 60, 500, 20);
			data.CleanedScanpath.AddLast(new ScanpathPoint { Hit = ScanpathPoint.HitType.Word, WordIndex = 1, StartTime = 1, EndTime = 1.2f, Fixation = 1 });
			// Word 1 of the layout is "med", which MisreadWords[1] is expected to hold after the
			// read.
			data.SetMisread(1, 1, true);

			string json = JsonConvert.SerializeObject(data, Send);
			var read = JsonConvert.DeserializeObject<SessionData>(json, Read);

			Assert.Equal((5L, "med"), (read.Id, read.Info.MisreadWords[1]));
			Assert.Equal(1, read.Events[0].GetValueInt());
			// With no type names read, the help value stays a JObject until GetValue converts it.
			Assert.IsType<JObject>(read.Events[1].Value);
			var help = read.Events[1].GetValue<HelpSelectedEventValue>();
			Assert.Equal((1, ReadingHelpType.Syllables, 2), (help.WordIndex.Value, help.HelpMode, help.CharacterIndex.Value));

			var point = read.CleanedScanpath.Single();
			// Parent links are expected to point at the read objects, not at the sent ones.
			Assert.Same(read, point.Parent);
			Assert.Equal((ScanpathPoint.HitType.Word, 1, 1.2f), (point.Hit, point.WordIndex.Value, point.EndTime));
			Assert.Equal(data.BookLayout.GetWord(1).Rect, read.BookLayout.GetWord(1).Rect);
			Assert.Equal(new[] { 5f, 10, 10, 10, 5, 5 }, read.BookLayout.GetWord(1).CharacterWidths);
			Assert.Same(read.BookLayout, read.BookLayout.data[1].Parent);
			Assert.Equal(60f, read.BookLayout.data[0].CenterWords[centerKey].Rect.X);
			// The line lookup of the read layout gives the same answer as the one built in
			// Layout().
			Assert.Equal(new[] { 1, 1 }, read.BookLayout.GetLine(3));
		}

		[Fact]
		public void EventValuesReadAsTheAskedTypeBeforeARoundTrip()
		{
			var help = new HelpSelectedEventValue(4, ReadingHelpType.Enhance);
			// Before a round trip the stored value already has the asked type, and GetValue
			// returns that very instance.
			Assert.Same(help, new SessionEvent(SessionEventType.HelpSelected, help, 0).GetValue<HelpSelectedEventValue>());
			// Json.NET reads whole numbers as long.
			Assert.Equal(3, new SessionEvent(SessionEventType.PageChange, 3L, 0).GetValue<int>());
			Assert.True(new SessionEvent(SessionEventType.HeadboxWarning, JToken.Parse("true"), 0).GetValue<bool>());
		}
	}
}
