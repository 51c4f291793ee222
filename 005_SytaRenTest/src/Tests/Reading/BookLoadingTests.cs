/*
 * Builds books with the two BookFactory kinds, a zip archive and a plain text paired with a
 * BookInfo, and reads them through LazyTokenLoader. The tests check where each kind takes its
 * title, Lix and cover from, and that the token stream opens with the cover's image token and a
 * page token before the text. Further checks cover image lookup and caching, reading past the end,
 * the scopes still open at an index, and use after Dispose.
 */
using System.IO;
using System.Linq;
using System.Net;
using Ionic.Zip;
using NSubstitute;
using SytaRen.Books;
using SytaRen.DI.Factories;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Web;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    public class BookLoadingTests
    {
        /// <summary>
        /// The thin book takes its title, Lix and Id from this info. The zip book's meta.json
        /// overrides the title and Lix.
        /// </summary>
        private static readonly BookInfo Info = new BookInfo { Id = 3, Metadata = new ZipBookMeta { Title = "Ræven", Lix = 9 } };

        private static byte[] Zip(params (string name, byte[] bytes)[] entries)
        {
            // The archive is built in memory and must be saved before the stream's bytes are
            // taken.
            using var zip = new ZipFile();
            foreach (var (name, bytes) in entries)
            {
                zip.AddEntry(name, bytes);
            }
            using var stream = new MemoryStream();
            zip.Save(stream);
            return stream.ToArray();
        }

        private static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

        [Fact]
        public void ZipBookReadsItsMetaAndGivesTheCoverPageBeforeTheText()
        {
            using var program = new TestProgram();
            var png = new Texture2D(3, 2).EncodeToPNG();
            var bytes = Zip(
                ("meta.json", Text("{\"title\":\"Ræven og musen\",\"content\":\"tekst.txt\",\"cover\":\"forside.png\",\"lix\":12.5,\"word_count\":4}")),
                ("tekst.txt", Text("Ræven [b]løb[/b]\nhjem. [page] Slut")),
                ("forside.png", png));

            var book = program.Resolve<BookFactory.Zip>().Create(bytes, Info);
            var tokens = new LazyTokenLoader(book);

            Assert.Equal(("Ræven og musen", 12.5f, 4), (book.Title, book.Lix, book.WordCount));
            var expected = DrasatorBookUtils.GetImageToken("forside.png")
                .Concat(new[] { DrasatorBookUtils.TOKEN_PAGE, "Ræven", "[b]", "løb", "[/b]", "hjem.", "[page]", "Slut" });
            Assert.Equal(expected, tokens.GetRange(0, 9));
            // Reading past the tokens gives null instead of throwing.
            Assert.Null(tokens[10]);
            // Word indexes skip tags, so "Ræven" is word 0 and "løb" is word 1.
            Assert.Equal("løb", book.GetWord(1));
            Assert.Equal(new[] { "forside.png" }, book.GetImageIds());
            Assert.Equal(bytes, book.GetBytes());
            var cover = book.GetImage("forside.png");
            Assert.Equal((3, 2), (cover.texture.width, cover.texture.height));
            // The second call gives back the same sprite, so a decoded image is cached. An unknown
            // id gives null.
            Assert.Same(cover, book.GetImage("forside.png"));
            Assert.Null(book.GetImage("mangler.png"));
        }

        [Fact]
        public void ThinBookTakesItsMetaFromTheInfoAndItsCoverFromTheServer()
        {
            using var program = new TestProgram();
            var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            // Arg.InvokeDelegate calls the callback at once with the sprite and OK, so the cover
            // arrives before the assertions.
            program.Resolve<IServerAPI>().GetBookCover(3, Arg.InvokeDelegate<ResponseDelegate<Sprite>>(sprite, HttpStatusCode.OK));

            var book = program.Resolve<BookFactory.Thin>().Create("Dear Watson, [br] Goodbye!", Info);
            var tokens = new LazyTokenLoader(book);
            Sprite received = null;
            book.GetImageAsync(book.CoverId, (id, s) => received = s);

            // The Lix of 9 and the BookId of 3 come from Info, since a thin book has no meta of
            // its own.
            Assert.Equal(("Ræven", 9f, 3L), (book.Title, book.Lix, book.BookId));
            var expected = DrasatorBookUtils.GetImageToken(ServerImageResolver.COVER_TAG)
                .Concat(new[] { DrasatorBookUtils.TOKEN_PAGE, "Dear", "Watson,", "[br]", "Goodbye!" });
            Assert.Equal(expected, tokens.GetRange(0, 6));
            Assert.Null(tokens[7]);
            Assert.Same(sprite, received);
        }

        [Fact]
        public void TokenLoaderReportsTheScopesStillOpenAtAnIndex()
        {
            using var program = new TestProgram();
            var book = program.Resolve<BookFactory.Thin>().Create("[h1] Kapitel [/h1] [b] Ræven [i] løb [/i] hjem", Info);
            var tokens = new LazyTokenLoader(book);

            // Index 9 is "løb": bold, italic and the front page's [page] are open; the header and
            // the cover image are shut.
            Assert.Equal(new[] { "b", "i", "page" }, tokens.GetOpenScopes(9).OrderBy(s => s));
            // Two tokens on, past [/i], only bold and the front page stay open.
            Assert.Equal(new[] { "b", "page" }, tokens.GetOpenScopes(11).OrderBy(s => s));
            tokens.Dispose();
            // Once disposed, the loader throws on indexing instead of returning null.
            Assert.Throws<System.ObjectDisposedException>(() => tokens[0]);
        }
    }
}
