/*
 * Builds HTTP requests fluently and turns them into UnityWebRequest objects. Setters return the
 * same instance so calls chain, and Build then picks a form POST, a raw-body request or a GET from
 * what was set. The JsonProperty attributes give the builder a serialized form, with the raw body
 * carried as UTF-8 text through Body, so a request can be stored and rebuilt later. ToString
 * writes a log line with the Authorization header and any password form field redacted.
 */
using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

namespace SytaRen.Web
{
	public class HttpBuilder
	{
		public class Factory : PlaceholderFactory<HttpBuilder> { }

		/// <summary>
		/// Raw request body or file data; skipped by JSON, which carries it through Body instead.
		/// </summary>
		[JsonIgnore]
		public byte[] bodyBytes = null;
		/// <summary>
		/// Read by HttpConnection through ToTrack to decide whether the request counts as an active
		/// connection.
		/// </summary>
		[JsonIgnore]
		private bool toTrack = true;

		[Inject]
		public JsonSerializerSettings JsonSettings { private get; set; }

		[JsonProperty(PropertyName = "url_root")]
		public string UrlRoot { get; set; }
		private static readonly string REDACTED = "[***REDACTED***]";
		
        [JsonProperty(PropertyName = "url_path")]
		private string Path { get; set; }
		[JsonProperty(PropertyName = "method")]
		private HttpMethod Method { get; set; }
		[JsonProperty(PropertyName = "headers")]
		public Dictionary<string, string> Headers { get; set; }
		[JsonProperty(PropertyName = "url_params")]
		public Dictionary<string, string> UrlParams { get; set; }
		
		[JsonProperty(PropertyName = "form")]
		public Dictionary<string, string> FormElements { get; set; }

        private static readonly string FILE_IDENTIFIER = "file";
        private static readonly string FILE_FIELD = "file";
        [JsonProperty(PropertyName = "filename")]
        public string Filename { get; set; }

        [JsonProperty(PropertyName = "body")]
        public string Body
		{
			get
			{
				// Default to string.Empty (instead of null)
				return bodyBytes == null ? string.Empty : Encoding.UTF8.GetString(bodyBytes);
			}
			set
			{
				// Allow nulled out values
				bodyBytes = value == null ? null : Encoding.UTF8.GetBytes(value);
			}
		}

		public HttpBuilder()
		{
			Headers = new Dictionary<string, string>();
			FormElements = new Dictionary<string, string>();
			UrlParams = new Dictionary<string, string>();
			// Implicit lets Build choose POST when a body is present and GET otherwise.
			Method = HttpMethod.Implicit;
		}

		// Helper Methods

		public bool HasURLRoot()
		{
			return UrlRoot != null;
		}

		public bool HasBody()
		{
			return bodyBytes != null;
		}

		public string GetURL()
		{
			return BuildURL(UrlRoot, Path, UrlParams);
		}

		public string GetPath()
		{
			return Path;
		}

		public string GetBody(Encoding encoding)
		{
			return HasBody() ? encoding.GetString(bodyBytes) : string.Empty;
		}

		public bool ToTrack()
		{
			return toTrack;
		}

		// Setters

		public HttpBuilder SetURL(string url)
		{
			UnityDebug.LogMethod(url);
			
			string[] splitUrl = url.Split(new char[]{'?'}, 2);
			SetURLRoot(splitUrl[0]);
			if (splitUrl.Length > 1)
			{
				string[] splitParams = splitUrl[1].Split(new char[]{'&'}, StringSplitOptions.RemoveEmptyEntries);
				foreach (string param in splitParams)
				{
					string[] splitParam = param.Split(new char[]{'='}, 2);
					// A parameter with no '=' gets an empty value. Keys and values are
					// decoded here and escaped again in BuildURL.
					AddURLParameter(UnityWebRequest.UnEscapeURL(splitParam[0]), splitParam.Length > 1 ? UnityWebRequest.UnEscapeURL(splitParam[1]) : string.Empty);
				}
			}

			return this;
		}

		public HttpBuilder SetPath(string path)
		{
			Path = path;
			return this;
		}

		public HttpBuilder SetPath(string pathFormat, params object[] formatArguments)
		{
			return SetPath(string.Format(pathFormat, formatArguments));
		}

        public HttpBuilder SetURLRoot(string urlRoot)
		{
			UrlRoot = urlRoot;
			return this;
		}

		public HttpBuilder SetHttpMethod(HttpMethod method)
		{
			Method = method;
			return this;
		}

		public HttpBuilder AddHeader(string key, string value)
		{
			// Replaces any value already stored under the key.
			Headers[key] = value;
			return this;
		}

		public HttpBuilder AddHeaders(IEnumerable<KeyValuePair<string, string>> headers)
		{
			Headers.AddRange(headers);
			return this;
		}

		public HttpBuilder AddURLBoolParameter(string key, bool value)
		{
			// Convert.ToByte maps true to 1 and false to 0, so the parameter is sent as '1' or
			// '0'.
			return AddURLParameter(key, Convert.ToByte(value));
		}

		public HttpBuilder AddURLParameter(string key, object value)
		{
			// A null value is skipped with a warning; a repeated key overwrites the earlier value.
			if (value != null)
			{
				UrlParams[key] = value.ToString();
			}
			else
			{
				Debug.LogWarning("HttpBuilder: Unable to add URL parameter with null value for key \"" + key + "\"");
			}
			return this;
		}

		public HttpBuilder AddURLParams(IEnumerable<KeyValuePair<string,object>> parameters)
		{
			parameters.ForEach(kv => AddURLParameter(kv.Key, kv.Value));
			return this;
		}

