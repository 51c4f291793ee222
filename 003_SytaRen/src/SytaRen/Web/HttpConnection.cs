/*
 * Sends requests to one server root and reports when tracked requests start and finish. Both Send
 * overloads wrap the UnityWebRequest in an HttpRequest, take a stack trace from DRASATORRaygun and
 * run WaitForRequest as a coroutine on the runner's MonoBehaviour. The result therefore arrives
 * through onComplete after Send has returned. WaitForRequest registers a key, waits for the
 * response, logs it, calls the callback and removes the key; each change fires an open or close
 * event with the new count, and IsActive reports whether any keys remain.
 */
using SytaRen.EyeTracking;
using SytaRen.Services;
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

namespace SytaRen.Web
{
	public class HttpConnection : IHttpConnection
	{
		[Inject]
		public EventManager EventManager { private get; set; }

		[Inject]
		public Configuration Configuration { private get; set; }

		[Inject]
		public IUnityRunner Runner { private get; set; }

		[Inject]
		public DRASATORRaygun DRASATORRaygun { private get; set; }

		public class Factory : Zenject.PlaceholderFactory<string, HttpConnection> { }

		/// <summary>
		/// Applied to every request that does not carry its own root.
		/// </summary>
		private string urlRoot;
		/// <summary>
		/// Holds one fresh object per tracked request in flight; only their identity matters.
		/// </summary>
		private List<object>  activeConnections;

        public HttpConnection(string urlRoot)
		{
			this.urlRoot = urlRoot;
			activeConnections = new List<object>();
		}

		public HttpRequest Send(HttpBuilder builder, Action<HttpResponse> onComplete = null)
		{
			// Add url root if not set.
			if (!builder.HasURLRoot()) builder = builder.SetURLRoot(urlRoot);

			// ToString redacts the Authorization header and password form field before this is
			// logged.
			Debug.Log(builder.ToString());

			HttpRequest request = new HttpRequest(builder.Build());
			request.StackTrace = this.DRASATORRaygun.ObtainStackTrace(true);
			Runner.GetMono().StartCoroutine(WaitForRequest(request, onComplete, DateTime.Now, builder.ToTrack()));
			return request;
		}

		public HttpRequest Send(UnityWebRequest request, Action<HttpResponse> onComplete = null)
		{
			// Add url root and plain path if not present
			if (!request.url.StartsWith("file:///"))
				request.url = string.Format("{0}/{1}", urlRoot, GetPath(request.url));

			if (Configuration.DEBUG) UnityDebug.LogMethod(request.url, onComplete);

			HttpRequest httpRequest = new HttpRequest(request);
			httpRequest.StackTrace = this.DRASATORRaygun.ObtainStackTrace(true);
			// Raw requests are always tracked.
			Runner.GetMono().StartCoroutine(WaitForRequest(httpRequest, onComplete, DateTime.Now, true));
			return httpRequest;
		}

		/// <summary>
		/// A plain connection holds no token: authentication is Auth2HttpConnection's, which sends
		/// its token requests over a plain connection.
		/// </summary>
		public bool IsAuthenticated() => false;

		public HttpRequest Authenticate(string username, string password, Action<long?, HttpResponse> onComplete) => null;

		public long? Authenticate(string tokenJson) => null;

        public bool IsActive()
		{
			lock (activeConnections)
			{
			    return activeConnections.Count > 0;	
			}
		}

		void RegisterConnection(object key)
		{
			lock (activeConnections)
			{
			    activeConnections.Add(key);
			    EventManager.TriggerEvent(EventManager.Event.OnServerConnOpened, Runner.GetMono(), activeConnections.Count);
			}
		}

		void RemoveConnection(object key)
		{
			lock (activeConnections)
			{
			    activeConnections.Remove(key);
			    EventManager.TriggerEvent(EventManager.Event.OnServerConnClosed, Runner.GetMono(), activeConnections.Count);
			}
		}


		object GetPath(string url)
		{
			// Splits the rest on the first '/' only, dropping empty parts, and keeps what follows
			// the host; with no '/' the whole string is returned.
			string[] splitUrl = url.TrimStart("http://").TrimStart("https://").Split(new char[]{'/'}, 2, StringSplitOptions.RemoveEmptyEntries);
			return splitUrl.Length > 1 ? splitUrl[1] : splitUrl[0];
		}

		HttpBuilder BasicBuilder(string path)
		{
			return new HttpBuilder().SetURLRoot(urlRoot).SetPath(path);
		}

		Dictionary<string, string> GetJsonHeaders()
		{
			return new Dictionary<string, string>{{ "Content-Type", "application/json" }};
		}

		IEnumerator WaitForRequest(HttpRequest request, Action<HttpResponse> onComplete, DateTime startTime, bool toTrack)
		{
			// A new object per call, so removal takes out exactly this request's entry.
			object key = new object();
			if (toTrack) RegisterConnection(key);
			
			UnityWebRequestAsyncOperation token = request.Web.SendWebRequest();
			yield return token;

			// An aborted request skips logging and the callback but still reaches the removal
			// below.
			if (!request.IsAborted)
			{

            if (request.Web.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.LogWarning(request.Web.error);
                Debug.LogWarning(request.StackTrace);
            }
            
			try
            {
                HttpResponse response = new HttpResponse(request.Web);
                if (Configuration.DEBUG)
                {
                    // With DEBUG on, the body, cut to 5000 characters, and the captured stack
                    // trace are logged too.
                    string body = request.Web.isDone ? response.GetBody() : "LOADING...";
                    double duration = (DateTime.Now - startTime).TotalMilliseconds;
                    string msg = string.Format("HTTP RESPONSE {0} (Time={1:0.}ms Size={2}):\nRequest: {3}\nHeaders: {4}\nBody: {5}", response.GetResponseCode(), duration, body == null ? "?" : body.Length + "", request.Web.uri, response.GetHeaders().BuildString(kv => string.Format("\"{0}\": \"{1}\"", kv.Key, kv.Value), ", "), body.Truncate(5000));

                    // 2xx codes go to the normal log, any other code to warnings.
                    if (response.GetResponseCode() >= 200 && response.GetResponseCode() < 300)
                    {
                        Debug.Log(msg);
						Debug.Log(request.StackTrace);
                    }
					else
					{
						Debug.LogWarning(msg);
						Debug.LogWarning(request.StackTrace);
					}
                }
                else
                {
                    double duration = (DateTime.Now - startTime).TotalMilliseconds;
                    string msg = string.Format("HTTP RESPONSE {0} (Time={1:0.}ms Size={2}):\nRequest: {3}\nHeaders: {4}", response.GetResponseCode(), duration, request.Web.isDone ? response.GetBodyBytes().Length + "" : "?", request.Web.uri, response.GetHeaders().BuildString(kv => string.Format("\"{0}\": \"{1}\"", kv.Key, kv.Value), ", "));

                    if (response.GetResponseCode() >= 200 && response.GetResponseCode() < 300)
                    {
                        Debug.Log(msg);
                    }
                    else
                    {
                        Debug.LogWarning(msg);
                    }
                }

                // Invoke callbacks
                if (onComplete != null) onComplete(response);
			}
			catch (Exception e)
			{
				// An exception from logging or from onComplete is logged and rethrown, which ends
				// the coroutine.
				Debug.LogException(e);
				// The rethrow ends the coroutine, so the key is removed here before it.
				if (toTrack) RemoveConnection(key);
				throw;
			}
			}
			// Reached on both the normal and the aborted path.
			if (toTrack) RemoveConnection(key);

			yield return 0;
		}
	}
}
