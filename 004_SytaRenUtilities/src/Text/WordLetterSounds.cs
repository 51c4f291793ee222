/*
 * Parses a bracketed mapping text into a tree of letter-to-sound mappings. From that tree it
 * answers questions about the spelled word, the flat list of sounds, and which characters belong
 * to which sound. Leaf maps pair a letter string with its sounds, and composite maps group the
 * leaves written inside parentheses. For index lookups, each top-level parenthesised group is
 * merged into a single leaf, so a group's letters and sounds move together. The merged list is
 * built on first use and cached in a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Utilities.Extensions;

/// <summary>
/// A class that represents segments of a word and their corresponding sounds.
/// </summary>
namespace SytaRen.Utilities.Text {
    public class WordLetterSounds {
        public const string SOUND_SILENT = "_SIL_";
        
        private const string ARROW = "->";

        /// <summary>
        /// Root of the parsed mapping; both constructor branches store a CompositeLetterMap here.
        /// </summary>
        private ILetterMap tree;

        public string Word
        {
            get { return tree.GetLeafs().BuildString(l => l.Letter); }
            set { this.SetWord(value); }
        }

        public IEnumerable<string> Sounds
        {
            get { return tree.GetLeafs().SelectMany(l => l.Sounds); }
        }

        public int Count
        {
            get { return tree.GetLeafs().Count(); }
        }

        /// <summary>
        /// Filled lazily by GetMergedParanthesis and not reset anywhere in this class.
        /// </summary>
        private List<LetterMap> mergedParanthesis;

        public WordLetterSounds(string mappingString) {
            if (mappingString == null) {
                this.tree = new CompositeLetterMap();
            } else {
                // Outer square brackets are stripped before parsing; Trim removes any run of them
                // at either end.
                this.tree = new CompositeLetterMap(mappingString.Trim('[', ']'));    
            }
        }

        public IEnumerable<LetterMap> GetRawParts() {
            return tree.GetLeafs();
        }

        public List<LetterMap> GetMergedParanthesis() {
            if (this.mergedParanthesis == null) {
                this.mergedParanthesis = MergeParanthesis().ToList();
            }
            return this.mergedParanthesis;
        }

        public List<KeyValuePair<string, LetterMap>> GetSoundSequence() {
            var mergedParts = GetMergedParanthesis();
            // Yields one entry per sound, each paired with the merged map it came from. A map with
            // two sounds appears twice; a map with no sounds contributes nothing.
            return mergedParts.SelectMany(l => l.Sounds.Select(s => new KeyValuePair<string, LetterMap>(s, l))).ToList();
        }

        public int[] GetCharIndexes(int soundIndex) {
            // Finds the merged map that owns the sound at soundIndex. First throws if soundIndex
            // is past the last sound.
            var clusterWithIndex = GetSoundSequence().Skip(soundIndex).First().Value;
            var start =
                GetMergedParanthesis().TakeWhile(l => l != clusterWithIndex).Sum(l => l.Letter.Length);
            var length = clusterWithIndex.Letter.Length;
            // Enumerable.Range takes a start and a count.
            return Enumerable.Range(start, length).ToArray();
        }

        public int GetSoundIndex(int charIndex) {
            var mergedParts = GetMergedParanthesis();
            // l is the running count of characters covered so far; the first map whose end passes
            // charIndex owns that character.
            for (int i = 0, l = 0; i < mergedParts.Count; i++) {
                l += mergedParts[i].Letter.Length;
                if (l > charIndex) {
                    // Returns the index of that map's first sound, the sum of sound counts before
                    // it. For maps "th" and "e" with one sound each, charIndex 2 gives 1.
                    return i == 0 ? 0 : mergedParts.Take(i).Sum(ll => ll.Sounds.Length);
                }
            }
            // An error occurred.
            return -1;
        }

        public class LetterMap : ILetterMap {
            public string Letter { get; set; }
            public string[] Sounds { get; set; }

            public LetterMap(string textFormat) {
                // The text has the form "letter -> sounds", with sounds separated by spaces. Text
                // without the arrow has no parts[1], and reading it throws.
                var parts = textFormat.Split(new[] {ARROW}, StringSplitOptions.None);
                this.Letter = parts[0].Trim();
                this.Sounds = parts[1].Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            }

            public LetterMap(string letter, params string[] sounds) {
                this.Letter = letter;
                this.Sounds = sounds;
            }

            public IEnumerable<LetterMap> GetLeafs() {
                yield return this;
            }

            public override string ToString() {
                return string.Format("{0} {2} {1}", Letter, Sounds.BuildString(" "), ARROW);
            }
        }

        /// <summary>
        /// A group of child maps parsed from comma-separated text, where a parenthesised part
        /// becomes a nested group.
        /// </summary>
        private class CompositeLetterMap : ILetterMap {
            public IEnumerable<ILetterMap> Children {
                get { return children; }
            }

            private List<ILetterMap> children = new List<ILetterMap>();

            public CompositeLetterMap(params ILetterMap[] children) {
                this.children.AddRange(children);
            }

            public CompositeLetterMap(string textFormat) {
                // In the odd case the first and last letters are brackets, just remove them.
                if (textFormat.StartsWith("(") && textFormat.EndsWith(")")
                    && textFormat.ToCharArray().Count(c => c.Equals('(')) == 1) {
                    textFormat = textFormat.Substring(1, textFormat.Length - 2);
                }

                // Consumes textFormat from the front, one child at a time, until nothing is left.
                while (textFormat.Length > 0) {
                    if (textFormat.StartsWith("(")) {
                        // Try to read a composite map.
                        var splitText = textFormat.Split(new[] { ')' }, 2).Select(s => s.Trim());
                        // Everything up to the first ')' becomes the group's text, minus the
                        // opening '('.
                        children.Add(new CompositeLetterMap(splitText.First().Substring(1)));

                        // Leading commas and spaces before the next child are dropped.
                        textFormat = splitText.Count() > 1 ? splitText.Second().Trim(',', ' ') : "";
                    } else {
                        // Try to read a simple letter map.
                        var splitText = textFormat.Split(new[] { ',' }, 2).Select(s => s.Trim());
                        children.Add(new LetterMap(splitText.First()));
                        textFormat = splitText.Count() > 1 ? splitText.Second() : "";
                    }
                }
            }

            public IEnumerable<LetterMap> GetLeafs() {
                return this.children.SelectMany(c => c.GetLeafs());
            }

            public override string ToString() {
                return String.Format("({0})", children.BuildString(", "));
            }
        }

        public interface ILetterMap {
            IEnumerable<LetterMap> GetLeafs();
        }

        private IEnumerable<LetterMap> MergeParanthesis() {
            // Top-level leaves pass through as the same objects, while each top-level group
            // becomes one newly built leaf.
            if (this.tree is LetterMap) {
                yield return this.tree as LetterMap;
            } else if (this.tree is CompositeLetterMap) {
                foreach (var child in (this.tree as CompositeLetterMap).Children) {
                    if (child is LetterMap) {
                        yield return child as LetterMap;
                    } else {
                        yield return MergeMaps(child as CompositeLetterMap);
                    }
                }
            }
        }

        private LetterMap MergeMaps(CompositeLetterMap parent) {
            var leafs = parent.GetLeafs();            
            // The merged leaf holds the leaves' letters built into one string in leaf order, and
            // all of their sounds in sequence.
            return new LetterMap(leafs.BuildString(s => s.Letter), leafs.SelectMany(s => s.Sounds).ToArray());
        }

        private void SetWord(string wordForm) {
            var maps = GetRawParts().ToList();
            // Assigns one character to each raw leaf, so the word length must equal the leaf
            // count. Multi-letter leaves are reduced to a single character.
            if (wordForm.Length == maps.Count) {
                for (int i = 0; i < maps.Count; i++) {
                    maps[i].Letter = wordForm[i].ToString();
                }
            } else {
                throw new ArgumentOutOfRangeException(wordForm,
                    String.Format("The given word ({0}) does not fit the number of mappings ({1}).",
                    wordForm, maps.Count));
            }
        }

        public override string ToString() {
            var maps = this.tree.ToString();
            // The root composite's outer parentheses are replaced by square brackets, matching the
            // constructor's input form.
            return string.Format("[{0}]", maps.StartsWith("(") ? maps.Substring(1, maps.Length-2) : maps);
        }
    }
}
