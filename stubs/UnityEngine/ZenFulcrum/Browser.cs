// Stands in for Browser of the ZenFulcrum Embedded Browser, a Chromium view drawn into the UI.
// There is no browser engine here: a URL is only remembered, no page ever loads, and so the ready,
// load and script callbacks never come.
using System;
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class Browser : MonoBehaviour
    {
        public Action onNavStateChange;

        public Action<JSONNode> onLoad;

        public string Url { get; private set; }

        public CookieManager CookieManager { get; } = new CookieManager();

        public void LoadURL(string url, bool force)
        {
            Url = url;
        }

        public void Resize(int width, int height)
        {
        }

        public void WhenLoaded(Action callback)
        {
        }

        public void WhenReady(Action callback)
        {
        }

        public IPromise<JSONNode> EvalJS(string script, string scriptURL = "scripted command")
        {
            return new Promise<JSONNode>();
        }
    }

    public class CookieManager
    {
        public IPromise<object> ClearAll()
        {
            return new Promise<object>();
        }
    }
}
