// Stands in for JSONNode of the ZenFulcrum Embedded Browser, a value returned from page script.
namespace ZenFulcrum.EmbeddedBrowser
{
    public class JSONNode
    {
        public string Value { get; set; }
    }
}
