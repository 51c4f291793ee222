/*
 * Checks what GuiReplay loads before display: misread-word snippets or a whole session, the users
 * they mention, and a first page image. The nested Replay builds the screen inactive on a
 * substituted server. It sets the private arguments by reflection and starts the program's
 * asynchronous load. Each test arranges server answers, reads the returned poll and checks the
 * filled arguments, the server calls made, or a failed load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using NSubstitute;
using NSubstitute.ClearExtensions;
using SytaRen.Screen;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Review
{
	/// <summary>
	/// What the replay screen loads before it is shown (its drawing, audio and book need the
	/// screen's prefab).
	/// </summary>
	public class ReplayLoadingTests
	{
		/// <summary>The replay screen without its prefab, and the server it asks.</summary>
		sealed class Replay
		{
			/// <summary>
			/// The program's server, arranged per test with NSubstitute and checked with Received.
			/// </summary>
			public readonly IServerAPI Server;
			readonly GuiReplay screen;

			public Replay(TestProgram program)
			{
				// The load path needs the loading overlay, a toast and screen info, so these are
				// bound before the screen is made.
				program.AddLoadingOverlay();
				program.Container.BindSubstitute<IToast>();
				program.Container.BindSubstitute<SytaRen.Screen.Controller.IScreenInfo>();
				Server = program.Resolve<IServerAPI>();
				var go = new GameObject("GuiReplay");
				// The object is inactive, so the screen's Start, which needs the prefab, never
				// runs.
				go.SetActive(false);
				screen = program.Container.InstantiateComponent<GuiReplay>(go);
			}

			public Func<bool?> Load(TestProgram program, GuiReplay.ReplayArguments args)
			{
				// Initialize would store them after its Start wires up the prefab's parts.
				typeof(GuiReplay).GetField("args", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(screen, args);
				// The returned poll gives null while loading, then true on success or false on
				// failure.
				return program.LoadAsync(screen);
			}
		}

		/// <summary>The misread word "med" in sessions 7 (12-14 s, page 1) and 8 (1-3 s); 8 has a note by user 4.</summary>
		static SessionSnippets Snippets()
		{
			var first = ReviewData.Session(7);
			// A cover image on page 0 of session 7; the snippet opens on page 1, so no image is
			// fetched.
			first.BookLayout.GetPageLayout(0).ImageKey = "cover.png";
			var second = ReviewData.Session(8);
			second.Info.UserId = 2;
			// Key 4 is the note's author, so user 4 joins the users to fetch.
			second.Info.Notes[4] = "Læs igen";
			var snippets = new SessionSnippets();
			// Each interval lasts 2 s, so the joined snippets last 4 s.
			snippets.Intervals.Add(new SessionSnippets.Interval { SessionId = 7, StartTime = 12, EndTime = 14 });
			snippets.Intervals.Add(new SessionSnippets.Interval { SessionId = 8, StartTime = 1, EndTime = 3 });
			snippets.Data.Add(first);
			snippets.Data.Add(second);
			return snippets;
		}

		[Fact]
		public void AMisreadWordReplayLoadsItsSnippetsAndEveryoneTheyMention()
		{
			using var program = new TestProgram();
			var replay = new Replay(program);
			var snippets = Snippets();
			// InvokeDelegate answers the request at once, so this part of the load completes
			// before Load returns.
			replay.Server.GetSessionSnippetsMisread(1, "med", 10, 0, Arg.Any<long[]>(),
				Arg.InvokeDelegate<ResponseDelegate<SessionSnippets>>(snippets, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());

			var args = new GuiReplay.ReplayArguments(1, "med", 10, 0, new[] { 7L, 8L });
			var loaded = replay.Load(program, args);

			// The first clip opens on page 1, which has no image, so nothing is waited for.
			Assert.True(loaded());
			Assert.Same(snippets, args.Data);
			// Snippet time 3 s is past the first 2-s clip, so it falls in session 8 at 1 + (3 − 2)
			// = 2 s.
			Assert.Equal((4f, 8L, 2f), (args.Data.LengthSeconds, args.Data.GetInfo(3).Id, args.Data.GetSessionTime(3)));
			// The readers and the note's author.
			replay.Server.Received().GetUsers(Arg.Is<IEnumerable<long>>(ids => ids.OrderBy(i => i).SequenceEqual(new[] { 1L, 2L, 4L })),
				false, null, Arg.Any<ResponseDelegate<List<User>>>(), Arg.Any<ErrorDelegate>());
			Assert.Equal(TestData.GetAll<User>().Select(u => u.Id), args.Users.Keys);
			// The snippets carry their session data, so no session is fetched separately.
			replay.Server.DidNotReceiveWithAnyArgs().GetSessionData(default, default, default, default);
			Assert.False(args.IsMissingData());
		}

		[Fact]
		public void ASessionReplayWaitsForItsFirstPageImage()
		{
			using var program = new TestProgram();
			var replay = new Replay(program);
			var data = ReviewData.Session(7);
			// With no events there is no page change, so the first shown page is page 0, which has
			// the cover image.
			data.Events.Clear();
			data.BookLayout.GetPageLayout(0).ImageKey = "cover.png";
			data.AddAttention(new WordAttention { Id = 1, TypeId = 7, WordIndex = 1, StartTime = 1, EndTime = 2 });
			// A note by user 3 on the attention adds that user to the reader, user 1.
			data.GetAttentions().First().Notes[3] = "Godt";
			replay.Server.GetSessionData(7, Arg.Any<bool>(),
				Arg.InvokeDelegate<ResponseDelegate<SessionData>>(data, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
			ResponseDelegate<Sprite> cover = null;
			// Arg.Do only captures the callback, so the load stays pending until the test answers
			// it.
			replay.Server.GetBookCover(1, Arg.Do<ResponseDelegate<Sprite>>(c => cover = c), Arg.Any<ErrorDelegate>());

			var args = new GuiReplay.ReplayArguments(7);
			var loaded = replay.Load(program, args);

			// Without a page change the session's first page (0) is shown, and its image is loaded first.
			Assert.Null(loaded());
			Assert.Same(data, args.Data);
			replay.Server.Received().GetUsers(Arg.Is<IEnumerable<long>>(ids => ids.OrderBy(i => i).SequenceEqual(new[] { 1L, 3L })),
				false, null, Arg.Any<ResponseDelegate<List<User>>>(), Arg.Any<ErrorDelegate>());
			cover(Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero), HttpStatusCode.OK);
			// Runs up to 60 frames until the poll stops returning null.
			program.RunUntil(() => loaded() != null, 60);
			Assert.True(loaded());
		}

		[Fact]
		public void AFailedUserRequestFailsTheLoad()
		{
			using var program = new TestProgram();
			var replay = new Replay(program);
			// Removes the callbacks the program arranged, so GetUsers is answered only through the
			// captured delegate.
			replay.Server.ClearSubstitute(ClearOptions.CallActions);
			replay.Server.GetSessionSnippetsMisread(1, "med", 10, 0, Arg.Any<long[]>(),
				Arg.InvokeDelegate<ResponseDelegate<SessionSnippets>>(Snippets(), HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
			ResponseDelegate<List<User>> users = null;
			replay.Server.GetUsers(Arg.Any<IEnumerable<long>>(), Arg.Any<bool>(), Arg.Any<string>(), Arg.Do<ResponseDelegate<List<User>>>(d => users = d), Arg.Any<ErrorDelegate>());

			var loaded = replay.Load(program, new GuiReplay.ReplayArguments(1, "med", 10, 0, new[] { 7L, 8L }));
			// A null list with status 500 stands for the failed user request.
			users(null, HttpStatusCode.InternalServerError);

			// RunUntil returns true once its condition holds within 60 frames.
			Assert.True(program.RunUntil(() => loaded() != null, 60));
			Assert.False(loaded());
		}

		[Fact]
		public void AMisreadWordWithoutSnippetsFailsTheLoad()
		{
			using var program = new TestProgram();
			var replay = new Replay(program);
			replay.Server.GetSessionSnippetsMisread(1, "med", 10, 0, Arg.Any<long[]>(),
				Arg.InvokeDelegate<ResponseDelegate<SessionSnippets>>(new SessionSnippets(), HttpStatusCode.OK), Arg.Any<ErrorDelegate>());

			// No session ids, and the server answers with empty snippets.
			var args = new GuiReplay.ReplayArguments(1, "med", 10, 0, new long[0]);

			// The load fails at once, without a pending state.
			Assert.False(replay.Load(program, args)());
			Assert.True(args.IsMissingData());
			replay.Server.DidNotReceiveWithAnyArgs().GetSessionData(default, default, default, default);
		}
	}
}
