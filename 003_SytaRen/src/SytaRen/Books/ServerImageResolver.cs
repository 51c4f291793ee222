/*
 * Fetches book images from the server and reports each result to a SpriteDelegate. GetImageAsync
 * chooses the request from the id: the cover tag asks for the cover, and without a layout it asks
 * for the image with zero token bounds. With a layout, it looks up the page whose ImageKey matches
 * the id and sends that page's token bounds, falling back to the cover otherwise. Every reply,
 * success or failure, goes through OnResponse, which logs misses before passing the result on.
 */
using System.Linq;
using System.Net;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Meta;
using SytaRen.Web;
using UnityEngine;
using Zenject;

namespace SytaRen.Books
{
    public class ServerImageResolver : IImageResolver
    {
        /// <summary>
        /// Zenject creates the resolver through this factory, taking BookInfo and BookLayout as its
        /// arguments. The [Inject] properties are then filled in after the constructor runs.
        /// </summary>
        public class Factory : PlaceholderFactory<BookInfo, BookLayout, ServerImageResolver>
        {}

        public static readonly string COVER_TAG = "[cover]";

        BookInfo info;
        BookLayout layout;

        [Inject]
        public IServerAPI Server { private get; set; }

        [Inject]
        public IErrorLogger ExceptionLogger { private get; set; }

        [Inject]
        public DRASATORRaygun DRASATORRaygun { private get; set; }

        public ServerImageResolver(BookInfo info, BookLayout layout = null)
        {
            this.info = info;
            this.layout = layout;
        }

        public void GetImageAsync(string id, SpriteDelegate onResponse)
        {
            if (id == COVER_TAG) {
                Server.GetBookCover(info.Id, (Sprite r, HttpStatusCode s) => OnResponse(id, r, onResponse, s));
            } else if (layout == null) {
                Server.GetBookImage(info.Id, id, 0, 0, (Sprite r, HttpStatusCode s) => OnResponse(id, r, onResponse, s),
                                    (RequestError e, HttpStatusCode s) => OnResponse(id, null, onResponse, s));
            } else {
                // FirstOrDefault on key-value pairs gives a default pair with a null Value when no
                // page matches, which the checks below depend on.
                var page = layout.data.Where(kv => kv.Value.ImageKey == id).FirstOrDefault();

                int startToken = -1;
                int endToken = -1;
                if (page.Value != null) {
                    startToken = page.Value.TokenBounds.First;
                    endToken = page.Value.TokenBounds.Second;
                }
                // Only a matched page with a key above zero asks for the image itself. No match,
                // or a key of 0 or less, falls back to the cover.
                if (page.Value != null && page.Key > 0) {
                    Server.GetBookImage(info.Id, id, startToken, endToken, (Sprite r, HttpStatusCode s) => OnResponse(id, r, onResponse, s),
                                        (RequestError e, HttpStatusCode s) => OnResponse(id, null, onResponse, s));
                } else {
                    // Cover requests pass no error callback, unlike the image requests.
                    Server.GetBookCover(info.Id, (Sprite r, HttpStatusCode s) => OnResponse(id, r, onResponse, s));
                }
            }
        }

        void OnResponse(string id, Sprite img, SpriteDelegate onResponse, HttpStatusCode status)
        {
            // A null sprite counts as a failure. It is logged as a Unity warning, through
            // ExceptionLogger under "BookImageMiss", and through DRASATORRaygun with the title,
            // book id, image key and HTTP status.
            if (img == null) {
                string msg = string.Format("Failed to load book (id={0}) image from server with key \"{1}\"", info.Id, id);
                Debug.LogWarningFormat(msg);
                ExceptionLogger.LogError("BookImageMiss", msg);
                DRASATORRaygun.LogErrorToRaygun("Failed to load Image: {2} in {0}({1}) Status: {3}({4})", info.Metadata.Title, info.Id, id, status, (int)status);
            }

            if (onResponse == null) {
                return;
            }
            // The callback is still called with a null sprite on failure, so callers have to
            // handle a missing image.
            onResponse(id, img);
        }
    }
}
