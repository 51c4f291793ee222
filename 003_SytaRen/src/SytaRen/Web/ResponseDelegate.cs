using System.Net;

namespace SytaRen.Web
{
  /// <summary>
  /// Called when a response from the server is ready.
  /// </summary>
  /// <typeparam name="T">The type of the response.</typeparam>
  /// <param name="response">The response.</param>
  /// <param name="status">The HTTP status code.</param>
  public delegate void ResponseDelegate<T>(T response, HttpStatusCode status);

  /// <summary>
  /// Modifies a response from the server and its status before it is passed on.
  /// </summary>
  /// <typeparam name="T">The type of the response.</typeparam>
  /// <param name="response">The response.</param>
  /// <param name="status">The HTTP status code.</param>
  public delegate void ResponseModifierDelegate<T>(ref T response, ref HttpStatusCode status);
}
