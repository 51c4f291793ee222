/*
 * Reading help that asks the server to split a word into syllables and hands back the syllables
 * joined by a bullet through the caller's callback. On a failed request the error is logged and
 * the callback gets the original word unchanged.
 */
using System.Collections.Generic;
using System.Net;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using Zenject;

namespace SytaRen.Help {

    public class SyllablesHelp : ReadingHelp {

        public static byte ID = (byte) ReadingHelpType.Syllables;

        private static readonly string SYLLABLE_SPLIT_SYMBOL = "•";

        [Inject]
        public IServerAPI Server { private get; set; }

        [Inject]
        public IErrorLogger ExceptionLogger { private get; set; }

        public override ReadingHelpType GetHelpType() {
            return ReadingHelpType.Syllables;
        }

        public override string GetName() {
            return "readinghelp.syllables";
        }

        public override string GetSpriteName() {
            return "dwellhelp_sylabel";
        }

        /// <summary>
        /// The result arrives later through callback, not as a return value; each handler below
        /// ends in one callback call.
        /// </summary>
        public override void TransformWord(string word, string lan, System.Action<string> callback) {
            Server.GetWordSyllables(word, lan,
                (r, s) => OnSyllableResponse(r, s, callback),
                (e, s) => OnSyllableError(e, s, callback, word)
            );
        }

        private void OnSyllableError(RequestError error, HttpStatusCode status, System.Action<string> callback, string originalWord) {

            string errorMsg = $"HttpStatus: {status}\nError: {error}\nWord: {originalWord}";

            // Status, error and word go into one message, logged as an exception under the key
            // NoSyllablesForWord.
            ExceptionLogger.LogError("NoSyllablesForWord", errorMsg, UnityEngine.LogType.Exception);

            callback(originalWord);
        }

        private void OnSyllableResponse(List<string> syllables, HttpStatusCode status, System.Action<string> callback) {
            // The HTTP status is not used on success.
            string updatedText = syllables.BuildString(SYLLABLE_SPLIT_SYMBOL);
            callback(updatedText);
        }

    }

}
