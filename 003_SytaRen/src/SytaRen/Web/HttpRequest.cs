/*
 * Wraps a UnityWebRequest with an abort flag, a progress value and the stack trace that
 * HttpConnection records when it sends the request.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace SytaRen.Web
{
	public class HttpRequest
	{
		public UnityWebRequest Web { get; private set; } = null;
		public bool IsAborted { get; private set; } = false;

		internal string StackTrace;

		public HttpRequest() { }
        public HttpRequest(UnityWebRequest www)
		{
			this.Web = www;
		}

		public float Status { get { return GetProgress(this.Web); } }

        public void Abort()
		{
			// Set before aborting so the waiting coroutine sees it after its yield and skips the
			// callback.
			IsAborted = true;
			if (Web != null) Web.Abort();
		}

		private float GetProgress(UnityWebRequest request)
		{
			// Get could not be as accurate:
			// https://forum.unity.com/threads/unitywebrequest-send-file-get.483423/#post-4228065
			if (Web == null) return 1;

			// GET reports download progress, other methods upload progress; negative values become
			// 0, and with no request the progress reads as complete (1).
			float progress = request.method.Equals("GET") ? request.downloadProgress : request.uploadProgress;
			return Math.Max(0, progress);
		}
	}
}
