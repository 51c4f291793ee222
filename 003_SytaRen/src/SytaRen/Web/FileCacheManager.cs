/*
 * Re-sends requests cached in files, one at a time, in the order GetPresentFiles lists them.
 * FileCacheSender drives a FileCacheIterator: each send's callback moves to the next file only
 * when the previous one ended with status OK. On the first failure, or after the last file, it
 * deletes the files marked complete. Results are kept by request path so that a later cached
 * request can fill a URL parameter from an earlier response.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using Zenject;

namespace SytaRen.Web
{
	public class FileCacheIterator
	{
		private RequestFileCacheManager fileCache;
		private int index;
		private List<string> cachedFiles;
		private Dictionary<string, string> results;
		private HashSet<string> completed;
		
		/// <summary>
		/// Only meaningful after MoveNext has returned true; past the end it is null.
		/// </summary>
		public string Current { get { return cachedFiles.Count > index ? cachedFiles[index] : null; } }

		public FileCacheIterator(RequestFileCacheManager fileCache)
		{
			this.fileCache = fileCache;
			// Starts before the first file so the first MoveNext lands on index 0.
			index = -1;
			cachedFiles = fileCache.GetPresentFiles().ToList();
			results = new Dictionary<string, string>();
			completed = new HashSet<string>();
		}

		public bool MoveNext()
		{
			index += 1;
			return cachedFiles.Count > index;
		}

		public string GetResult(string key)
		{
			return results.ContainsKey(key) ? results[key] : null;
		}

		public bool AtEnd()
		{
			// True while positioned on the last file.
			return index == cachedFiles.Count - 1;
		}

		public void SetResult(string key, string result)
		{
			// Marks the current file for deletion and stores the result under the request path,
			// not the file path.
			completed.Add(Current);
			results[key] = result;
		}

		public void DeleteSuccesses()
		{
			completed.ForEach(p => fileCache.DeleteCache(p));
		}
	}

	public class FileCacheSender
	{
		[Inject]
		public IHttpConnection HttpConnection { private get; set; }
		
		[Inject]
		public RequestFileCacheManager FileCache { private get; set; }

        public void TrySendFileCache()
		{
			FileCacheIterator iterator = new FileCacheIterator(FileCache);
			ResolveNextCacheFile(iterator);
		}

		void ResolveNextCacheFile(FileCacheIterator iterator)
		{
			if (!iterator.MoveNext()) return;
			string path = iterator.Current;
			RequestFileCacheManager.FileCache cache = FileCache.GetFile(path);
			if (cache == null)
			{
				// An unreadable file is passed on with status OK, so it is marked complete,
				// deleted at the end, and does not stop the chain.
				OnSendFileCacheResult(string.Empty, -1, System.Net.HttpStatusCode.OK, iterator);
				Debug.LogWarningFormat("Unable to read (or decrypt) cached file at path: {0}", path);
				return;
			}

			HttpBuilder builder = cache.Request;
			if (cache.Dependency != null)
			{
				// Dependency pairs the path of an earlier request (Item1) with the URL parameter
				// name (Item2) that receives that request's stored response.
				if (iterator.GetResult(cache.Dependency.Item1) != null)
				{
					builder = builder.AddURLParameter(cache.Dependency.Item2, iterator.GetResult(cache.Dependency.Item1));
				}
				else
				{
					// Handled like an unreadable file: reported as OK, so the file is deleted and
					// the chain goes on.
					OnSendFileCacheResult(builder.GetPath(), -1, System.Net.HttpStatusCode.OK, iterator);
					Debug.LogWarningFormat("Unable to resolve cached request's ({0}) dependency: {1}", builder.GetPath(), cache.Dependency);
					return;
				}
			}

			// The status decides whether the chain continues; the body is read through
			// GetJsonBody<long> with -1 as its argument and stored as text for dependants.
			HttpConnection.Send(builder, r => OnSendFileCacheResult(builder.GetPath(), r.GetJsonBody<long>(-1), (System.Net.HttpStatusCode)r.GetResponseCode(), iterator));
        }

		void OnSendFileCacheResult(string cachePath, long response, System.Net.HttpStatusCode status, FileCacheIterator iterator)
		{
			// Track a result here, useful especially if one response is a dependency for another cache.
			if (status == System.Net.HttpStatusCode.OK)
			{
				iterator.SetResult(cachePath, response.ToString());
			}

			// Any non-OK status stops the chain: the failed file and those not yet sent stay
			// cached for a later TrySendFileCache, and only completed ones are deleted.
			if (status == System.Net.HttpStatusCode.OK && !iterator.AtEnd())
			{
				ResolveNextCacheFile(iterator);
			}
			else
			{
				iterator.DeleteSuccesses();

				if (!iterator.AtEnd())
				{
					Debug.LogWarningFormat("Failed to re-send all previously failed uploads.");
				}
			}
		}
	}
}
