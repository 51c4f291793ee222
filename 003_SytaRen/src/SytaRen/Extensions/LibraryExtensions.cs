/*
 * Gathers extension methods for Unity UI and library types: tagged TextMeshPro dropdowns, input
 * and label helpers, text measurement, font styling, localization lookups, namespace-agnostic XML
 * queries, HTML text extraction, DOTween tweens and PDF page sizing. Dropdown tags live in a
 * static dictionary keyed by dropdown. The SetOptions overloads funnel into the tuple overload,
 * which writes both the visible option texts and a parallel tag array. GetTag, GetTagIndex and
 * SetValueByTag read that array back by option index. The measurement methods run TextMeshPro
 * layout on the label itself and then reassign its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DG.Tweening;
using SytaRen.Utilities.Extensions;
using HtmlAgilityPack;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SytaRen.Extensions
{
    public static class LibraryExtensions
    {
        /// <summary>
        /// Per dropdown, the tag array parallel to its option list: element i is the object behind
        /// option i. Only the tuple SetOptions overload writes it, so a dropdown that never
        /// received tags has no entry.
        /// </summary>
        private static readonly Dictionary<TMP_Dropdown, object[]> ddRealTags = new Dictionary<TMP_Dropdown, object[]>();

        public static void SetOptions<T>(this TMP_Dropdown dropdown, IEnumerable<T> sequence, Func<T, string> textSelector, bool resetValue = true)
        {
            // Pairs each item's display text with the item itself as its tag, so GetTag<T> later
            // returns the original item for the selected option.
            SetOptions(dropdown, sequence.Select(t => new Tuple<string, object>(textSelector(t), t)), resetValue);
        }

        public static void SetOptions<T>(this TMP_Dropdown dropdown, IEnumerable<T> sequence, Func<T, string> textSelector, Action<T, TMP_Text> postProcessItem, bool resetValue = true)
        {
            dropdown.SetOptions(sequence, textSelector, resetValue);
            // On each selection change, finds the chosen item by re-enumerating the sequence up to
            // position i and passes it with the caption label; choosing the third option calls
            // postProcessItem(sequence.Skip(2).First(), caption).
            dropdown.onValueChanged.AddListener(i => postProcessItem(sequence.Skip(i).First(), dropdown.captionText));
        }

        public static void SetOptions(this TMP_Dropdown dropdown, IEnumerable<string> options, bool resetValue = true)
        {
            dropdown.options = options.Select(s => new TMP_Dropdown.OptionData(s)).ToList();
            // Value 0 selects the first option; with resetValue false the previous index is kept
            // even if it now points at a different option.
            if (resetValue) dropdown.value = 0;
        }

        public static void SetOptions(this TMP_Dropdown dropdown, IEnumerable<Tuple<string, object>> taggedOptions, bool resetValue = true)
        {
            dropdown.SetOptions(taggedOptions.Select(o=>o.Item1), resetValue);
            // Tags are stored in the same order as the option texts, so tag index i matches option
            // i; calling again for the same dropdown replaces the earlier array.
            ddRealTags[dropdown] = taggedOptions.Select(o => o.Item2).ToArray();
        }

        public static void SetOptions(this TMP_Dropdown dropdown, Tuple<string, object> taggedOption, bool resetValue = true)
        {
            // Replaces the list with exactly one option and its tag.
            dropdown.SetOptions(new [] { taggedOption }, resetValue);
        }

        public static void SetEnumOptionsLocalized<T>(this TMP_Dropdown dropdown, params int[] skipIndices) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum) throw new ArgumentException("T must be an enumerated type");

            // skipIndices are positions in Enum.GetValues order, not enum values: for members {A,
            // B, C}, skipping 1 leaves A and C.
            var selected = GetSelectedMembers<T>(skipIndices);
            // Each enum member becomes its own tag, so GetTag<T> returns the selected member.
            dropdown.SetOptions(selected.Select(e => new Tuple<string, object>(e.EnumToLocalization(), e)));
        }

        private static IEnumerable<T> GetSelectedMembers<T>(int[] skipIndices)
        {
            var members = (T[])Enum.GetValues(typeof(T));

            // No indices means every member is kept.
            if(skipIndices == null || skipIndices.Length ==0) return members;

            var result = new List<T>();
            for (var i = 0; i < members.Length; i++)
            {
                // Indices outside the member range match nothing and are ignored.
                if(!skipIndices.Contains(i))
                    result.Add(members[i]);
            }

            return result;
        }

        public static IEnumerable<object> GetTags(this TMP_Dropdown dropdown)
        {
            if (ddRealTags.ContainsKey(dropdown))
                return ddRealTags[dropdown];
            // A dropdown without stored tags yields an empty sequence rather than null.
            return new object[0];
        }

        public static IEnumerable<T> GetTags<T>(this TMP_Dropdown dropdown)
        {
            // OfType drops null tags and tags of other types, so the result can be shorter than
            // the option list and its positions need not match option indices.
            return dropdown.GetTags().OfType<T>();
        }

        public static object GetTag(this TMP_Dropdown dropdown, int index)
        {
            // Returns null both when no tags are stored and when index is past the end of the tag
            // array, so a null result does not tell these cases apart from a stored null tag.
            if (ddRealTags.ContainsKey(dropdown))
                if (ddRealTags[dropdown].Length > index)
                    return ddRealTags[dropdown][index];
            return null;
        }

        public static T GetTag<T>(this TMP_Dropdown dropdown, int index)
        {
            // The cast throws InvalidCastException if the stored tag has another type; for a
            // value-type T a null tag cannot be cast and throws too.
            return (T)dropdown.GetTag(index);
        }

        public static object GetTag(this TMP_Dropdown dropdown)
        {
            // Reads the tag of the currently selected option.
            return dropdown.GetTag(dropdown.value);
        }

        public static T GetTag<T>(this TMP_Dropdown dropdown)
        {
            // Unlike GetTag<T>(index), a null dropdown or a missing tag gives default(T) instead
            // of throwing; a tag of the wrong type still throws on the cast.
            if (dropdown == null) return default(T);
            var tag = dropdown.GetTag();
            if (tag == null)
                return default(T);
            return (T) tag;
        }

        public static int GetTagIndex(this TMP_Dropdown dropdown, object tag)
        {
            if (ddRealTags.ContainsKey(dropdown))
            {
                // A null tag is searched with an explicit null comparison because calling Equals
                // on it would throw.
                if (tag == null)
                    return ddRealTags[dropdown].IndexOf(t => t == null);
                // Matching uses the searched tag's Equals, so value-type tags such as enum members
                // match by value.
                return ddRealTags[dropdown].IndexOf(t => tag.Equals(t));
            }
            // -1 when the dropdown has no stored tags.
            return -1;
        }

        public static int SetValueByTag(this TMP_Dropdown dropdown, object tag)
        {
            var res = dropdown.GetTagIndex(tag);
            // Negative indices are clamped to 0, so for a dropdown without tags the first option
            // gets selected while -1 is still returned to the caller.
            dropdown.value = Math.Max(0, res);
            return res;
        }

        public static void SetText(this TMP_InputField input, string text)
        {
            // Null becomes an empty string so the field never receives null.
            input.text = text == null? string.Empty : text;
        }

        public static void SetPlaceholder(this TMP_InputField input, string text)
        {
            if (text == null) text = string.Empty;
            // Assumes the placeholder graphic carries a TMP_Text component.
            input.placeholder.GetComponent<TMP_Text>().text = text;
        }

        public static void SetNumberInputType(this TMP_InputField input, int defaultNumber)
        {
            input.text = defaultNumber.ToString();
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
        }

        public static void SetTextSafe(this TMP_Text tmp, string text)
        {
            // A missing label is ignored, which lets callers pass optional references.
            if (tmp == null) return;

            tmp.text = text == null ? string.Empty : text;
        }

        /// <summary>
        /// Set a textmesh pro colors
        /// </summary>
        /// 
        /// <param name="text">The Text to be recolored.</param>
        /// 
        /// <param name="hexColor">A HTML color string for the text.
        /// For example "#ff0000ff" is red with full alpha.</param>
        public static void SetColorHex(this TMP_Text text, string hexColor)
        {
            if (ColorUtility.TryParseHtmlString(hexColor, out var color))
            {
   
                text.color = color;
            }
            else
            {
            
                // On a parse failure only a log entry is written and the current color stays.
                Debug.LogFormat("Unable to parse string as Color (\"{0}\")", hexColor);
            }
        }

        /// <summary>
        /// Result of MeasureText and MeasureTextWidth; NumLines holds a whole line count although
        /// typed as float.
        /// </summary>
        public struct SimpleTextMeasure
        {
            public float LineWidth { get; set; }

            public float Height { get; set; }

            public float NumLines { get; set; }

            public Vector2 LineDimensions()
            {
                return new Vector2(LineWidth,Height);
            }
        }

        /// <summary>
        /// Width is the first line's maxAdvance and height that line's extents, each plus the
        /// label's margins and, by default, multiplied by the parent Canvas scale factor;
        /// maxAdvance 100, left and right margins 5 each and scale 2 give LineWidth 220. NumLines
        /// reports the total line count, but width and height cover only the first line.
        /// </summary>
        public static SimpleTextMeasure MeasureText(this TMP_Text text, string str, bool useScaleFactor = true)
        {
            try
            {
                // With no parent Canvas this throws NullReferenceException, which the catch turns
                // into an all-zero measure.
                var scale = text.GetComponentInParent<Canvas>().scaleFactor;

                float prefWidth = 0;
                float prefHeight = 0;
                var lineCount = 0;

                if (str != null && str.Length > 0)
                {
                    var textInfo = text.GetTextInfo(str);

                    prefWidth += textInfo.lineInfo[0].maxAdvance;
                    prefHeight += (textInfo.lineInfo[0].lineExtents.max.y - textInfo.lineInfo[0].lineExtents.min.y);
                    lineCount = textInfo.lineCount;

                    // Marks the label's layout, vertices and material dirty after the trial
                    // layout.
                    text.SetAllDirty();
                }


                // Margin x and z are the left and right margins, y and w the top and bottom ones.
                prefWidth += text.margin.x + text.margin.z;
                if (useScaleFactor)
                    prefWidth *= scale;

                prefHeight += text.margin.y + text.margin.w;
                if (useScaleFactor)
                    prefHeight *= scale;

                var result = new SimpleTextMeasure()
                {
                    LineWidth = prefWidth,
                    Height = prefHeight,
                    NumLines = lineCount,
                };

                // Restore old text in field
                text.text = text.text;
                return result;
            }
            catch (NullReferenceException)
            {
                return new SimpleTextMeasure();
            }
        }

        /// <summary>
        /// Same computation as MeasureText, except the width comes from the first line's length
        /// instead of its maxAdvance.
        /// </summary>
        public static SimpleTextMeasure MeasureTextWidth(this TMP_Text text, string str, bool useScaleFactor = true)
        {
            try
            {
                var scale = text.GetComponentInParent<Canvas>().scaleFactor;

                float prefWidth = 0;
                float prefHeight = 0;
                var lineCount = 0;

                if (str != null && str.Length > 0)
                {
                    var textInfo = text.GetTextInfo(str);

                    prefWidth += textInfo.lineInfo[0].length;
                    prefHeight += (textInfo.lineInfo[0].lineExtents.max.y - textInfo.lineInfo[0].lineExtents.min.y);
                    lineCount = textInfo.lineCount;

                    text.SetAllDirty();
                }


                prefWidth += text.margin.x + text.margin.z;
                if (useScaleFactor)
                    prefWidth *= scale;

                prefHeight += text.margin.y + text.margin.w;
                if (useScaleFactor)
                    prefHeight *= scale;

                var result = new SimpleTextMeasure()
                {
                    LineWidth = prefWidth,
                    Height = prefHeight,
                    NumLines = lineCount,
                };
                
                // Restore old text in field
                text.text = text.text;
                return result;
            }
            catch (NullReferenceException)
            {
                return new SimpleTextMeasure();
            }
        }

        public static string GetVisibleText(this TMP_Text text)
        {
            // The lazy match removes each tag on its own, so "<b>Hi</b> there" becomes "Hi there";
            // any other text between < and > is removed as well.
            var tagRegex = "(<.*?>)";
            var result = Regex.Replace(text.text, tagRegex, string.Empty);
            // A single pass replacing pairs of spaces, so four spaces become two, not one.
            result = result.Replace("  ", " ");

            return result;
        }

        public static void ColorCharacter(this TMP_Text text, TMP_CharacterInfo character, Color newColor)
        {
            UnityDebug.LogMethod(text.text, character.character, newColor);

            int materialIndex = character.materialReferenceIndex;
            // Each character owns four vertices in the mesh of its material, starting at
            // vertexIndex; their colors are overwritten in place, so textInfo must describe the
            // current text.
            var vertices = text.textInfo.meshInfo[materialIndex].colors32;
            
            int index = character.vertexIndex;

            for (int i = 0; i < 4; i++)
            {
                vertices[index + i] = newColor;
            }

            // Uploads only the vertex colors, without regenerating the text geometry.
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32); // Update Geometry
        }
        
        public static void SetColorAlpha(this TMP_Text text, float alpha)
        {
            text.color = text.color.WithAlpha(alpha);
        }

        public static Rect GetScreenTextPos(this TMP_Text text)
        {
            var root = text.GetGUIPosition();
            var textBounds = text.textBounds;

            // Lower-left corner is the GUI rect center plus bounds center minus extents, and the
            // opposite corner adds the full size; center (100, 50), bounds center (0, 0) and
            // extents (40, 10) give a rect from (60, 40) to (140, 60).
            var halfPos = root.center + (Vector2) textBounds.center - (Vector2) textBounds.extents;
            var opPos = halfPos + (Vector2) textBounds.size;
            var result = Rect.MinMaxRect(halfPos.x, halfPos.y, opPos.x, opPos.y);

            Debug.LogFormat("TextRect: \"{0}\"\nGlobal={1}\nTextBounds={2}\nResult={3}", text.text, root, textBounds, result);

            return result;
        }

        public static void SetFontStyle(this TMP_Text text, FontStyles style, bool isOn)
        {
            if (isOn)
            {
                text.fontStyle |= style;
            }
            else
            {
                text.fontStyle &= ~style;
            }

            // HACK: On enabling/disabling the bold style the text will be rebuild.
            //       This will push a change into tmp-text which will reset the
            //       text appearance. To fix this we just touch the text.

            var oldStr = text.text;
            text.text = "B" + oldStr;
            text.text = oldStr;
        }

        public static void SetBold(this TMP_Text text, bool isOn)
        {
            text.SetFontStyle(FontStyles.Bold, isOn);
        }
        
        public static void SetItalic(this TMP_Text text, bool isOn)
        {
            text.SetFontStyle(FontStyles.Italic, isOn);
        }

        public static bool IsBold(this TMP_Text text)
        {
            // Tests the flag bit, so the result stays true when Bold is combined with other
            // styles.
            return (text.fontStyle & FontStyles.Bold) > 0;
        }

        public static bool IsItalic(this TMP_Text text)
        {
            return (text.fontStyle & FontStyles.Italic) > 0;
        }

        public static void SetFontResource(this TMP_Text text, string fontName)
        {
            var path = string.Format("Fonts/{0}", fontName);
            // Loads from the Fonts subfolder of a Resources folder; when no such asset exists
            // Resources.Load returns null and the font is set to null.
            text.font = Resources.Load<TMP_FontAsset>(path);
        }

        /// <summary>
        /// Returns a list of the display widths of each visible character
        /// </summary>
        public static List<float> GetCharacterWidths(this TMP_Text label, string text)
        {
            var textInfo = label.GetTextInfo(text);
            var visibleCharacterInfo = textInfo.characterInfo.Where(ci => ci.isVisible).ToList();
            
            // Returning early keeps the margin additions below from indexing an empty list.
            if (visibleCharacterInfo.Count(ci => ci.isVisible) == 0)
            {
                return new List<float>();
            }

            // Each visible character's width is xAdvance minus origin; the left margin is added to
            // the first width and the right margin to the last, so widths 10, 12, 8 with margins 2
            // and 3 give 12, 12, 11. With one visible character both margins land on the same
            // entry.
            var retList = visibleCharacterInfo.Select(ci => ci.xAdvance - ci.origin).ToList();
              
            retList[0] += label.margin.x;
            retList[retList.Count - 1] += label.margin.z;
            return retList;
        }

        /// <summary>
        /// Get an array of localized strings by key.
        /// 
        /// Therefore the method appends "0", "1", "2", ..., until no more strings are
        /// found and returns all retrieved strings as result.
        /// </summary>
        public static string[] GetTextArray(this LanguageManager @this, string key)
        {
            var result = new List<string>();
            var i = 0;
            // Stops at the first missing index: with key "tip", entries tip0 and tip1 and no tip2
            // give two strings, and a tip3 would not be read.
            while (@this.HasKey(key + i.ToString()))
            {
                result.Add(@this.GetTextValue(key + i.ToString()));
                i++;
            }
            return result.ToArray();
        }

        public static string GetTextValueFormatted(this LanguageManager @this, string key, params object[] parameters)
        {
            var value = @this.GetTextValue(key);
            // string.Format throws FormatException when the localized value refers to more
            // placeholders than parameters supplied.
            return string.Format(value, parameters);
        }

        public static string GetEnumValue(this LanguageManager @this, object enumMember)
        {
            var enumName = enumMember.GetType().Name.ToLower();
            var namedKey = enumMember.ToString().ToLower();
            // The key is built from the lowercased type and member names; PaperType.A4 gives
            // "enum.papertype.a4".
            var key = string.Format("enum.{0}.{1}", enumName, namedKey);
            var value = @this.GetTextValue(key);
            
            // A missing translation is only logged; the null or empty value is still returned.
            if (string.IsNullOrEmpty(value))
            {
                Debug.LogWarningFormat("Unable to find Localization for {0}.{1} by key \"{2}\"", enumName, namedKey, key);
            }
            
            return value;
        }

        public static System.Xml.Linq.XElement ElementLN(this System.Xml.Linq.XElement node, string name)
        {
            // Null when no direct child has that local name.
            return node.ElementsLN(name).FirstOrDefault();
        }

        public static IEnumerable<System.Xml.Linq.XElement> ElementsLN(this System.Xml.Linq.XElement node, string name)
        {
            // Matches on LocalName, so direct children are found whatever XML namespace they
            // carry.
            return node.Elements().Where(e => e.Name.LocalName == name);
        }

        public static string GetAttributeValue(this System.Xml.Linq.XElement node, string att)
        {
            // Looks up an attribute without a namespace; null when it is absent.
            var attNode = node.Attribute(System.Xml.Linq.XName.Get(att));

            if (attNode != null)
                return attNode.Value;

            return null;
        }

        public static IEnumerable<System.Xml.Linq.XElement> DescendantsLN(this System.Xml.Linq.XElement root, string name)
        {
            // Same namespace-agnostic match as ElementsLN, but at every depth below root.
            return root.Descendants().Where(e => e.Name.LocalName == name);
        }

        public static string GetRawText(this HtmlDocument doc)
        {
            var node = doc.DocumentNode;

            var output = new System.Text.StringBuilder();
            foreach (var desNode in node.DescendantsAndSelf())
            {
                // Only leaf nodes contribute, so text is not emitted again by each of its
                // ancestors.
                if (!desNode.HasChildNodes)
                {
                    string text = desNode.InnerText;
                    // Whitespace-only text passes this check and becomes an empty line after Trim.
                    if (!string.IsNullOrEmpty(text))
                        output.AppendLine(text.Trim());
                }
            }

            return output.ToString();
        }

        public static Tweener DOColorAlpha(this Image img, float alpha, float time, Ease ease = Ease.Linear)
        {
            // Each step reads the image's current color and replaces only its alpha through
            // WithAlpha.
            return DOTween.To(() => img.color.a, a => img.color = img.color.WithAlpha(a), alpha, time).SetEase(ease);
        }

        public static Tweener DOFontSize(this TMP_Text text, float size, float time)
        {
            return DOTween.To(() => text.fontSize, f => text.fontSize = f, size, time);
        }

        public static Tweener DOTextInt(this TMP_Text text, int target, float time)
        {
            // The starting value is parsed from the label's current text, so int.Parse throws when
            // that text is not an integer.
            return DOTween.To(() => int.Parse(text.text), i => text.text = i.ToString(), target, time);
        }

        public static Tweener DOColorAlpha(this TMP_Text text, float alpha, float time)
        {
            // Unlike the Image overload, no ease is set here, so DOTween's default ease applies.
            return DOTween.To(() => text.color.a, a => text.color = text.color.WithAlpha(a), alpha, time);
        }

        public static Tweener DOShadowPos(this Shadow shadow, Vector2 dist, float time)
        {
            return DOTween.To(() => shadow.effectDistance, v => shadow.effectDistance = v, dist, time);
        }

        public static Tweener DOPreferredHeight(this LayoutElement le, float prefHeight, float time)
        {
            return DOTween.To(() => le.preferredHeight, v => le.preferredHeight = v, prefHeight, time);
        }

        public static Tweener DOLocalPos(this RectTransform rt, Vector3 targetLocalPos, float time)
        {
            return DOTween.To(() => rt.localPosition, v => rt.localPosition = v, targetLocalPos, time);
        }

        public enum PaperType
        {
            A4,
            Letter
        }

        /// <summary>
        /// Scale from centimeters to the page units passed to addPage.
        /// </summary>
        private static readonly float PIXELS_PER_CM = 20.60606f;

        /// <summary>
        /// Creates a new page of the given paper size, using a scale of PIXELS_PER_CM per centimeter.
        /// </summary>
        public static sharpPDF.pdfPage addPage(this sharpPDF.pdfDocument doc, PaperType paper)
        {
            // Each dimension is scaled and truncated to int; A4's 21.0 cm times 20.60606 is about
            // 432.7 and becomes 432.
            var size = GetPaperSize(paper)
                .Select(d => (int)(d * PIXELS_PER_CM))
                .ToArray();

            // The size array holds the shorter side first, and here the longer side is passed as
            // the first argument.
            return doc.addPage(size[1], size[0]);
        }

        private static float[] GetPaperSize(PaperType paper)
        {
            switch (paper)
            {
                case PaperType.A4:
                    return new[] { 21.0f, 29.7f };
                case PaperType.Letter:
                    return new[] { 21.6f, 27.9f };
                default:
                    // Only A4 and Letter have sizes; any other value yields null.
                    return null;
            }
        }
    }
}
