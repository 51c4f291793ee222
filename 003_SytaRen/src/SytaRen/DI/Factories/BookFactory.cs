/*
 * Builds the two book kinds through the injected container, so both constructors also receive
 * injected dependencies. The raw string and book info, or the bytes and book info, are passed as
 * extra arguments. Zenject matches these extra arguments by type. The nested Thin and Zip classes
 * are the placeholder factories that callers resolve.
 */
using SytaRen.Books;
using SytaRen.TransferModel.Book;
using Zenject;

namespace SytaRen.DI.Factories
{
    public class BookFactory : IFactory<string, BookInfo, DrasatorThinBook>, IFactory<byte[], BookInfo, DrasatorBook>
    {
        /// <summary>
        /// The container is set by property injection, so it is null if this factory is created
        /// outside Zenject.
        /// </summary>
        [Inject] public DiContainer Container { private get; set; }

        public DrasatorThinBook Create(string rawContent, BookInfo info)
        {
            return Container.Instantiate<DrasatorThinBook>(new object[] {rawContent, info});
        }

        public DrasatorBook Create(byte[] drasatorBookBytes, BookInfo info)
        {
            // The trailing true is passed as an extra argument to DrasatorBook alongside the bytes
            // and info.
            return Container.Instantiate<DrasatorBook>(new object[]{drasatorBookBytes, info, true});
        }

        public class Thin : PlaceholderFactory<string, BookInfo, DrasatorThinBook>
        {
        }

        public class Zip : PlaceholderFactory<byte[], BookInfo, DrasatorBook>
        {
        }
    }
}
