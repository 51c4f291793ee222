// Stands in for the Unity engine: UnityWebRequest, doing real HTTP through HttpClient. SendWebRequest
// runs the request on a task; the returned operation is done once the response (or the failure) is
// in, so a coroutine that yields it resumes on the next frame after that.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Finish in this stub only gives Success, ConnectionError or ProtocolError, so
        /// DataProcessingError, which Unity reports when a download handler fails on the received
        /// data, never occurs here.
        /// </summary>
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();
        private Dictionary<string, string> m_ResponseHeaders;
        private CancellationTokenSource m_Cancel;
        private UnityWebRequestAsyncOperation m_Operation;
        private volatile bool m_IsDone;
        private volatile bool m_Sent;

        public UnityWebRequest(string url)
            : this(url, "GET")
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }

        public Uri uri
        {
            get { return new Uri(url); }
            set { url = value.AbsoluteUri; }
        }

        public string method { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone { get { return m_IsDone; } }

        public Result result { get; private set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        /// <summary>
        /// Both progress values jump from 0 to 1 with nothing in between, whereas Unity reports
        /// fractional progress as bytes are sent and received.
        /// </summary>
        public float uploadProgress { get { return m_IsDone || m_Sent ? 1f : 0f; } }

        public float downloadProgress { get { return m_IsDone ? 1f : 0f; } }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
            UploadHandlerRaw upload = new UploadHandlerRaw(formData.data);
            upload.contentType = formData.headers["Content-Type"];
            request.uploadHandler = upload;
            return request;
        }

        /// <summary>Escapes a string for a URL query (spaces become '+').</summary>
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        /// <summary>Unescapes a URL query string ('+' becomes a space).</summary>
        public static string UnEscapeURL(string s)
        {
            return WebUtility.UrlDecode(s);
        }

        /// <summary>
        /// After SendWebRequest the message is already built, so a header set then has no effect,
        /// and this stub raises no error for it, unlike Unity, which throws an
        /// InvalidOperationException.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a Request header with a null");
            }
            m_RequestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_RequestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetRequestHeader(string name)
        {
            foreach (KeyValuePair<string, string> header in m_RequestHeaders)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return m_ResponseHeaders;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            }
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, e.Message);
                return m_Operation;
            }
            Task.Run(() => Send(message, m_Cancel.Token));
            return m_Operation;
        }

        public void Abort()
        {
            if (m_Cancel != null && !m_IsDone)
            {
                m_Cancel.Cancel();
            }
        }

        /// <summary>
        /// Dispose here only aborts a running request, while Unity by default also disposes the
        /// upload and download handlers.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }

        private HttpRequestMessage BuildMessage()
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                if (uploadHandler.contentType != null)
                {
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
            }
            foreach (KeyValuePair<string, string> header in m_RequestHeaders)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private async Task Send(HttpRequestMessage message, CancellationToken cancel)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
                {
                    m_Sent = true;
                    byte[] body = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers))
                    {
                        headers[header.Key] = string.Join(", ", header.Value);
                    }
                    m_ResponseHeaders = headers;
                    responseCode = (long)response.StatusCode;
                    if (downloadHandler != null)
                    {
                        downloadHandler.Receive(body, headers);
                    }
                    if (responseCode >= 400)
                    {
                        Finish(Result.ProtocolError, string.Format("HTTP/{0} {1} {2}", response.Version, responseCode, response.ReasonPhrase));
                    }
                    else
                    {
                        Finish(Result.Success, null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, "Request aborted");
            }
            catch (HttpRequestException e)
            {
                Finish(Result.ConnectionError, e.InnerException != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, e.Message);
            }
        }

        private void Finish(Result outcome, string message)
        {
            // A request that reached no server leaves its download buffer empty, not missing.
            if (outcome == Result.ConnectionError && downloadHandler != null && downloadHandler.data == null)
            {
                downloadHandler.Receive(new byte[0], new Dictionary<string, string>());
            }
            result = outcome;
            error = message;
            m_IsDone = true;
            m_Operation.Complete();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; private set; }
    }
}
