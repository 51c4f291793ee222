/*
 * Creates a MarkdownImage component on a new GameObject named "URLImage" and gives it the URL to
 * display.
 */
using Zenject;

namespace SytaRen.DI.Factories
{
    public class MarkdownImageFactory : PlaceholderFactory<string, MarkdownImage>
    {
        public class Custom : IFactory<string, MarkdownImage>
        {
            [Inject] public DiContainer Container { private get; set; }

            public MarkdownImage Create(string url)
            {
                var image = Container.InstantiateComponentOnNewGameObject<MarkdownImage>();
                image.gameObject.name = "URLImage";
                image.SetURL(url);
                return image;
            }
        }
    }
}
