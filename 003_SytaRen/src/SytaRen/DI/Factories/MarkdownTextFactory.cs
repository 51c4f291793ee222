/*
 * Creates a medium table text prefab, then adds MarkdownText to that same GameObject so it works
 * next to the prefab's TMP_Text. Finally, it sets the markdown source.
 */
using TMPro;
using Zenject;

namespace SytaRen.DI.Factories
{
    public class MarkdownTextFactory : PlaceholderFactory<string, MarkdownText>
    {
        public class Custom : IFactory<string, MarkdownText>
        {
            [Inject] public DiContainer Container { private get; set; }

            public MarkdownText Create(string markdownText)
            {
                var tmpPrefab = Container.InstantiatePrefabResourceForComponent<TMP_Text>(
                    "Instantiate/Table/TableTextMedium");
                // InstantiateComponent adds the component to the existing GameObject and injects
                // it.
                var text = Container.InstantiateComponent<MarkdownText>(tmpPrefab.gameObject);
                text.gameObject.name = "URLImage";
                text.SetText(markdownText);
                return text;
            }
        }
    }
}