		public HttpBuilder AddFormElement(string key, string value)
		{
			if (value == null) value = string.Empty;

			// Dictionary.Add throws on a key already present, unlike the header and URL parameter
			// setters; null values are stored as empty strings.
			FormElements.Add(key, value);
			return this;
		}

		public HttpBuilder AddFormElements(IEnumerable<KeyValuePair<string,string>> elements)
		{
			FormElements.AddRange(elements);
			return this;
		}

		public HttpBuilder SetBody(string text)
		{
			// Replaces any earlier body, including file bytes.
			bodyBytes = Encoding.UTF8.GetBytes(text);
			SetContentType("text/plain");
			return this;
		}

		public HttpBuilder AddFileToBody(byte[] bytes)
		{
			return AddFileToBody(bytes, FILE_FIELD);
		}

		public HttpBuilder AddFileToBody(byte[] bytes, string filename)
		{
			// Also adds the text field file=file; that key is what makes Build use a form and
			// attach bodyBytes as binary data under the field 'file' with this filename.
			AddFormElement(FILE_IDENTIFIER, FILE_FIELD);
			bodyBytes = bytes;
			Filename = filename;

            return this;
        }

		public HttpBuilder SetJsonBody(object jsonSerializable, bool explicitType = false)
		{
			JsonSerializerSettings settings;
			// explicitType serializes with fresh settings that write type names for objects;
			// otherwise the injected settings are used.
			if (explicitType)
			{
				settings = new JsonSerializerSettings
				{
					TypeNameHandling = TypeNameHandling.Objects
				};
			}
			else
			{
				settings = JsonSettings;
			}

			string json = JsonConvert.SerializeObject(jsonSerializable, settings);
			SetBody(json);
			
			// Must come after SetBody, which sets text/plain; this replaces it.
			SetContentType("application/json");
			return this;
		}
		
		public HttpBuilder SetContentType(string value)
		{
			Headers["Content-Type"] = value;
			return this;
		}

		public HttpBuilder SetToTrack(bool toTrack = true)
		{
			this.toTrack = toTrack;
			return this;
		}

		// Builder

		public UnityWebRequest Build()
		{
			string url = GetURL();

			UnityWebRequest www;
			// Any form element forces a form POST, whatever Method says.
			if (FormElements.Count > 0)
			{
				WWWForm form = new WWWForm();
				foreach (KeyValuePair<string, string> keyValue in FormElements)
				{
					form.AddField(keyValue.Key, keyValue.Value);
				}

				if (FormElements.ContainsKey(FILE_IDENTIFIER))
				{
					form.AddBinaryData(FILE_FIELD, bodyBytes, Filename);
				}

				www = UnityWebRequest.Post(url, form);
			}
			else if (Method == HttpMethod.Post || (Method == HttpMethod.Implicit && bodyBytes != null)) // Use this option to force POST with no body or no form elements
			{
				// Post gives 'POST' from the upper-cased enum name, and Implicit only reaches here
				// with a body, so it also gives POST. A Get method with a body skips this branch
				// and the body is not sent.
				string method = Method == HttpMethod.Implicit ? "POST" : Method.ToString().ToUpper();
				www = new UnityWebRequest(url, method);
				if (bodyBytes != null) www.uploadHandler = new UploadHandlerRaw(bodyBytes);
				www.downloadHandler = new DownloadHandlerBuffer();
			}
			else
			// GET
			{
				www = UnityWebRequest.Get(url);
			}

            // Redundant for Post due to Content-Type being added by form / Body SetJsonBody
            SetWWWHeaders(www, Headers);

			return www;
		}

		private void SetWWWHeaders(UnityWebRequest www, Dictionary<string, string> headers)
		{
			// Every builder header is set on the request after it has been created, in dictionary
			// order.
			headers.ForEach(h => www.SetRequestHeader(h.Key, h.Value));
		}

        public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			
			builder.Append("WWWBuilder: ");
			builder.Append("URL=");
			builder.Append(GetURL());
			builder.Append("\nMethod=");
			builder.Append(Method);
			builder.Append("\nHeaders=[");
			// Key matches for redaction ignore case; the body is printed in full.
			builder.Append(Headers.BuildString(kv => string.Format("{0}={1}", kv.Key, kv.Key.Equals("Authorization", System.StringComparison.InvariantCultureIgnoreCase) ? REDACTED : kv.Value), ","));
			builder.Append("]\nForm Elements=[");
			builder.Append(FormElements.BuildString(kv => string.Format("{0}={1}", kv.Key, kv.Key.Equals("password", System.StringComparison.InvariantCultureIgnoreCase) ? REDACTED : kv.Value), "&"));
			builder.Append("]\nBody(" + (bodyBytes == null ? 0 : bodyBytes.Length) + ")=\"");
			builder.Append(bodyBytes == null ? string.Empty : Encoding.UTF8.GetString(bodyBytes));
			builder.Append('"');
			return builder.ToString();
		}

		private string BuildURL(string urlRoot, string path, Dictionary<string, string> urlParams)
		{
			// With no parameters no '?' is added.
			if (urlParams.Count == 0)
			{
				return string.Format("{0}{1}", urlRoot, GetSafePath());
			}
			else
			{
				// Keys and values are escaped here, in dictionary order.
				return string.Format("{0}{1}?{2}", urlRoot, GetSafePath(), urlParams == null ? string.Empty : urlParams.BuildString(kv => string.Format("{0}={1}", UnityWebRequest.EscapeURL(kv.Key), UnityWebRequest.EscapeURL(kv.Value)), "&"));
			}
		}

		private string GetSafePath()
		{
			if (Path == null) return string.Empty;
			return '/' + Path.TrimStart('/', '\\');
		}

		public enum HttpMethod
		{
			Implicit, Get, Post
		}
	}
}
