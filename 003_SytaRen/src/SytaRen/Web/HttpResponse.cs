using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using SytaRen.Utilities.Extensions;
using System.Text;

namespace SytaRen.Web
{
	/// <summary>
	/// HttpResponse provides a way to isolate the actual UnityWebRequest library from our dependency on it in our code.
	/// </summary>
	public class HttpResponse
	{
        // the actual unity web request
        private UnityWebRequest www;

        private const string HEADER_CONTENT_TYPE = "Content-Type";

        // the request stuff
        private int responseCode;
        private Dictionary<string,string> headers;
        private byte[] bytes;
        private string body = null; // this should be lazy loaded by GetBody()

        // json global settings
        private static readonly JsonSerializerSettings JSON_SETTINGS = new JsonSerializerSettings() {
            TypeNameHandling = TypeNameHandling.None
        };

		/// <summary>
		/// Takes in a completed UnityWebRequest and intializes this instance of responses.
		/// </summary>
		/// <param name="www">The UnityWebRequest that is already awaited.</param>
		public HttpResponse(UnityWebRequest www)
		{
			this.www = www;
            this.responseCode = (int)www.responseCode;
            this.headers = www.GetResponseHeaders();
            // Status, headers and body are copied out now so later reads do not depend on the
            // request object's state.
            this.bytes = ExtractBodyBytes(www);
		}

        /// <summary>
        /// Extracts the body bytes, and handles gzip json if it ever happens.
        /// </summary>
        /// <param name="www">The completed UnityWebRequest.</param>
        /// <returns>The (decompressed) body bytes.</returns>
        private byte[] ExtractBodyBytes(UnityWebRequest www)
        {
            byte[] data = www.downloadHandler.data;

            string contentEncoding = www.GetResponseHeader("Content-Encoding");
            // The comparison is exact and case-sensitive; any other Content-Encoding value leaves
            // the bytes exactly as downloaded.
            if (contentEncoding == "gzip")
            {
                // The raw download is read again here rather than through data, so both branches
                // start from the same bytes.
                using (var ms = new System.IO.MemoryStream(www.downloadHandler.data))
                using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var out_ms = new System.IO.MemoryStream())
                {
                    // The whole decompressed body is held in memory; a truncated or corrupt gzip
                    // stream throws out of the constructor.
                    gzip.CopyTo(out_ms);
                    return out_ms.ToArray();
                }
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Gets the internal UnityWebRequest object.
        /// </summary>
        /// <returns>The UnityWebRequest object used to construct this WebResponse instance.</returns>
        public UnityWebRequest GetUnityWebRequest()
        {
            return www;
        }

        /// <summary>
        /// Gets the body as bytes.
        /// </summary>
        /// <returns>The body as a byte received from the network.</returns>
        public byte[] GetBodyBytes()
        {
            return bytes;
        }

        /// <summary>
        /// Gets the text body of the response.
        /// </summary>
        /// <returns>The text body of the response.</returns>
        public string GetBody()
        {
            // The decode runs at most once; if bytes is null, body stays null and every call
            // returns null.
            if (body == null && bytes != null)
            {
                body = Encoding.UTF8.GetString(bytes);
            }
            return body;
        }

        /// <summary>
        /// Gets whether the server returns a body or not.
        /// </summary>
        /// <returns>Whether the server returns a body or not.</returns>
        public bool HasBody()
        {
            return bytes != null && bytes.Length > 0;
        }

        /// <summary>
        /// Parses the response body as JSON.
        /// </summary>
        /// <typeparam name="T">The object to parse into.</typeparam>
        /// <returns>The parsed object.</returns>
        public T GetJsonBody<T>()
        {
            try
            {
                // TypeNameHandling.None keeps the JSON from choosing which .NET type gets created.
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(this.GetBody(), JSON_SETTINGS);
                return parsed;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Error in WWWResponse.GetJsonBody: " + e.ToString());
                // Rethrowing with "throw e" resets the stack trace to this method.
                throw e;
            }
        }

        /// <summary>
        /// Parses the body as JSON, or returns default.
        /// </summary>
        /// <typeparam name="T">The object to view</typeparam>
        /// <param name="defaultObject">The default.</param>
        /// <returns>The actual object result.</returns>
        public T GetJsonBody<T>(T defaultObject)
        {
            try
            {
                string result = this.GetBody();
                // An empty or whitespace body returns the default without parsing, and any parse
                // error also falls back to it.
                if (String.IsNullOrWhiteSpace(result))
                {
                    return defaultObject;
                }
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result, JSON_SETTINGS);
                return parsed;
            }
            catch (Exception)
            {
                return defaultObject;
            }
        }

        /// <summary>
        /// Gets the response code.
        /// </summary>
        /// <returns>The response code of the request.</returns>
        public int GetResponseCode()
        {
            return responseCode;
        }

        /// <summary>
        /// Gets the header with name.
        /// </summary>
        /// <param name="key">The Header key.</param>
        /// <returns>The value of the header.</returns>
        public string GetHeader(string key)
        {
            // Returns null for a missing key; the key must match in the dictionary's own comparer
            // casing.
            return headers.ContainsKey(key) ? headers[key] : null;
        }

        /// <summary>
        /// Gets the headers.
        /// </summary>
        /// <returns>The full list of headers.</returns>
        public Dictionary<string,string> GetHeaders()
        {
            return headers;
        }

        /// <summary>
        /// Gets the content type of the response.
        /// </summary>
        /// <returns>Returns the content type</returns>
        public string GetContentType()
        {
            return GetHeader(HEADER_CONTENT_TYPE);
        }

		/// <summary>
		/// A pretty status code printout for mainly debugging
		/// </summary>
		/// <returns>A string representation of the response</returns>
		public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("WWWResponse: Code=");
            sb.Append(www.responseCode);
            sb.Append("\nHeaders=");
            sb.Append(GetHeaders().BuildString(kv => $"\t{kv.Key}={kv.Value}", "\n"));
            // GetBody returns null when there are no bytes, so Length here needs a body to be
            // present.
            string body = GetBody();
            sb.Append("\nBody(");
            sb.Append(body.Length);
            sb.Append(")=");
            // Bodies of 5000 characters or more are replaced by a placeholder to keep log lines
            // short.
            sb.Append(body.Length < 5000 ? body : "<TOO DAMN LONG>");
            return sb.ToString();
        }

        /// <summary>
        /// Converts a response line into a status code.
        /// </summary>
        /// <param name="statusLine">First line ofthe response</param>
        /// <returns>Response code.</returns>
        private int parseResponseCode(string statusLine)
        {
            int result = 0;

            if (statusLine != null)
            {
                // Expects a line like "HTTP/1.1 200 OK": the second field is the code and at least
                // three fields are required.
                string[] statusSplit = statusLine.Split(' ');
                if (statusSplit.Length < 3)
                {
                    Debug.LogError("invalid response status: " + statusLine);
                }
                else
                {
                    if (!Int32.TryParse(statusSplit[1], out result))
                    {
                        Debug.LogError("invalid response code: " + statusSplit[1]);
                    }
                }
            }
            // Returns 0 for a null, malformed or non-numeric status line.
            return result;
        }
    }
}
