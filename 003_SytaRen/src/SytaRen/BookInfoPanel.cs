/*
 * Shows one book's details: title, author, publisher, bundles and a stats block of word count,
 * Lix, Lettal and word-type percentages. SetBook fills the labels at once and requests the cover
 * from the server asynchronously; a response is applied only if that book is still the one shown.
 * Passing null hides the panel. The layout is marked dirty after every call so sizes follow the
 * new text.
 */
using SytaRen.Extensions;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using HtmlAgilityPack;
using JWT;
using Newtonsoft.Json;
using SmartLocalization;
using System.Globalization;
using System.Net;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen
{
    public class BookInfoPanel : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container = null;

        [SerializeField]
        private TMP_Text labelTitle = null;

        [SerializeField]
        private Image imgCover = null;

        [SerializeField]
        private TMP_Text labelStats = null;

        [SerializeField]
        private TMP_Text labelMetaAuthor = null;

        [SerializeField]
        private TMP_Text labelMetaPublisher = null;

        [SerializeField]
        private TMP_Text labelMetaBundle = null;

        /// <summary>
        /// Compared in OnBookCoverResponse to drop covers for a book that is no longer shown.
        /// </summary>
        private BookInfo curBook = null;

        [Inject]
        public IServerAPI Server { private get; set; }

        [Inject]
        public CultureInfo Culture { private get; set; }

        private void Start()
        {
            imgCover.preserveAspect = true;
        }

        private void Update()
        {

        }

        public void SetBook (BookInfo book) {
            curBook = book;
            if (book != null)
            {
                labelTitle.SetText(book.Metadata.Title);
                labelMetaAuthor.SetText(string.Format("{0}: {1}\n", LanguageManager.Instance.GetTextValue("book.author"), book.Metadata.Creator));
                labelMetaPublisher.SetText(string.Format("{0}: {1}\n", LanguageManager.Instance.GetTextValue("book.publisher"), book.Metadata.Publisher));
                labelMetaBundle.SetText(string.Format("{0}: {1}\n", LanguageManager.Instance.GetTextValue("book.bundle"),
                    book.BookBundles?.Count > 0 ? book.BookBundles.BuildString(bb => bb.Name, ", ") : "-"));
                labelStats.SetText(buildStatsText(book));

                // Cleared at once so the previous book's cover is not shown while the request is
                // pending.
                imgCover.SetSprite(null);
                // The lambda captures this book so the response can be matched against curBook.
                Server.GetBookCover(book.Id, (r, s) => OnBookCoverResponse(book, r, s));
            }

            // A null book hides the panel; the labels keep their previous text.
            gameObject.SetActive(book != null);

            this.SecureComponent<LayoutElementProxy>().SetDirty();
        }

        private string buildStatsText(BookInfo book)
        {
            StringBuilder stats = new StringBuilder();
            stats.Append(string.Format("{0}: {1}\n", LanguageManager.Instance.GetTextValue("book.words"), book.Metadata.WordCount));
            // Lix is shown with one decimal, e.g. 38.46 as "38.5".
            stats.Append(string.Format("{0}: {1:0.0}\n", LanguageManager.Instance.GetTextValue("book.lix"), book.Metadata.Lix));
            stats.Append(string.Format("{0}: {1}\n", LanguageManager.Instance.GetTextValue("book.let"),
                (book.Metadata.Lettal > 0) ? book.Metadata.Lettal.ToLocalString(0, Culture, true) : LanguageManager.Instance.GetTextValue("main.unknown")
                ));
            foreach (string wordTypeTitleKey in book.Metadata.WordTypeCounts.Keys)
            {
                // Share of the total word count, e.g. 250 of 1000 gives "25%"; 100d makes the
                // division floating point.
                string percentage = string.Format("{0:0}%", (100d * book.Metadata.WordTypeCounts[wordTypeTitleKey] / book.Metadata.WordCount));
                stats.Append(string.Format("{0}: {1}\n", LanguageManager.Instance.GetTextValue(wordTypeTitleKey), percentage));
            }

            return stats.ToString();
        }
        
        private void OnBookCoverResponse(BookInfo book, Sprite response, HttpStatusCode status)
        {
            if (curBook == book) { 
                // A null sprite is replaced by the missing-sprite placeholder.
                imgCover.SetSprite(response == null ? DRASATORUtils.GetMissingSprite() : response);
            }
        }
    }
}
