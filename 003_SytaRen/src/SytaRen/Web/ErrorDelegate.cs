using System.Net;
using SytaRen.TransferModel.Meta;

namespace SytaRen.Web
{
  /// <summary>
  /// Called when a request to the server failed.
  /// </summary>
  /// <param name="error">The error the server or the connection reported.</param>
  /// <param name="status">The HTTP status code.</param>
  public delegate void ErrorDelegate(RequestError error, HttpStatusCode status);
}
