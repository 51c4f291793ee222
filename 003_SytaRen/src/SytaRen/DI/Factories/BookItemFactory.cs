/*
 * Each call loads the BookItem prefab from Resources through the container and gives it the book
 * info and the restart and continue flags. The caller receives an initialized row.
 */
using SytaRen.TransferModel.Book;
using Zenject;

namespace SytaRen.DI.Factories
{
    public class BookItemFactory : PlaceholderFactory<BookInfo, bool, bool, BookItem>
    {
        public class Custom : IFactory<BookInfo, bool, bool, BookItem>
        {
            private const string RESOURCE_PATH = "Instantiate/General/BookItem";

            [Inject] public DiContainer Container { private get; set; }

            public BookItem Create(BookInfo book, bool canRestart, bool canContinue)
            {
                var row = Container.InstantiatePrefabResourceForComponent<BookItem>(RESOURCE_PATH);
                // The info is set after instantiation, so anything in the prefab's Awake still
                // sees an empty row.
                row.SetBookInfo(book, canRestart, canContinue);
                return row;
            }
        }
    }
}
