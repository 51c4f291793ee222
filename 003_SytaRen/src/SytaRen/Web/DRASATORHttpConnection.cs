/*
 * Connection that adds a Client-Version header to every request and then defers to the base class,
 * which adds the bearer token, session and request headers. Its constructor takes the server
 * addresses and client credentials from the Configuration it is given.
 */
using System;

using UnityEngine.Networking;

using SytaRen;
using SytaRen.Services;

using Zenject;

namespace SytaRen.Web {
    public class DRASATORHttpConnection : Auth2HttpConnection {
        private const string HEADER_ACCEPT_ENCODING = "Accept-Encoding";
        private const string HEADER_CLIENT_VERSION = "Client-Version"; 

        public DRASATORHttpConnection(Configuration conf) : base(conf.SERVER_ADDRESS_API, conf.SERVER_AUTH_ADDRESS, conf.SERVER_AUTH_CLIENT_ID, conf.SERVER_AUTH_CLIENT_SECRET, conf.SERVER_AUTH_SCOPE) { }

        public override HttpRequest Send(HttpBuilder builder, Action<HttpResponse> onComplete = null) {
            // Configuration here is the injected property, not the constructor argument, so
            // injection must happen before any Send.
            builder.AddHeader(HEADER_CLIENT_VERSION, Configuration.VERSION);
            return base.Send(builder, onComplete);
        }

        public override HttpRequest Send(UnityWebRequest requestToLoad, Action<HttpResponse> onComplete = null) {
            requestToLoad.SetRequestHeader(HEADER_CLIENT_VERSION, Configuration.VERSION);
            return base.Send(requestToLoad, onComplete);
        }
    }

}
