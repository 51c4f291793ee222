/*
 * Lays out the words of a book page by turning a stream of BBCode tokens into measured, positioned
 * word rectangles for a PageLayout. LoadPageData resets a body area and a second WordLayoutGroup
 * that holds right-side and caption text. ParseTokens then walks tokens from a start index,
 * measuring each text token through the shared IMeasurer and placing it with a cursor (x, line
 * top, line height) until a page tag, the end of the tokens or a lack of space. When space runs
 * out, words may be rolled back to a sentence boundary, and the returned index is where the next
 * page starts. Finally the half-page or full-page areas are reflowed and FinalizeLayout flips them
 * into bottom-up coordinates inside the GUI rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Books;
using SytaRen.Extensions;
using SytaRen.Screen.Controller;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Basic;
using SytaRen.Utilities.BBCode;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen
{
    public class WordLayoutGroup :
        ITextSettings,
        IInitializable
    {
        /// <summary>
        /// Reading uses the measurer's current font; writing forwards the font to the measurer and
        /// to the caption area, if that area exists yet.
        /// </summary>
        public string Font 
        {
            get => Measurer.Font.name;
            set
            {
                Measurer?.SetFont(value);

                if (imageTextArea != null)
                {
                    imageTextArea.Font = value;
                }
            }
        }

        public int FontSize
        {
            get => fontSize;
            set => fontSize = value;
        }

        [SerializeField]
        private int fontSize = 50;

        /// <summary>
        /// Recreated for every page by LoadPageData and shared with the caption area, whose
        /// GetWidth and GetHeight read the same parent BookLayout.
        /// </summary>
        private PageLayout layout = null;

        /// <summary>
        /// A single measurer serves both areas: LoadPageData hands this instance to the caption
        /// area, so font, size and style are re-applied before each measurement.
        /// </summary>
        [Inject]
        public IMeasurer Measurer { private get; set; }

        [Inject]
        public IScreenController ScreenController { private get; set; }

        /// <summary>
        /// Fraction of the parent layout width this area may use; ParseTokens starts at half width,
        /// and IsHalfPage treats anything up to 0.5 as half.
        /// </summary>
        private float relativeWidth = 1;

        // Attributes for LayoutGroup basic properties
        private TextAnchor TextAlignment;

        /// <summary>
        /// Token indices whose words must begin a new line; reflows in RecalculateLayout and
        /// CalculateLayout consult it so explicit breaks survive a width change.
        /// </summary>
        private HashSet<int> forcesNewline = new HashSet<int>();

        /// <summary>
        /// Pending break set by InsertNewline; it is only cleared when CreateWord actually creates
        /// the next word.
        /// </summary>
        private bool nextOnNewline = false;

        // Attributes for measuring, rendering and layouting
        private float layouting_yPos;

        /// <summary>
        /// Right edge of the last placed word, i.e. where the next word on the same line would
        /// start.
        /// </summary>
        private float layouting_xPos;

        /// <summary>
        /// Height of the tallest word on the current line; the next line starts at layouting_yPos
        /// plus this value.
        /// </summary>
        private float layouting_lineHeight;

        /// <summary>
        /// Token index of the cached measurement, so GotSpaceForWord followed by CreateWord for the
        /// same token measures only once.
        /// </summary>
        private int lastMeasuredToken = -1;

        private Vector2 lastMeasuredSize;

        private List<float> lastMeasuredWidths;

        private static readonly string BULLET_POINT = "•";

        private const float WORD_PADDING_HORIZONTAL = 0.24f;

        private const float WORD_PADDING_VERTICAL = 0.2f;

        /// <summary>
        /// -1 means no image; the body stores the index of the accepted img token, and the caption
        /// area is set to int.MaxValue so its HasImage is true and it never widens itself.
        /// </summary>
        private int imageTokenIndex = -1;

        /// <summary>
        /// Second area for right-side text and the image caption, created without injection;
        /// LoadPageData assigns its layout, alignment, font, size and measurer.
        /// </summary>
        private WordLayoutGroup imageTextArea = null;

        public List<WordMeasure> GetWords()
        {
            return _words;
        }

        /// <summary>
        /// The measurer object is only prepared once: while it has no parent it is deactivated,
        /// moved under the screen controller's transform and marked to be ignored by layout groups.
        /// </summary>
        public void Initialize()
        {
            if (Measurer.gameObject.transform.parent == null)
            {
                Measurer.gameObject.SetActive(false);
                Measurer.gameObject.transform.parent = (ScreenController as MonoBehaviour).transform;
                Measurer.SecureComponent<LayoutElement>().ignoreLayout = true;
            }
        }

        private List<WordMeasure> _words = new List<WordMeasure>();

        /// <summary>
        /// Position chosen by GetSpaceForWord for the word about to be created; CreateWord reads it
        /// right after.
        /// </summary>
        private JsonVector2 layouting_position = new JsonVector2();

        /// <summary>
        /// Formatting flags open at each token index, written as parsing advances, so the flags at
        /// the page's end index can be stored as the next page's starting state.
        /// </summary>
        private Dictionary<int, long> tokenOpenTokens = new Dictionary<int, long>(1024);

        /// <summary>
        /// Loads page determined by indexes
        /// 
        /// startIndex - fromLoader - specific token index at which start measuring
        ///
        /// wordIndex - relative -  increment over and over while words loaded
        /// </summary>
        public PageLayout LoadPageData(ITokenLoader loader, IImageResolver imageResolver, int startIndex, int wordIndex, string language, BookLayout bookLayout, Rect guiPosition, BBToken.Tokens startTokens, int pageIndex)
        {
            // FontSize is forced back to 50 on every page, whatever was set before.
            layout = new PageLayout();
            layout.Parent = bookLayout;

            TextAlignment = TextAnchor.UpperLeft;
            FontSize = 50;
            
            if (imageTextArea == null)
            {
                imageTextArea = new WordLayoutGroup();
                imageTextArea.layout = layout;
                imageTextArea.TextAlignment = TextAnchor.LowerCenter;
                imageTextArea.Font = Font;
                imageTextArea.FontSize = 32;
                imageTextArea.imageTokenIndex = int.MaxValue;
                // Measurer is assigned after Font, so on first creation the Font setter runs with
                // a null measurer and the null-conditional call skips it.
                imageTextArea.Measurer = Measurer;
            }
            else
            {
                imageTextArea.layout = layout;
                imageTextArea.TextAlignment = TextAnchor.LowerCenter;
                imageTextArea.Font = Font;
                imageTextArea.FontSize = 32;
                imageTextArea.imageTokenIndex = int.MaxValue;
                imageTextArea.Measurer = Measurer;
            }
           

            // Both areas are reset before parsing. Reset sets imageTokenIndex back to -1; the
            // caption area gets int.MaxValue again, and ParseTokens only sets the body's when an
            // img token is accepted.
            imageTextArea.Reset();
            imageTextArea.imageTokenIndex = int.MaxValue;
            Reset();

            tokenOpenTokens.Clear();
            // Every index ParseTokens can return has already been visited or explicitly recorded,
            // so the lookup below finds an entry for it.
            var lastIndex = ParseTokens(loader, imageResolver, startIndex, wordIndex, language, startTokens);

            // Add information about page
            layout.EndTokens = tokenOpenTokens[lastIndex];

            // lastIndex is the first token of the next page, so this page ends one token before
            // it.
            layout.TokenBounds.Second = lastIndex - 1;

            // A half-width page with an image and no body text gives the whole width to the
            // caption area; without an image the body is widened and reflowed at full width.
            if  (IsHalfPage())
            {
                if (HasImage())
                {
                    if (GetWords().Count == 0)
                    {
                        SetRelativeWidth(1.0f);
                        imageTextArea.SetRelativeWidth(1.0f);

                        imageTextArea.RecalculateLayout();
                    }
                }
                else
                {
                    SetRelativeWidth(1f);
                    RecalculateLayout();
                    RecalculateLayout();
                }
            }

            // At full width only one area is finalized: the caption area if an image was accepted,
            // otherwise the body.
            if (GetRelativeWidth() == 1)
            {
                if (HasImage())
                {
                    imageTextArea.FinalizeLayout(guiPosition);

                    layout.Words.AddRange(imageTextArea.GetWords());
                }
                else
                {
                    FinalizeLayout(guiPosition);

                    layout.Words.AddRange(GetWords());
                }
            }
            else
            {
                // Split layout: the body gets the left half and the caption area starts 53.75%
                // across the rectangle and keeps its right edge, so with a width of 1000 it spans
                // 537.5 to 1000.
                var leftRect = guiPosition;
                leftRect.width *= 0.50f;
                FinalizeLayout(leftRect);

                layout.Words.AddRange(GetWords());

                var rightRect = guiPosition;
                rightRect.xMin = guiPosition.xMin + guiPosition.width * 0.5375f ;
                imageTextArea.FinalizeLayout(rightRect);

                layout.Words.AddRange(imageTextArea.GetWords());
            }

            return layout;
        }

        /// <summary>
        /// Clears words, breaks and cursor and drops any image, but not the measurement cache or a
        /// pending newline.
        /// </summary>
        private void Reset()
        {
            _words.Clear();

            forcesNewline.Clear();

            layouting_lineHeight = 0;
            layouting_xPos = 0;
            layouting_yPos = 0;

            imageTokenIndex = -1;
        }

        /// <summary>
        /// Consumes tokens from startIndex, placing text into this area or the caption area, and
        /// returns the index at which the next page must start; layout.TokenBounds.First and
        /// tokenOpenTokens are updated along the way.
        /// </summary>
        private int ParseTokens(ITokenLoader loader, IImageResolver imageResolver, int startIndex, int wordIndex, string language, BBToken.Tokens tokens)
        {
            layout.TokenBounds.First = startIndex;

            // The starting flags are recorded so a page that ends without consuming any token
            // still has an entry for its end index.
            tokenOpenTokens[startIndex] = (int)tokens;

            // Parsing always starts in split mode: body at 0.5 of the width, caption area at 0.5
            // minus 0.0475, i.e. 0.4525.
            SetRelativeWidth(0.5f);
            imageTextArea.SetRelativeWidth(0.50f - (0.035f  + 0.0125f));
            
            // index of current word on the page
            int pageIndex = wordIndex;

            // index of current token
            int i = startIndex;

            WordMeasure word = null;

            string token;
            // The loader yields null past the last token, which ends the loop and returns the
            // index just after the final token.
            while ((token = loader[i]) != null)
            {
                BBToken bbToken = BBToken.Parse(token);               

                switch (bbToken?.Name)
                {
                    // A page tag ends the page; the next page starts after it, carrying the
                    // current flags.
                    case "page":
                        tokenOpenTokens[i + 1] = (int)tokens;
                        return i + 1;
                    case "list":
                    case "h1":
                    case "br":
                        // Breaks go to the area that receives the text, which depends on whether
                        // the RightSide flag is open.
                        if ((tokens & BBToken.Tokens.RightSide) == BBToken.Tokens.RightSide)
                        {
                            imageTextArea.InsertNewline();
                            break;
                        }

                        InsertNewline();
                        break;
                    case "img":
                        if (bbToken.IsClosed)
                        {
                           break;
                        }

                        if (string.IsNullOrEmpty(bbToken.Value))
                        {
                            Debug.LogWarningFormat("DRASATORBook img token (index={0}) with no value.", i);
                            break;
                        }

                        try
                        {
                            // Only one image fits on a page and only in split mode; a second
                            // image, or one met after the body was widened, ends the page at a
                            // sentence boundary or at this token.
                            if (HasImage() || IsHalfPage() == false)
                            {
                                return TryRollbackToSentence(loader, i);
                            }

                            layout.ImageKey = bbToken.Value;
                            imageTokenIndex = i;
                            break;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        
                        break;
                    case "*":
                        InsertNewline();
                        // Space is checked by measuring the raw token text, cached under index i,
                        // and the bullet word reuses that cached measurement.
                        if (GotSpaceForWord(token, false, false, i))
                        {
                            // Bullets get word index -1 so RemoveLastSentence ignores them when
                            // counting sentence words.
                            CreateWord(BULLET_POINT, null, i, -1);
                            break;
                        }

                        // word is still null if a bullet does not fit before any text token has
                        // been placed on this page; the page then ends at the bullet.
                        return word != null ? word.TokenIndex + 1 : i;
                    default:

                        if (bbToken?.Name == null)
                        {
                            // Header text is rendered bold as well as text inside bold tags.
                            bool isBold = (tokens & BBToken.Tokens.Bold) == BBToken.Tokens.Bold ||
                                           (tokens & BBToken.Tokens.Header) == BBToken.Tokens.Header;
                            bool isItalic = (tokens & BBToken.Tokens.Italic) == BBToken.Tokens.Italic;

                            if ((tokens & BBToken.Tokens.RightSide) == BBToken.Tokens.RightSide)
                            {
                                // Right-side text is added to the caption area without any space
                                // check and still advances the shared word counter.
                                word = imageTextArea.CreateWord(token, language, i, pageIndex++, isBold, isItalic);
                            }
                            else if (GotSpaceForWord(token, isBold, isItalic, i))
                            {
                                word = CreateWord(token, language, i, pageIndex++, isBold, isItalic);
                            }
                            else 
                            {
                                // If the overflowing token continues the current sentence, the
                                // whole unfinished sentence moves to the next page; otherwise the
                                // page breaks right after the last placed word.
                                if (SameSentence(loader, startIndex, i))
                                {
                                    return TryRollbackToSentence(loader, i);
                                }

                                RemoveWordsAboveTokenIndex(word.TokenIndex);
                                return word.TokenIndex + 1;
                            }
                        }

                        break;
                }

                // Flags are updated after the token is handled, so a tag affects following tokens
                // but not itself.
                if (bbToken != null)
                {
                    tokens = BBToken.ApplyToken(tokens, bbToken.Name, bbToken.IsClosed);
                }

                i++;
                // The entry for i is the state before token i, which is what a page starting at i
                // needs.
                tokenOpenTokens[i] = (int)tokens;
            }

            return i;
        }

        /// <summary>
        /// Returns the token at which the removed last sentence began, or curTokenIndex when there
        /// is no earlier complete sentence to fall back to.
        /// </summary>
        private int TryRollbackToSentence(ITokenLoader loader, int curTokenIndex)
        {
            var removedTokenIndex = RemoveLastSentence(loader);
            if (removedTokenIndex > 0)
            {
                return removedTokenIndex;
            }

            return curTokenIndex;
        }

        /// <summary>
        /// True when adding the token at endIndex does not change the sentence count from
        /// SeparateSentencesBBCode, i.e. the token belongs to the sentence already in progress.
        /// </summary>
        private bool SameSentence(ITokenLoader loader, int startIndex, int endIndex)
        {
            var oldHalf = DrasatorBookUtils.SeparateSentencesBBCode(loader.GetRange(startIndex, endIndex - 1));
            var newHalf = DrasatorBookUtils.SeparateSentencesBBCode(loader.GetRange(startIndex, endIndex));

            return oldHalf.Count() == newHalf.Count();
        }

        /// <summary>
        /// Half-page means the body is still limited to half the width or less, as set by
        /// ParseTokens.
        /// </summary>
        private bool IsHalfPage()
        {
            return GetRelativeWidth() <= 0.5f;
        }

        /// <summary>
        /// Drops the trailing, incomplete sentence from the body words and returns the token index
        /// where the next page should resume, or -1 when nothing can be dropped.
        /// </summary>
        private int RemoveLastSentence(ITokenLoader loader)
        {
            var words = new List<WordMeasure>(GetWords());

            // Bullets (word index -1) are excluded so only text words are split into sentences.
            var justWords = words.Where(w => w.WordIndex > 0);
            if (justWords.Count() == 0)
            {
                return -1;
            }

            var bbCodeTokens = loader.GetRange(justWords.Min(w => w.TokenIndex), justWords.Max(w => w.TokenIndex)).ToList();

            var sentences = DrasatorBookUtils.SeparateSentencesBBCode(bbCodeTokens).ToList();

            // no complete sentence on this page? :(
            if (sentences.Count <= 1)
            {
                // With one sentence or less nothing is removed, and the caller falls back to its
                // current token.
                return -1;
            }

            // Counts the words of all sentences except the last; e.g. sentences of 4, 3 and 2
            // words give 7, and with a first word index of 10 the last kept word has index 16.
            var wordsInLastSentence = sentences.AsEnumerable().Reverse().Skip(1).Sum(l => l.Count());
            var wordIndex = justWords.Min(w => w.WordIndex) + wordsInLastSentence - 1;

            // _words is sorted by token index, so this finds the latest text word still in the
            // kept sentences.
            var lastWord = words.LastOrDefault(w => w.WordIndex > -1 && w.WordIndex <= wordIndex);

            var tokenIndex = lastWord.TokenIndex;
            var newStartIndex = tokenIndex + 1;

            var ret = RemoveWordsAboveTokenIndex(tokenIndex);

            // Resumes at the first removed word's token, or just after the last kept word when
            // nothing was removed.
            return ret ?? newStartIndex;
        }

        /// <summary>
        /// Removes every body word whose token index exceeds the given one and returns the smallest
        /// removed token index, or null when none were removed.
        /// </summary>
        private int? RemoveWordsAboveTokenIndex(int toBeLastTokenIndex)
        {
            var words = GetWords();
            List<WordMeasure> toBeRemoved = new List<WordMeasure>();
            toBeRemoved.AddRange(words.Where(w => w.TokenIndex > toBeLastTokenIndex));

            foreach (var removeNotFirst in toBeRemoved)
            {
                _words.Remove(removeNotFirst);
            }

            return toBeRemoved.Count > 0 ? (int?) toBeRemoved.Min(w => w.TokenIndex) : null;
        }

        /// <summary>
        /// Only flags the break; CreateWord applies it to the next word it creates.
        /// </summary>
        public void InsertNewline()
        {
            nextOnNewline = true;
        }

        /// <summary>
        /// Measures the word (cached per token) and reports whether it fits; in half-page mode
        /// without an image it reports true even when the height is exhausted, because
        /// GetSpaceForWord will widen the area.
        /// </summary>
        public bool GotSpaceForWord(string rawWord, bool isBold, bool isItalic, int tokenIndex)
        {
            PerformMeasuring(isBold, isItalic, FontSize, rawWord, tokenIndex);

            Vector2 preferedSize = GetMeasuredPrefSize();

            // A new line is needed on a pending break or when the word would pass the right edge;
            // only then does the height matter.
            if (nextOnNewline || layouting_xPos + preferedSize.x > GetWidth())
            {
                if (layouting_yPos + layouting_lineHeight + preferedSize.y > GetHeight())
                {
                    if (HasImage() || IsHalfPage() == false)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The fontSize argument is not used; PrepareMeasurer receives the FontSize property.
        /// </summary>
        private void PerformMeasuring(bool isBold, bool isItalic, int fontSize, string rawWord, int tokenIndex)
        {
            if (lastMeasuredToken == tokenIndex)
            {
                return;
            }

            // Size and style are set on every fresh measurement because the measurer is shared
            // with the caption area.
            PrepareMeasurer(isBold, isItalic, FontSize);

            lastMeasuredToken = tokenIndex;
            lastMeasuredSize = Measurer.Label.GetPreferredValuesOptimizedForNonAutoSize(rawWord);
            lastMeasuredWidths = Measurer.Label.GetSizesAfterCalculatingPreferred(rawWord);
        }

        private Vector2 GetMeasuredPrefSize()
        {
            return lastMeasuredSize;
        }

        private List<float> GetMeasuredWidths()
        {
            return lastMeasuredWidths;
        }

        /// <summary>
        /// Chooses layouting_position for the measured word: the current cursor, the start of the
        /// next line, or, when height runs out in half-page mode without an image, a position after
        /// widening to full width and reflowing.
        /// </summary>
        public bool GetSpaceForWord(string rawWord, bool isBold, bool isItalic, int tokenIndex)
        {
            Vector2 preferedSize = GetMeasuredPrefSize();

            if (nextOnNewline || layouting_xPos + preferedSize.x > GetWidth())
            {
                // The next line's top is the current line's top plus its height.
                layouting_position.Y = layouting_yPos + layouting_lineHeight;

                if (layouting_position.Y + preferedSize.y > GetHeight())
                {
                    // The caption area (HasImage true) and full-width bodies cannot grow, so the
                    // word is refused.
                    if (HasImage() || IsHalfPage() == false)
                    {
                        return false;
                    }

                    // Widening to full width and reflowing puts more words per line, so the word
                    // may fit again afterwards.
                    SetRelativeWidth(1f);
                    RecalculateLayout();

                    // Even after widening, a needed line break still places the word at the start
                    // of the new line and resets the line height to the word's height.
                    if (nextOnNewline || layouting_xPos + preferedSize.x > GetWidth())
                    {
                        layouting_position.Y = layouting_yPos + layouting_lineHeight;
                        
                        layouting_position.X = 0;
                        layouting_lineHeight = preferedSize.y;

                        return true;
                    }
                }
                else
                {
                    layouting_position.X = 0;
                    
                    return true;
                }
            }

            // Same line: the word goes right after the previous word on the current line.
            layouting_position.X = layouting_xPos;
            layouting_position.Y = layouting_yPos;

            return true;
        }

        /// <summary>
        /// Applies the scaled font size, a margin proportional to it, and bold/italic to the shared
        /// measurer before measuring.
        /// </summary>
        private void PrepareMeasurer(bool isBold, bool isItalic, int fontSize)
        {
            // Font sizes are relative to a 768-pixel screen height; e.g. 50 on a 1080-pixel screen
            // gives 50 / 768 × 1080 ≈ 70.3, rounded to 70, and horizontal margins of 0.24 × 70 =
            // 16.8.
            int size = Mathf.RoundToInt((float) fontSize / 768 * UnityEngine.Screen.height);
            
            Measurer.Label.fontSize = size;
            Measurer.Label.margin = new Vector4(WORD_PADDING_HORIZONTAL * size, WORD_PADDING_VERTICAL * size,
                WORD_PADDING_HORIZONTAL * size, WORD_PADDING_VERTICAL * size);            

            Measurer.IsBold = isBold;
            Measurer.IsItalic = isItalic;
        }

        /// <summary>
        /// Measures and positions the word, then builds its WordMeasure, advances the cursor and
        /// inserts it into _words; a word for the same token already in the page's layout list is
        /// returned unchanged.
        /// </summary>
        public WordMeasure CreateWord(string rawWord, string language, int tokenIndex, int wordIndex, bool isBold = false,
            bool isItalic = false)
        {
            PerformMeasuring(isBold, isItalic, FontSize, rawWord, tokenIndex);
            GetSpaceForWord(rawWord, isBold, isItalic, tokenIndex);

            var found = layout.Words.FirstOrDefault(w => w.TokenIndex == tokenIndex);
            if (found == null)
            {
                // A pending break is recorded against this token so later reflows keep it on a new
                // line.
                if (nextOnNewline)
                {
                    forcesNewline.Add(tokenIndex);
                    nextOnNewline = false;
                }

                found = new WordMeasure();

                found.Word = Word.CleanWord(rawWord);
                found.WordRaw = rawWord;
                found.WordIndex = wordIndex;
                found.TokenIndex = tokenIndex;
                found.FontSize = FontSize;
                found.IsBold = isBold;
                found.IsItalic = isItalic;

                Vector2 preferedSize = GetMeasuredPrefSize();
                found.CharacterWidths = GetMeasuredWidths();

                // Coordinates here grow downward from the top-left; FinalizeLayout converts them
                // later.
                found.Rect = new JsonRect(layouting_position.X, layouting_position.Y, preferedSize.x,
                    preferedSize.y);

                // The next word starts after this one's measured width, which already includes the
                // margin set in PrepareMeasurer.
                layouting_xPos = layouting_position.X + preferedSize.x;

                // Is new line
                if (layouting_yPos != layouting_position.Y)
                {
                    layouting_yPos = layouting_position.Y;
                    layouting_lineHeight = preferedSize.y;
                }
                // Higher than lineHeight
                else if (layouting_lineHeight < preferedSize.y)
                {
                    layouting_lineHeight = preferedSize.y;
                }               

                _words.Add(found);

                // Keeps _words in token order, which RecalculateLayout and FinalizeLayout rely on
                // for line order.
                _words.Sort((w1, w2) => w1.TokenIndex - w2.TokenIndex);
            }

            return found;
        }

        public void SetRelativeWidth(float fraction)
        {
            relativeWidth = fraction;
        }

        public float GetRelativeWidth()
        {
            return relativeWidth;
        }

        /// <summary>
        /// Reflows all existing words at the current width from the top-left, honouring forced
        /// breaks; the cursor is left after the last word so new words continue from there.
        /// </summary>
        private void RecalculateLayout()
        {
            float width = GetWidth();
            float height = GetHeight();

            layouting_yPos = 0;
            layouting_xPos = 0;
            layouting_lineHeight = 0;
            
            // A word wider than the line still goes on its own line rather than being split.
            foreach (WordMeasure word in GetWords())
            {
                // Is next line
                if (layouting_xPos + word.Rect.Width > width || forcesNewline.Contains(word.TokenIndex))
                {
                    layouting_xPos = 0;
                    layouting_yPos += layouting_lineHeight;

                    layouting_lineHeight = word.Rect.Height;
                }

                // Higher than lineHeight
                if (layouting_lineHeight < word.Rect.Height)
                {
                    layouting_lineHeight = word.Rect.Height;
                }

                word.Rect.X = layouting_xPos;
                word.Rect.Y = layouting_yPos;
                
                // XMax is the word's right edge, which becomes the next word's x.
                layouting_xPos = word.Rect.XMax;
            }
        }

        /// <summary>
        /// Converts top-down layout positions into coordinates inside contentRect with y measured
        /// from the bottom, applying vertical and horizontal alignment; an empty area is left
        /// untouched.
        /// </summary>
        private void FinalizeLayout(Rect contentRect)
        {
            if (_words.Count == 0)
            {
                return;
            }

            // invert rect
            
            float alignOnAxisX = GetAlignmentOnAxis(0);
            float alignOnAxisY = GetAlignmentOnAxis(1);

            float yMax = _words.Max(w => w.Rect.YMax);
            float height = GetHeight();

            // The vertical offset uses the first word's height minus a fixed constant, on top of
            // the free space below the last line.
            float modelOffsetForTextAreaSize = _words.First().Rect.Height - 76.799995f;
            // For top alignment (0) the offset is 0; for bottom alignment (1), as used by the
            // caption area, the words are pushed down by the free height.
            float yOffset = alignOnAxisY * (contentRect.height - yMax + modelOffsetForTextAreaSize);

            // No x-axis alignment we can make things a lot simpler
            if (alignOnAxisX == 0)
            {
                // Left-aligned text only needs the y flip and the x shift by the rectangle's left
                // edge.
                foreach (var word in _words)
                {
                    word.Rect.Y = contentRect.height - word.Rect.Y - yOffset;
                    word.Rect.X = contentRect.xMin + word.Rect.X;
                }

                return;
            }           
            
            float width = contentRect.width;

            // Index of the first word of the line being collected; a change in Y marks a new line,
            // at which point the previous line is shifted.
            int groundZero = 0;

            float prevY = _words[0].Rect.Y;
            float xMaxOfLastWord = _words[0].Rect.X;
            for (var wordI = 0; wordI < _words.Count; wordI++)
            {
                WordMeasure word = _words[wordI];
                // New line?
                if (word.Rect.Y != prevY)
                {
                    // End of line
                    float xOffset = alignOnAxisX * (width - xMaxOfLastWord);

                    // xMaxOfLastWord still holds the previous line's right edge here; e.g.
                    // centred, width 400 and edge 300 shift that line by 50.
                    for (var j = groundZero; j < wordI; j++)
                    {
                        JsonRect rect = _words[j].Rect;

                        rect.X = contentRect.xMin + rect.X + xOffset;
                        rect.Y = contentRect.height - rect.Y - yOffset;
                    }

                    groundZero = wordI;
                }

                prevY = word.Rect.Y;
                xMaxOfLastWord = word.Rect.XMax;
            }

            // A last line ending at x ≤ 0 is left unchanged.
            if (xMaxOfLastWord <= 0)
            {
                return;
            }

            // Last line
            {
                // The final line never meets a Y change in the loop, so it is shifted here the
                // same way.
                float xOffset = alignOnAxisX * (width - xMaxOfLastWord);

                for (var j = groundZero; j < _words.Count; j++)
                {
                    JsonRect rect = _words[j].Rect;

                    rect.X = contentRect.xMin + rect.X + xOffset;
                    rect.Y = contentRect.height - rect.Y - yOffset;
                }
            }
        }

        // Returns bounds of words and position relative to left-down corner (!)
        private List<Tuple<WordMeasure, JsonRect>> CalculateLayout(IEnumerable<WordMeasure> elements, JsonVector2 extraElement = null)
        {
            // Wraps elements into lines by width and forced breaks, then offsets lines by the
            // alignment; an optional extra element with no WordMeasure is laid out after the
            // words.
            var ret = new List<Tuple<WordMeasure, JsonRect>>();

            float width = GetWidth();
            float height = GetHeight();

            var sizes = elements.OrderBy(w => w.TokenIndex).Select(w => new Tuple<WordMeasure, JsonVector2>(w, w.Rect.Size)).ToList();
            if (extraElement != null)
            {
                sizes = sizes.Union(new Tuple<WordMeasure, JsonVector2>(null, extraElement)).ToList();
            }

            var lines = new List<List<Tuple<WordMeasure, JsonVector2>>>();

            // Calculating lines
            {
                lines.Add(new List<Tuple<WordMeasure, JsonVector2>>());

                foreach (var elem in sizes.ToList())
                {
                    var lastLine = lines.Last();

                    var size = elem.Item2;

                    // An element wider than the width on an empty first line opens a new line and
                    // leaves the first one empty.
                    if (lastLine.Sum(t => t.Item2.X) + elem.Item2.X > width || (elem.Item1 != null && forcesNewline.Contains(elem.Item1.TokenIndex)))
                    {
                        // Newline
                        lines.Add(new List<Tuple<WordMeasure, JsonVector2>>() {elem});
                        continue;
                    }

                    lastLine.Add(elem);
                }
            }

            // Calculate y-offset
            float yOffset = 0f;
            if (height > 0)
            {
                // Alignment 0, 0.5 or 1 doubled and rounded gives cases 0, 1, 2; e.g. middle
                // alignment with height 500 and lines totalling 200 starts at 150, and a height of
                // 0 or less skips vertical alignment.
                switch (Mathf.RoundToInt(GetAlignmentOnAxis(1) * 2))
                {
                    case 0:
                        yOffset = 0;
                        break;
                    case 1:
                        yOffset = (height - lines.Sum(l => GetLineHeight(l))) / 2;
                        break;
                    case 2:
                        yOffset = height - lines.Sum(l => GetLineHeight(l));
                        break;
                }
            }

            foreach (var line in lines)
            {
                float xOffset = 0f;
                // Horizontal offset per line follows the same mapping, using the width left over
                // on that line.
                switch (Mathf.RoundToInt(GetAlignmentOnAxis(0) * 2))
                {
                    case 0:
                        xOffset = 0;
                        break;
                    case 1:
                        xOffset = (width - line.Sum(t => t.Item2.X)) / 2;
                        break;
                    case 2:
                        xOffset = width - line.Sum(t => t.Item2.X);
                        break;
                }

                foreach (var word in line)
                {
                    var size = word.Item2;
                    ret.Add(new Tuple<WordMeasure, JsonRect>(word.Item1, new JsonRect(xOffset, yOffset, size.X, size.Y)));

                    xOffset += size.X;
                }

                // Each line advances by its tallest element.
                yOffset += GetLineHeight(line);
            }

            return ret;
        }

        /// <summary>
        /// Maps TextAlignment to 0 (left/top), 0.5 (centre/middle) or 1 (right/bottom) on axis 0
        /// (horizontal) or any other axis (vertical); undefined enum values throw.
        /// </summary>
        private float GetAlignmentOnAxis(int axis)
        {
            if (axis == 0)
            {
                switch (TextAlignment)
                {
                    case TextAnchor.UpperLeft:
                    case TextAnchor.MiddleLeft:
                    case TextAnchor.LowerLeft:
                        return 0f;
                    case TextAnchor.UpperCenter:
                    case TextAnchor.MiddleCenter:
                    case TextAnchor.LowerCenter:
                        return 0.5f;
                    case TextAnchor.UpperRight:
                    case TextAnchor.MiddleRight:
                    case TextAnchor.LowerRight:
                        return 1f;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(TextAlignment));
                }
            }
            else
            {
                switch (TextAlignment)
                {
                    case TextAnchor.UpperLeft:
                    case TextAnchor.UpperCenter:
                    case TextAnchor.UpperRight:
                        return 0f;
                    case TextAnchor.MiddleLeft:
                    case TextAnchor.MiddleCenter:
                    case TextAnchor.MiddleRight:
                        return 0.5f;
                    case TextAnchor.LowerLeft:
                    case TextAnchor.LowerCenter:
                    case TextAnchor.LowerRight:
                        return 1f;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(TextAlignment));
                }
            }
        }

        private float GetLineHeight(List<Tuple<WordMeasure, JsonVector2>> line)
        {
            return line.Max(t => t.Item2.Y, 0);
        }

        /// <summary>
        /// True for the caption area, which holds int.MaxValue, and for the body once an img token
        /// has been accepted.
        /// </summary>
        private bool HasImage()
        {
            return imageTokenIndex >= 0;
        }

        /// <summary>
        /// Parent width scaled by relativeWidth; e.g. 1000 gives 500 for the half-page body and
        /// 452.5 for the caption area.
        /// </summary>
        private float GetWidth()
        {
            float width = layout.Parent.GetLayoutWidth();
            float portion = width * GetRelativeWidth();
            return portion;
        }

        /// <summary>
        /// Height is never scaled: both areas may use the full parent height.
        /// </summary>
        private float GetHeight()
        {
            return layout.Parent.GetLayoutHeight();
        }
    }
}
