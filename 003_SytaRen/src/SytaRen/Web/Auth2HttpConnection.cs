using System;

using UnityEngine.Networking;

using SytaRen;
using SytaRen.Services;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JWT;

using Zenject;

namespace SytaRen.Web {
    /// <summary>
    /// API requests go through apiConn and token requests through authConn. Both exist only after
    /// Initialize, so Send and IsActive depend on it having run.
    /// </summary>
    public class Auth2HttpConnection : IHttpConnection, IInitializable {

        #region Identity Server response body class

        // Backing class for authentication with Identity Server, includes the user token as well as metadata about the token request.
        private class IdentityServerToken {
            [JsonProperty(PropertyName = "access_token")]
            public string AccessToken { get; set; }
            [JsonProperty(PropertyName = "expires_in")]
            public int ExpiresIn { get; set; }
            [JsonProperty(PropertyName = "token_type")]
            public string TokenType { get; set; }

            // Once the token has arrived from the server, open it to retrieve metadata about the session if the secret is known.
            [NonSerialized]
            private JsonWebTokenPayload payload = null;

            /// <summary>
            /// The payload is decoded only once and cached. Later calls return it even if a
            /// different secret is passed.
            /// </summary>
            public JsonWebTokenPayload OpenToken(string clientSecret) {
                if (payload == null) {
                    string payloadJson = new JwtDecoder(new JWT.Serializers.JsonNetSerializer(), new JwtBase64UrlEncoder()).Decode(AccessToken, clientSecret, false);
                    payload = new JsonWebTokenPayload(payloadJson);
                }
                return payload;
            }
        }

        // Class reads in JSON and accessing specific claims it contains as fields.
        private class JsonWebTokenPayload {
            public System.Collections.Generic.Dictionary<string, string> Claims { get; private set; }

            public JsonWebTokenPayload(string jsonPayload) {
                Claims = new System.Collections.Generic.Dictionary<string, string>();
                JToken claims = JObject.Parse(jsonPayload);
                foreach (JProperty result in claims.Children<JProperty>()) {
                    // Each claim is stored as text and parsed again by GetClaim. A missing key
                    // makes GetClaim throw.
                    Claims.Add(result.Name, result.Value.ToString());
                }
            }

            public T GetClaim<T>(string key) {
                return JsonConvert.DeserializeObject<T>(Claims[key]);
            }
        }

        #endregion

        private static readonly string SESSION_HEADER_KEY = "SessionGuid";
        public static readonly string REQUEST_GUID_HEADER_KEY = "RequestGuid";
        private static readonly string AUTH_HEADER_KEY    = "Authorization";
        private static readonly string AUTH_HEADER_VALUE_FORMAT = "Bearer {0}";

        private static readonly string AUTH_TOKEN_PATH = "connect/token";

        // Fields

        private string apiRoot;
        private string authRoot;

        private IHttpConnection apiConn;
        private IHttpConnection authConn;

        private string clientId;
        private string clientSecret;
        private string scope;

        // Field to store the token and any metadata about it
        private IdentityServerToken token = null;

        // Dependencies

        [Inject]
        public HttpConnection.Factory HttpFactory { protected get; set; }

        [Inject]
        public Configuration Configuration { protected get; set; }

        // Constructor

        public Auth2HttpConnection(string apiRoot, string authRoot, string clientId, string clientSecret, string scope) {
            this.apiRoot = apiRoot;
            this.authRoot = authRoot;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.scope = scope;
        }

        // Zenject's IInitializable interface function

        public void Initialize() {
            apiConn = HttpFactory.Create(apiRoot);
            authConn = HttpFactory.Create(authRoot);
        }

        /// <summary>
        /// No headers are added until a token is held. Each call gets a fresh request GUID.
        /// </summary>
        public virtual HttpRequest Send(HttpBuilder builder, Action<HttpResponse> onComplete = null) {
            if (token != null) {
                builder.AddHeader(AUTH_HEADER_KEY, GetTokenHeaderValue());
                builder.AddHeader(SESSION_HEADER_KEY, DRASATORRaygun.SessionGuid);
                builder.AddHeader(REQUEST_GUID_HEADER_KEY, Guid.NewGuid().ToString());
            }
            return apiConn.Send(builder, onComplete);
        }

        /// <summary>
        /// Unlike the builder overload, the session and request GUID headers are always set here.
        /// Only Authorization waits for a token.
        /// </summary>
        public virtual HttpRequest Send(UnityWebRequest requestToLoad, Action<HttpResponse> onComplete = null) {
            requestToLoad.SetRequestHeader(SESSION_HEADER_KEY, DRASATORRaygun.SessionGuid);
            if (token != null) {
                requestToLoad.SetRequestHeader(AUTH_HEADER_KEY, GetTokenHeaderValue());
            }
            requestToLoad.SetRequestHeader(REQUEST_GUID_HEADER_KEY, Guid.NewGuid().ToString());
            return apiConn.Send(requestToLoad, onComplete);
        }

        public virtual HttpRequest Authenticate(string username, string password, Action<long?, HttpResponse> onComplete) {
            HttpBuilder builder = new HttpBuilder()
                .SetPath(AUTH_TOKEN_PATH)
                .AddFormElement("grant_type", "password")
                .AddFormElement("client_id", clientId)
                .AddFormElement("client_secret", clientSecret)
                .AddFormElement("scope", scope)
                .AddFormElement("username", username)
                .AddFormElement("password", password)
                ;
            // If Initialize has not run, this returns null and onComplete is never called.
            return authConn?.Send(builder, (response) => OnAuthResponse(response, onComplete));
        }

        /// <summary>
        /// Restores a token from stored JSON and returns the "id" claim. A missing expires_in also
        /// deserializes to 0, so it is rejected too and null is returned.
        /// </summary>
        public virtual long? Authenticate(string tokenJson) {
            token = JsonConvert.DeserializeObject<IdentityServerToken>(tokenJson, Configuration.JSON_SETTINGS);
            // Do not accept tokens with token expiration zero, as they will be invalidated on the next request
            if (token.ExpiresIn == 0) {
                token = null;
                return null;
            }
            return token.OpenToken(clientSecret).GetClaim<long>("id");
        }

        public virtual bool IsAuthenticated() {
            return token != null;
        }

        public virtual bool IsActive() {
            return apiConn.IsActive() || authConn.IsActive();
        }

        // Response Callbacks

        private void OnAuthResponse(HttpResponse response, Action<long?, HttpResponse> callback) {

            // A 200 response code inherently means that the connection was successful as the username is provided
            if (response.GetResponseCode() == 200) {
                // Process response from Identity Service, which includes new bearer token on success
                token = response.GetJsonBody<IdentityServerToken>();
                // Pass on response for callback in case the response is not valid
                callback.Invoke(token.OpenToken(clientSecret).GetClaim<long>("id"), response);
                return;
            }

            // Any non-200 response reports a null id and leaves any earlier token in place.
            callback.Invoke(null, response);
        }

        private string GetTokenHeaderValue() {
            return string.Format(AUTH_HEADER_VALUE_FORMAT, token.AccessToken);
        }

    }
}
