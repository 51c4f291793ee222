/*
 * Describes where each word of a book sits on each rendered page and builds a flat index over that
 * data. BookLayout maps page keys to PageLayout, and each page holds its WordMeasure list with
 * rectangles, character widths and token indices. The back-references PageLayout.Parent and
 * WordMeasure.Parent are filled either when a page is added through AddPageMeasures or by the
 * OnDeserialized callbacks after JSON reading. BookLayoutLookup walks the pages once to number
 * words and lines consecutively across the whole book. WordMeasure converts between raw and
 * cleaned word widths using per-character widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Book
{
    public class BookLayout
    {
        /// <summary>
        /// Maps page keys to layouts. Add pages through AddPageMeasures so the page's Parent is
        /// set; writing to the dictionary directly skips that.
        /// </summary>
        [JsonProperty(PropertyName = "pages")]
        public Dictionary<int, PageLayout> data;

        [JsonProperty(PropertyName = "screen_res")]
        public short[] Resoultion
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "layout_version")]
        public short LayoutVersion
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "book_id")]
        public long BookId
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "book_version")]
        public int BookVersion
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "font")]
        public string Font
        {
            get;
            set;
        }
        [JsonIgnore]
        private BookLayoutLookup _lookup;
        /// <summary>
        /// Built from the pages present on first access and then cached, so pages added later
        /// through AddPageMeasures do not appear in it.
        /// </summary>
        [JsonIgnore]
        public BookLayoutLookup Lookup
        {
            get
            {
                if (_lookup == null)
                {
                    _lookup = new BookLayoutLookup(this);
                }
                return _lookup;
            }
        }

        public BookLayout()
        {
            data = new Dictionary<int, PageLayout>();
        }
        /// <summary>
        /// Json.NET calls this after filling the object; it restores each page's Parent, which is
        /// not serialized.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            data.Values.ForEach(p => p.Parent = this);
        }
        public void AddPageMeasures(int page, PageLayout layout)
        {
            // Replaces any page already stored under the same key.
            data[page] = layout;
            layout.Parent = this;
        }
    }
    /// <summary>
    /// One word in the book-wide sequence. index is its position in that sequence, page is the key
    /// of its page, line is the global line index, and lineIndex is its offset inside that line.
    /// </summary>
    public class BookLayoutWordEntry
    {
        public int index;
        public int page;
        public int line;
        public int lineIndex;
        public int layoutIndex;
    }
    /// <summary>
    /// firstWord and lastWord are inclusive sequential word indices. centerY is the mean of the
    /// words' rect centre Y once the line is closed.
    /// </summary>
    public class BookLayoutLineEntry
    {
        public int firstWord;
        public int lastWord;
        public int page;
        public int index;
        public float centerY;
    }
    /// <summary>
    /// firstLine and lastLine are inclusive global line indices; index is the page key.
    /// </summary>
    public class BookLayoutPageEntry
    {
        public int firstLine;
        public int lastLine;
        public int index;
    }
    public class BookLayoutLookup
    {
        public Dictionary<int, BookLayoutWordEntry> Words { get; private set; }
        public Dictionary<int, BookLayoutPageEntry> Pages { get; private set; }
        public Dictionary<int, BookLayoutLineEntry> Lines { get; private set; }
        public Dictionary<int, int> WordTranslation { get; private set; }
        private BookLayout bookLayout;
        /// <summary>
        /// Numbers words and lines consecutively over all pages, in the dictionary's enumeration
        /// order rather than sorted key order. Pages without words get no page entry and use up no
        /// line or word numbers.
        /// </summary>
        public BookLayoutLookup(BookLayout bookLayout)
        {
            this.bookLayout = bookLayout;
            Words = new Dictionary<int, BookLayoutWordEntry>();
            Pages = new Dictionary<int, BookLayoutPageEntry>();
            Lines = new Dictionary<int, BookLayoutLineEntry>();
            WordTranslation = new Dictionary<int, int>();

            int lineIndex = 0;
            int wordIndex = 0;
            foreach (KeyValuePair<int, PageLayout> kvp in bookLayout.data)
            {
                if (kvp.Value.Words.Count == 0)
                {
                    continue;
                }

                // Each page entry records the line counter at the start of the page as firstLine;
                // lastLine is updated as each new line opens.
                BookLayoutPageEntry pageEntry = new BookLayoutPageEntry()
                {
                    index = kvp.Key,
                    firstLine = lineIndex
                };
                Pages.Add(pageEntry.index, pageEntry);
                // minY is reset for each page. A word opens a new line only when its truncated Y
                // is below every Y seen earlier on the page, so the first word always opens one
                // and the rest join the current line. Example: Y values 700, 700, 680, 681 yield
                // the lines [0,1] and [2,3].
                int minY = int.MaxValue;
                BookLayoutLineEntry currLine = null;
                foreach (WordMeasure word in kvp.Value.Words)
                {
                    int wordY = (int)word.Rect.Y;

                    if (wordY < minY)
                    {
                        minY = wordY;
                        if (currLine != null)
                        {
                            // Closes the previous line by turning its summed centre Y into a mean;
                            // for example, centres 705 and 707 over two words give 706.
                            currLine.centerY /= (currLine.lastWord - currLine.firstWord + 1);
                        }
                        currLine = new BookLayoutLineEntry()
                        {
                            page = pageEntry.index,
                            index = lineIndex++,
                            firstWord = wordIndex,
                            centerY = 0
                        };
                        Lines.Add(currLine.index, currLine);
                        pageEntry.lastLine = currLine.index;
                    }
                    else if (wordY > minY)
                    {
                        wordY = (int)(wordY * 1.0);
                    }

                    BookLayoutWordEntry wordEntry = new BookLayoutWordEntry()
                    {
                        page = pageEntry.index,
                        line = currLine.index,
                        index = wordIndex,
                        lineIndex = wordIndex - currLine.firstWord
                    };

                    wordIndex++;
                    // Maps the measure's own WordIndex to the sequential index; a repeated
                    // WordIndex overwrites the earlier mapping.
                    WordTranslation[word.WordIndex] = wordEntry.index;
                    currLine.centerY += word.Rect.Center.Y;

                    Words.Add(wordEntry.index, wordEntry);
                    currLine.lastWord = wordEntry.index;
                }

                // Closes the page's last line, which no later word would close.
                if (currLine != null)
                {
                    currLine.centerY /= (currLine.lastWord - currLine.firstWord + 1);
                }
            }
        }
    }
    public class PageLayout
    {
        [JsonIgnore]
        public BookLayout Parent
        {
            get; set;
        }
        /// <summary>
        /// The Order values fix the member order in the written JSON: is_last, imageKey, imageRect,
        /// token_bounds, words, centerWords, endTokens.
        /// </summary>
        [JsonProperty(PropertyName = "is_last", Order = 0)]
        public bool IsLastPage
        {
            get;
            set;
        }
        /// <summary>
        /// Inclusive range of token indices on the page. The constructor sets (-1,-1), so a page
        /// without bounds contains only token -1.
        /// </summary>
        [JsonProperty(PropertyName = "token_bounds", Order = 3)]
        public JsonTuple<int, int> TokenBounds
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "words", Order = 4)]
        public List<WordMeasure> Words
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "imageRect", Order = 2)]
        public JsonRect ImageRect
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "imageKey", Order = 1)]
        public string ImageKey
        {
            get;
            set;
        }

        /// <summary>
        /// Keys are written as strings. The TypeConverter attribute on WordHelpPair lets Json.NET
        /// turn each key into text such as WordHelpPair[12|3] and parse it back.
        /// </summary>
        [JsonProperty(PropertyName = "centerWords", Order = 5)]
        public Dictionary<WordHelpPair, WordMeasure> CenterWords
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "endTokens", Order = 6)]
        public long? EndTokens
        {
            get;
            set;
        }

        public PageLayout()
        {
            TokenBounds = new JsonTuple<int, int>(-1, -1);
            Words = new List<WordMeasure>();
            CenterWords = new Dictionary<WordHelpPair, WordMeasure>();
        }

        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // Parent is not serialized, so it is restored here on every word and centre word.
            Words.ForEach(w => w.Parent = this);
            CenterWords.Values.ForEach(w => w.Parent = this);
        }

        [JsonIgnore]
        public WordMeasure this[int wordIndex]
        {
            get
            {
                // Linear search by WordIndex; returns null when no word matches.
                return this.Words.FirstOrDefault(w => w.WordIndex == wordIndex);
            }
        }

        public bool ContainsToken(int tokenIndex)
        {
            return TokenBounds.First <= tokenIndex && tokenIndex <= TokenBounds.Second;
        }

        public bool IsValid()
        {
            // Every rect must start strictly above zero on both axes; a page with no words counts
            // as valid.
            return this.Words.All(w => w.Rect.X > 0 && w.Rect.Y > 0);
        }

        [System.ComponentModel.TypeConverter(typeof(WordHelpPair))]
        public class WordHelpPair : System.ComponentModel.TypeConverter
        {
            [JsonProperty(PropertyName = "wordIndex")]
            public int WordIndex
            {
                get;
                set;
            }

            [JsonProperty(PropertyName = "help")]
            public ReadingHelpType HelpId
            {
                get;
                set;
            }

            public WordHelpPair()
            {
            }

            public WordHelpPair(int wordIndex, ReadingHelpType helpId)
            {
                this.WordIndex = wordIndex;
                this.HelpId = helpId;
            }

            public override string ToString()
            {
                // This is the format ConvertFrom reads back; HelpId is written as its integer
                // value.
                return string.Format("WordHelpPair[{0}|{1}]", WordIndex, (int)HelpId);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is WordHelpPair))
                    return false;

                WordHelpPair item = obj as WordHelpPair;
                if (this.WordIndex != item.WordIndex)
                    return false;
                if (this.HelpId != item.HelpId)
                    return false;
                return true;
            }

            public override int GetHashCode()
            {
                // XOR of the two hashes, consistent with Equals comparing WordIndex and HelpId.
                return WordIndex.GetHashCode() ^ HelpId.GetHashCode();
            }

            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
            {
                if (sourceType == typeof(string))
                {
                    return true;
                }
                return base.CanConvertFrom(context, sourceType);
            }

            public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                WordHelpPair result = null;
                try
                {
                    string str = value as string;
                    // For "WordHelpPair[12|3]", start is 13 and idx is 15, giving "12" as the
                    // word; dropping the closing bracket gives "3" as the help id. Any failure
                    // while parsing leaves result null instead of throwing.
                    int start = str.IndexOf('[') + 1;
                    int idx = str.IndexOf('|');
                    string s_word = str.Substring(start, idx - start);
                    string s_help = str.Substring(idx + 1, str.Length - idx - 1 - 1);
                    int helpId = int.Parse(s_help);

                    ReadingHelpType help = PrimitiveUtils.ParseEnum<ReadingHelpType>(helpId);
                    result = new WordHelpPair(int.Parse(s_word), help);
                }
                catch (Exception)
                {
                }

                return result;
            }

            public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(string))
                {
                    return true;
                }
                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                WordHelpPair wordHelp = value as WordHelpPair;
                // Formats through ToString, whatever destination type is requested.
                return wordHelp.ToString();
            }
        }
    }

    public class WordMeasure
    {
        [JsonIgnore]
        public PageLayout Parent
        {
            get;
            internal set;
        }
        /// <summary>
        /// charWidths defaults to null. The width helpers index CharacterWidths whenever Word
        /// differs from WordRaw, so measures whose text was cleaned need it set.
        /// </summary>
        public WordMeasure(string word,
            string wordRaw,
            int wordIndex,
            int tokenIndex,
            int fontSize,
            bool isBold,
            bool isItalic,
            JsonRect rect,
            List<float> charWidths = null)
        {
            this.Word = word;
            this.WordRaw = wordRaw;
            this.WordIndex = wordIndex;
            this.TokenIndex = tokenIndex;
            this.FontSize = fontSize;
            this.IsBold = isBold;
            this.IsItalic = isItalic;
            this.Rect = rect;
            this.CharacterWidths = charWidths;
        }

        public WordMeasure() { }

        [JsonProperty(PropertyName = "rect")]
        public JsonRect Rect
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "char_w")]
        public List<float> CharacterWidths
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "word")]
        public string Word
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "raw")]
        public string WordRaw
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "index")]
        public int WordIndex
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "token")]
        public int TokenIndex
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "font_size")]
        public int FontSize
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "b")]
        public bool IsBold
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "i")]
        public bool IsItalic
        {
            get;
            set;
        }
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("WordMeasure:[word=");
            builder.Append(Word);
            builder.Append(" tokenIndex=");
            builder.Append(TokenIndex);
            builder.Append(" index=");
            builder.Append(WordIndex);
            builder.Append(" rect=");
            builder.Append(Rect);
            builder.Append("]");
            return builder.ToString();
        }

        /// <summary>
        /// Identity rests on TokenIndex alone. Equals compares hashes and runtime type, so two
        /// measures with the same TokenIndex are equal even when their text or rect differ.
        /// </summary>
        public override int GetHashCode()
        {
            return TokenIndex;
        }

        public override bool Equals(object obj)
        {
            return obj != null && this.GetType() == obj.GetType() && this.GetHashCode() == obj.GetHashCode();
        }

        /// <summary>
        /// Sums the widths of the raw characters outside the first occurrence of Word in WordRaw.
        /// CharacterWidths is expected to hold one width per WordRaw character. Example: WordRaw
        /// "(word)," with widths [3,5,5,5,5,3,2] and Word "word" gives 3 before plus 3 + 2 after, 8
        /// in total.
        /// </summary>
        public float GetUnCleanWidth()
        {
            float unCleanWidth = 0;
            if (this.Word != this.WordRaw)
            {
                // strip unclean
                int startIdx = this.WordRaw.IndexOf(this.Word);
                for (int i = 0; i < startIdx; i++)
                {
                    unCleanWidth += this.CharacterWidths[i];
                }

                for (int i = startIdx + this.Word.Length; i < this.WordRaw.Length; i++)
                {
                    unCleanWidth += this.CharacterWidths[i];
                }

            }

            return unCleanWidth;
        }

        /// <summary>
        /// Returns marginX when nothing was stripped, when Word is empty, or when Word starts
        /// WordRaw. Otherwise the widths of the stripped leading characters replace marginX, so
        /// "(word)," above gives 3.
        /// </summary>
        public float GetCleanOffset(float marginX)
        {
            if (this.Word == this.WordRaw)
            {
                return marginX;
            }
            if (this.Word == "")
            {
                return marginX;
            }
            else
            {
                int startIdx = this.WordRaw.IndexOf(this.Word);
                float offset = 0f;
                if (startIdx > 0)
                {
                    for (int i = 0; i < startIdx; i++)
                    {
                        offset += this.CharacterWidths[i];
                    }
                    return offset;
                }
            }

            return marginX;
        }

        /// <summary>
        /// A margin is subtracted only on a side where nothing was stripped. Example: "word," with
        /// widths [5,5,5,5,2], Rect.Width 24 and both margins 1. The unclean width is 2, and
        /// marginX adds 1 because Word starts at index 0, giving 21; the comma's width is taken
        /// instead of marginZ.
        /// </summary>
        public float GetCleanWidth(float marginX, float marginZ)
        {
            if (this.Word == this.WordRaw)
            {
                return this.Rect.Width - marginX - marginZ;
            }
            if (this.Word == "")
            {
                return 0;
            }
            else
            {
                int startIdx = this.WordRaw.IndexOf(this.Word);
                float unCleanWidth = GetUnCleanWidth();

                if (startIdx == 0)
                {
                    unCleanWidth += marginX;
                }
                if (startIdx + this.Word.Length == this.WordRaw.Length)
                {
                    unCleanWidth += marginZ;
                }


                return this.Rect.Width - unCleanWidth;
            }
        }
    }
}
