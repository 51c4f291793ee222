/*
 * Turns a word into its morphemes by asking the server, then hands the caller the morphemes joined
 * with "|". If the request fails, it logs a warning-level entry and hands back the original word.
 * Either way the caller gets a string through the callback once the server responds, not before
 * `TransformWord` returns. The server API and error logger are injected by Zenject.
 */
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using System;
using System.Net;
using UnityEngine;
using Zenject;

namespace SytaRen.Help {
    /// <summary>
    /// Provides morpheme action of a word. 
    /// </summary>
    public class MorphemeHelp : ReadingHelp {
        /// <summary>
        /// Zenject sets these injected members. `TransformWord` and the error path use them, so
        /// they must be set before a word is transformed.
        /// </summary>
        [Inject]
        public IServerAPI Server { private get; set; }
        [Inject]
        public IErrorLogger ExceptionLogger { private get; set; }

        public static byte ID = 4;
        private static readonly string MORPHEME_SPLIT_SYMBOL = "|";

        public override string GetName() {
            return "readinghelp.morphemes";
        }

        public override ReadingHelpType GetHelpType() {
            return ReadingHelpType.Morphemes;
        }

        public override string GetSpriteName() {
            return "dwellhelp_morfem";
        }

        public override void TransformWord(string word, string lan, Action<string> callback) {
            // The call is asynchronous. The callback is passed into the success or error handler
            // and invoked there.
            Server.GetWordMorphemes(word, lan, (r, s) => OnMorphemeResponse(r, s, callback),
                (e, s) => OnMorphemeError(e, s, callback, word));
        }

        private void OnMorphemeError(RequestError error, HttpStatusCode status, Action<string> callback, string originalWord) {
            UnityDebug.LogMethod(error, status, callback, originalWord);

            // The message gathers the HTTP status, the error and the word for the logger.
            string message = $"HttpStatus: {status}\nError: {error}\nWord: {originalWord}";

            ExceptionLogger.LogError("NoMorphemesForWord", message, LogType.Warning, false, true);
            // Falling back to the original word means the caller always gets displayable text.
            callback.Invoke(originalWord);
        }

        private void OnMorphemeResponse(System.Collections.Generic.List<string> morphemes, HttpStatusCode status, Action<string> callback) {
            UnityDebug.LogMethod(morphemes.BuildString("+"), status, callback);

            // The same list is joined with "+" for the debug log above and with
            // `MORPHEME_SPLIT_SYMBOL` for the callback.
            string allMorphemes = morphemes.BuildString(MORPHEME_SPLIT_SYMBOL);
            callback.Invoke(allMorphemes);

        }
    }
}
