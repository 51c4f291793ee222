/*
 * Checks that a finished reading is uploaded together with its audio recording. BindMicrophone
 * gives the program a one-second clip, and ReadBook raises the book's begin and end events; the
 * tests then inspect the server's Store and the request cache folder. In the online case the cache
 * ends empty once the server holds the audio. In the offline case the reading happens after the
 * server is gone, so two requests wait as .dat files. They are sent after the next login against a
 * fresh server.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NSubstitute;
using SytaRen.Audio;
using SytaRen.Screen;
using SytaRen.ServerStandIn;
using SytaRen.Services;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using UnityEngine;
using Xunit;
using Zenject;

namespace SytaRen.Test.Tests.Server
{
    public class SessionUploadTests
    {
        /// <summary>
        /// CachedRequests returns an empty array while this folder does not exist yet.
        /// </summary>
        private static string CacheFolder => FileUtils.GetDRASATORFolder("RequestCache");

        [Fact]
        public void FinishedSessionIsUploadedWithItsRecording()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            var store = server.Services.GetRequiredService<Store>();
            // Passing BindMicrophone as bind registers the substitute capture before the
            // container's roots are made.
            using var program = ServerProgram.Start(BindMicrophone);
            program.LogIn();
            SessionData saved = null;
            // The saved SessionData's Id is the key under which the store holds both the session
            // and its audio.
            program.Resolve<EventManager>().SubscribeTo<SessionData>(EventManager.Event.OnSessionSaved, (source, data) => saved = data);

            ReadBook(program);

            // The upload keeps a copy of the recording in the request cache until the server has it.
            Assert.True(program.RunUntil(() => saved != null && store.Read(s => s.Audio.ContainsKey(saved.Id)) && CachedRequests().Length == 0));
            var info = store.Sessions[saved.Id]["info"];
            // Id 2 is the pupil account that LogIn uses by default.
            Assert.Equal(2, (long) info["user_id"]);
            Assert.Equal(1, (long) info["book_id"]);
            Assert.Equal((int) SessionTermination.EndOfBook, (int) info["term"]);
            // A WAV file begins with the ASCII bytes "RIFF".
            Assert.Equal("RIFF", Encoding.ASCII.GetString(store.Audio[saved.Id], 0, 4));
        }

        [Fact]
        public void SessionUploadedOfflineIsCachedEncryptedAndSentAfterTheNextLogin()
        {
            using var program = ServerProgram.Start(BindMicrophone);
            // The server exists only for the login and is disposed afterwards, so the reading
            // below runs with no server.
            using (BackEnd.Start(ServerProgram.Address))
            {
                program.LogIn();
            }

            ReadBook(program);

            // The session and the recording that waits for the session's id.
            Assert.True(program.RunUntil(() => CachedRequests().Length == 2));
            // Latin1 maps each byte to one character, so any file content can be read as text. The
            // plain request path must not appear in it.
            Assert.All(Directory.GetFiles(CacheFolder), f => Assert.DoesNotContain("api/v1", File.ReadAllText(f, Encoding.Latin1)));

            // The new server on the same address starts with no sessions, so Single below finds
            // the uploaded one.
            using var server = BackEnd.Start(ServerProgram.Address);
            var store = server.Services.GetRequiredService<Store>();
            program.Resolve<ILoginManager>().Login("elev", "elev123");

            // Both cached requests are gone and the recording has arrived.
            Assert.True(program.RunUntil(() => store.Read(s => s.Audio.Count) == 1 && CachedRequests().Length == 0));
            var id = store.Sessions.Keys.Single();
            Assert.Equal(2, (long) store.Sessions[id]["info"]["user_id"]);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(store.Audio[id], 0, 4));
        }

        private static string[] CachedRequests() => Directory.Exists(CacheFolder) ? Directory.GetFiles(CacheFolder, "*.dat") : new string[0];

        /// <summary>There is no microphone device: the capture hands over one second of a tone.</summary>
        private static void BindMicrophone(DiContainer container)
        {
            // The clip is 8000 mono samples at 8000 Hz, which is one second.
            var clip = AudioClip.Create("reading", 8000, 1, 8000, false);
            clip.SetData(Enumerable.Range(0, 8000).Select(i => (float) Math.Sin(i * 0.3)).ToArray(), 0);
            container.BindSubstitute<IAudioCapture>(mic => mic.TryGetAudioClip().Returns(clip));
        }

        /// <summary>
        /// A pupil reads book 1 to its end. The book screen is not loaded (its pages need the
        /// prefab): it holds what its Initialize sets before it raises OnBeginBook.
        /// </summary>
        private static void ReadBook(TestProgram program)
        {
            var bookObject = new GameObject("GuiBook");
            bookObject.SetActive(false);
            // The object is kept inactive; the container creates the component and injects its
            // dependencies.
            var book = program.Container.InstantiateComponent<GuiBook>(bookObject);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // These private fields are set through reflection, with an empty layout and default
            // reading settings.
            typeof(GuiBook).GetField("startArgs", flags).SetValue(book, new GuiBook.BookStartArgs { BookLayout = new BookLayout(), ReadingSettings = new ReadingSettings() });
            typeof(GuiBook).GetField("bookInfo", flags).SetValue(book, new BookInfo { Id = 1 });
            var events = program.Resolve<EventManager>();
            events.TriggerEvent(EventManager.Event.OnBeginBook, book, book);
            // A few frames run between beginning and end so the started session is processed
            // before it terminates.
            program.Frames(3);
            events.TriggerEvent(EventManager.Event.OnSessionEndOfBook, book, SessionTermination.EndOfBook);
        }
    }
}
