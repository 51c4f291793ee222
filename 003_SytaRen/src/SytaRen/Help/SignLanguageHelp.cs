/*
 * Reading help that marks words matching a sign-language highlight set and attaches a video
 * reference to them; its dependency is met only while Audio is enabled. The set is fetched from
 * the injected engine by this class's name in Initialize, and again on the first highlight if none
 * was found then.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Planning;
using UnityEngine;
using Zenject;

namespace SytaRen.Help {

    public class SignLanguageHelp : ReadingHelp, IWordHighlighter, IInitializable {

        public static byte ID = (byte) ReadingHelpType.SignLanguage;

        [Inject]
        public IWordHighlightEngine WordHighlightEngine { get; set; }

        [Inject]
        public IBookWordHighlighter WordHighlighter { get; set; }

        private IWordHighlightSet signLanguageHighlightSet;

        public void Initialize() {
            // Null when the engine holds no set named SignLanguageHelp, for instance before any
            // highlights were loaded.
            signLanguageHighlightSet = WordHighlightEngine.GetHighlightLookup<SignLanguageHelp>();
        }

        public override ReadingHelpType GetHelpType() {
            return ReadingHelpType.SignLanguage;
        }

        public override string GetName() {
            return "readinghelp.signlanguage";
        }

        public override string GetSpriteName() {
            return "dwellhelp_noun_sign_language_661703";
        }

        public override bool IsVisual() {
            return true;
        }

        public override bool DependencySatisfied(IEnumerable<ReadingHelpType> enabledIds) {
            return enabledIds.Contains(ReadingHelpType.Audio);
        }

        public override IEnumerable<ReadingHelpType> ToBeSatisfied(IEnumerable<ReadingHelpType> enabledIds) {
            return this.DependencySatisfied(enabledIds) ? new ReadingHelpType[0] : new[] { ReadingHelpType.Audio };
        }

        void IWordHighlighter.HighLightWord(List<WordMeasure> wordList, int index, Word word, JsonRect rect) {
            if (signLanguageHighlightSet == null) {
                // Once a set is held it is kept; later calls do not look it up again.
                Initialize();
                
                //If nothing still, there was no WordHighlightEngine Present, so just return
                if (signLanguageHighlightSet == null) {
                    return;
                }
            }

            (bool result, string fileName) = signLanguageHighlightSet.ShouldHighlight(wordList, index);

            if (result) {
                // The matched sequence key becomes the video file name, stored in the word's meta
                // under this type, and the word gets a light yellow background (1, 1, 0.6).
                word.AddMeta(typeof(SignLanguageHelp), "https://cdhsign.dk/video/" + fileName + @".mp4");
                WordHighlighter.SetBackgroundColor(word, new Color(1, 1, 0.6f), rect);
            }

        }
    }

}
