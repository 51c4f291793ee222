// Stands in for the promise type of the ZenFulcrum Embedded Browser. Without a browser engine no
// promise is ever resolved, so the handlers given to Done are never called.
using System;

namespace ZenFulcrum.EmbeddedBrowser
{
    public interface IPromise<PromisedT>
    {
        void Done(Action<PromisedT> onResolved);
    }

    internal class Promise<PromisedT> : IPromise<PromisedT>
    {
        public void Done(Action<PromisedT> onResolved)
        {
        }
    }
}
