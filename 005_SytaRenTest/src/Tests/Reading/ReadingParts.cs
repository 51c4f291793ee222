using System.Collections.Generic;
using System.Reflection;
using NSubstitute;
using SytaRen.Books;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.Screen.Controller;
using SytaRen.TransferModel.Book;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Test.Tests.Reading
{
    /// <summary>
    /// What the reading screen's prefabs would give the jobs under test: the components the
    /// BookWord, Page and PageLoader prefabs carry, made through the container with only the
    /// serialized parts those jobs touch.
    /// </summary>
    internal static class ReadingParts
    {
        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        /// <summary>Adds T to a new inactive GameObject through the container, so Awake waits for activation.</summary>
        public static T Component<T>(DiContainer container, Transform parent = null) where T : Component
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            return container.InstantiateComponent<T>(go);
        }

        /// <summary>A BookWord: the measured label and its two buttons.</summary>
        public static Word Word(DiContainer container, Transform parent = null)
        {
            var go = new GameObject("BookWord", typeof(RectTransform), typeof(TMP_TextMeasured));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var word = container.InstantiateComponent<Word>(go);
            Set(word, "wordButton", go.AddComponent<Button>());
            Set(word, "addButton", go.AddComponent<Button>());
            return word;
        }

        /// <summary>
        /// Binds the measurer (a BookWord kept under a holder, as WordLayoutGroup.Initialize
        /// would place it) and the Word and Page factories.
        /// </summary>
        public static void BindPageParts(TestProgram program)
        {
            var container = program.Container;
            container.BindSubstitute<IScreenController>();
            container.Rebind<IMeasurer>().FromInstance(Word(container, new GameObject("Measurers").transform));
            container.BindSubstitute<Word.Factory>(f => f.Create().Returns(c => Word(container)));
            container.BindSubstitute<Page.Factory>(f => f.Create().Returns(c =>
            {
                var page = Component<Page>(container);
                var area = Component<WordReLayoutGroup>(container, page.transform);
                Set(page, "relayoutArea", area);
                Set(page, "image", area.gameObject.AddComponent<Image>());
                Set(page, "imageContainer", page.GetComponent<RectTransform>());
                return page;
            }));
        }

        /// <summary>A page loader set up as GuiBook.LoadBook sets it for a thin book with this text.</summary>
        public static PageLoader Loader(TestProgram program, string content)
        {
            var info = new BookInfo { Id = 1, Metadata = new ZipBookMeta { Title = "Test", Language = "da" } };
            var book = program.Resolve<BookFactory.Thin>().Create(content, info);
            var loader = program.Container.InstantiateComponentOnNewGameObject<PageLoader>();
            loader.Init(new GameObject("Pages", typeof(RectTransform)).GetComponent<RectTransform>());
            var layout = loader.CreateLayoutMeasures();
            // GuiBook sets this from its page container, which spans the layout's page.
            typeof(PageLoader).GetProperty("PagePosition").SetValue(loader, new Rect(0, 0, layout.GetLayoutWidth(), layout.GetLayoutHeight()));
            loader.SetTokens(new LazyTokenLoader(book), book, "da");
            loader.Font = "Quicksand";
            // GuiBook gives the loader the help overlay's highlighters; these tests use none.
            Set(loader, "wordHighlighters", new List<IWordHighlighter>());
            return loader;
        }
    }
}
