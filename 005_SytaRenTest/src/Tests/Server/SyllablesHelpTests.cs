/*
 * Asks the Syllables reading help, made through ReadingHelpFactory, to transform a word while the
 * test server answers. With a pupil logged in, the callback receives the word split at its
 * syllables with "•". With nobody logged in, the callback receives the word unchanged and the
 * server's error log gains a NoSyllablesForWord entry.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using SytaRen.DI.Factories;
using SytaRen.Help;
using SytaRen.ServerStandIn;
using SytaRen.TransferModel.Planning;
using Xunit;

namespace SytaRen.Test.Tests.Server
{
    public class SyllablesHelpTests
    {
        [Fact]
        public void WordIsSplitIntoTheSyllablesTheWordsServiceGives()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            // BindHighlighter replaces the word highlighter with a substitute before the roots are
            // made.
            using var program = ServerProgram.Start(BindHighlighter);
            program.LogIn();
            string shown = null;

            // The result comes only through the callback, so shown stays null until the reply is
            // handled.
            program.Resolve<ReadingHelpFactory>().Create(ReadingHelpType.Syllables).TransformWord("kattene", "da-DK", w => shown = w);

            Assert.True(program.RunUntil(() => shown != null));
            Assert.Equal("kat•te•ne", shown);
        }

        [Fact]
        public void RefusedWordKeepsTheWordWholeAndIsLogged()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            var store = server.Services.GetRequiredService<Store>();
            using var program = ServerProgram.Start(BindHighlighter);
            string shown = null;

            // Nobody is logged in, so the service refuses the call.
            program.Resolve<ReadingHelpFactory>().Create(ReadingHelpType.Syllables).TransformWord("kattene", "da-DK", w => shown = w);

            // The test waits for both the callback and the logged error, since either may come
            // first.
            Assert.True(program.RunUntil(() => shown != null && store.Read(s => s.Items("log/error").Any(e => (string) e["error"] == "NoSyllablesForWord"))));
            Assert.Equal("kattene", shown);
        }

        /// <summary>The factory makes every help at once; one of them highlights with an asset the program ships as a prefab.</summary>
        private static void BindHighlighter(Zenject.DiContainer container) => container.BindSubstitute<IBookWordHighlighter>();
    }
}
