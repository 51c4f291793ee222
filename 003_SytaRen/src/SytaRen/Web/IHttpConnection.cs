using System;
using UnityEngine.Networking;

namespace SytaRen.Web
{
	/// <summary>
	/// Sends HTTP requests to one server and holds its authentication.
	/// </summary>
	public interface IHttpConnection
	{
		HttpRequest Send(HttpBuilder builder, Action<HttpResponse> onComplete = null);

		HttpRequest Send(UnityWebRequest request, Action<HttpResponse> onComplete = null);

		bool IsActive();

		bool IsAuthenticated();

		HttpRequest Authenticate(string username, string password, Action<long?, HttpResponse> onComplete);

		long? Authenticate(string tokenJson);
	}
}
