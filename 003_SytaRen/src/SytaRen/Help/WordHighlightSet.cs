/*
 * Indexes word sequences for highlighting: every word of every sequence maps, lowercased, to the
 * sequences it appears in and its position there. ShouldHighlight uses the word at a given index
 * to pull candidate sequences, aligns each one so that word sits at its stored position, and
 * returns the key of the first one that matches all surrounding words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Highlighting;
using Zenject;

namespace SytaRen.Help {

    public class WordHighlightSet : IWordHighlightSet {

        public string Name { get; private set; }

        /// <summary>
        /// Each entry is (position in sequence, full sequence, sequence key), so an n-word sequence
        /// is listed under each of its n words.
        /// </summary>
        private Dictionary<string, List<(int, List<string>, string)>> LookupTable = new Dictionary<string, List<(int index, List<string> wordSequence, string fileName)>>();

        public void LoadSet(string name, List<HighlightSequence> data) {
            Name = name;
            // Loading replaces earlier contents entirely; name and entries come only from the
            // latest call.
            LookupTable.Clear();

            foreach (HighlightSequence highlightSequence in data) {
                for (int i = 0; i < highlightSequence.words.Count; i++) {
                    List<(int index, List<string> wordSequence, string fileName) > lookupList = GetOrCreateWordLookupList(highlightSequence.words[i]);
                    lookupList.Add((i, highlightSequence.words, highlightSequence.key));
                }
            }

            SortLookupTables();
        }

        // Sort the look-up tables in descending order where longest sequences are prioritized
        private void SortLookupTables() {
            
            foreach (KeyValuePair<string, List<(int index, List<string> wordSequence, string fileName)>> kv in LookupTable) {
                
                if (kv.Value.Count > 1) {
                    // Ties on length go to the entry with the lower position in its sequence.
                    kv.Value.Sort((seq1, seq2) => {
                        if (seq1.wordSequence.Count > seq2.wordSequence.Count) {
                            return -1;
                        } else if (seq1.wordSequence.Count < seq2.wordSequence.Count) {
                            return 1;
                        } else {
                            return seq1.index - seq2.index;
                        }
                    });
                }
            }
        }

        private List<(int, List<string>, string)> GetOrCreateWordLookupList(string word) {

            word = word.ToLower();

            if (!LookupTable.TryGetValue(word, out List<(int index, List<string> wordSequence, string fileName)> list)) {
                list = new List<(int index, List<string> wordSequence, string fileName)>();
                LookupTable.Add(word, list);
            }
            return list;
        }

        public (bool, string) ShouldHighlight(List<WordMeasure> words, int index) {

            string curWord = words[index].Word.ToLower();

            if (!LookupTable.TryGetValue(curWord, out List<(int index, List<string> wordSequence, string fileName)> WordSequences)) {
                return (false, null);
            }

            foreach ((int sequenceIndex, List<string> sequence, string fileName) in WordSequences) {

                //If the sequence index is higher that the one we are about to check, the word will not be satisfied, so we continue
                if (sequenceIndex > index) {
                    continue;
                }

                // If we don't have enough words to satisfy the sequence, continue
                if (index + (sequence.Count - sequenceIndex - 1) >= words.Count) {
                    continue;
                }

                // Example: sequences [good, morning] (key A) and [morning] (key B); at index 1 of
                // "good morning all", A is tried first with position 1, starts at word 0 and
                // matches both words, so (true, A) is returned; for "bad morning" A fails and B
                // matches.
                int wordIndex = index - sequenceIndex;
                bool result = true;

                //Check that all of our words match
                foreach (string s in sequence) {
                    // Sequence words are compared ignoring case, in line with the lowercased
                    // lookup keys; the first mismatch abandons this candidate.
                    if (string.Compare(words[wordIndex++].Word, s, true) != 0) {
                        result = false;
                        break;
                    }
                }

                if (result) {
                    return (true, fileName);
                }
            }

            return (false, null);
        }

    }

}
