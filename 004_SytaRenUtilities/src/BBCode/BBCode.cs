/*
 * Parses and rebuilds single BBCode-style tags such as "[b]", "[/b]" or "[img=\"x\"]" into a
 * BBToken holding a name, an optional quoted value and a closed flag. BBCodeUtils compares
 * neighbouring strings through BBToken.Parse to thin out redundant bold and italic markers.
 * ApplyToken keeps a Tokens bit mask of open styles by setting or clearing the flag that matches a
 * tag name.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SytaRen.Utilities.Extensions;
using System;

namespace SytaRen.Utilities.BBCode
{
	public static class BBCodeUtils
	{
		public static IEnumerable<string> RemoveDuplicateControlTokens(IEnumerable<string> tokens)
		{
			// Indices from the same-state check are dropped as they are; the opposite-state check
			// passes each index with i-1 to PrimitiveUtils.Range so the neighbouring token can go
			// too.
			var eliminatedIndices = tokens.IndexesOfByPrev(DuplicateStyleTokens).ToList();
			
			eliminatedIndices.AddRange(
				tokens.IndexesOfByPrev(UnusedStyleTokens)
					  .SelectMany(i => PrimitiveUtils.Range(i-1, i))
			);
			
			// Repeated indices do no harm, since each position is only tested with Contains; the
			// result is lazy and walks tokens again.
			return tokens.Where((s,i) => !eliminatedIndices.Contains(i));
		}
		
		/// <summary>
		/// True only for two bold or two italic tags in the same state, e.g. "[b]" after "[b]";
		/// plain text parses to null and never matches.
		/// </summary>
		static bool DuplicateStyleTokens(string cur, string prev)
		{
			BBToken tCur = BBToken.Parse(cur);
			BBToken tPrev = BBToken.Parse(prev);
			
			if(tCur == null || tPrev == null) return false;
			if(tCur.Name != tPrev.Name   ) return false;
			if(tCur.Name != "b" && tCur.Name != "i") return false; 
			
			return tCur.IsClosed == tPrev.IsClosed;
		}
		
		/// <summary>
		/// True for a bold or italic tag next to its opposite, in either order, e.g. "[/b]" after
		/// "[b]", which wraps nothing.
		/// </summary>
		static bool UnusedStyleTokens(string cur, string prev)
		{
			BBToken tCur = BBToken.Parse(cur);
			BBToken tPrev = BBToken.Parse(prev);
			
			if(tCur == null || tPrev == null) return false;
			if(tCur.Name != tPrev.Name   ) return false;
			if(tCur.Name != "b" && tCur.Name != "i") return false; 
			
			return tCur.IsClosed != tPrev.IsClosed;
		}
	}
	
	public class BBToken 
	{
		public const string PAGE 		= "page";
		public const string SENTENCE_END= "sen_end";
		public const string BREAK_LINE	= "br";
		public const string IMAGE		= "img";
		public const string HEADER 		= "h1";
		public const string BOLD 		= "b";
		public const string ITALIC 		= "i";
		public const string LIST		= "list";
		public const string LIST_POINT  = "*";
		public const string RIGHT_SIDE  = "right";
		
		/// <summary>
		/// Each tag gets one bit so several open styles combine in one value.
		/// </summary>
		[Flags]
		public enum Tokens {
			None 		= 0,
			Page 		= 1,
			NewSentense = 1 << 1,
			NewLine 	= 1 << 2,
			Image 		= 1 << 3,
			Header 		= 1 << 4,
			Bold 		= 1 << 5,
			Italic 		= 1 << 6,
			List 		= 1 << 7,
			ListPoint 	= 1 << 8,
			RightSide 	= 1 << 9
		}
		
		private static readonly Regex regexBBToken = new Regex(@"\[\/?([^=\]]+)(=""(.*)"")?\]");
		
		/// <summary>
		/// Must stay in the same order as TokenValues: ApplyToken uses one index into both arrays.
		/// </summary>
		private static readonly string[] TokenStrings = new string[] {
			PAGE, SENTENCE_END, BREAK_LINE, IMAGE, HEADER, BOLD, ITALIC, LIST, LIST_POINT, RIGHT_SIDE
		};
		
		private static readonly Tokens[] TokenValues = new Tokens[] {
			Tokens.Page, Tokens.NewSentense, Tokens.NewLine, Tokens.Image, Tokens.Header, 
			Tokens.Bold, Tokens.Italic, Tokens.List, Tokens.ListPoint, Tokens.RightSide
		};
		
		public static string[] GetAllTokenNames()
		{
			return TokenStrings;
		}
		
		/// <summary>
		/// Example: Bold with "i" gives Bold|Italic; then "b" with isClosed clears Bold and leaves
		/// Italic. Unknown names return the mask unchanged.
		/// </summary>
		public static Tokens ApplyToken(Tokens tokens, string tokenName, bool isClosed = false)
		{
			int tokenIdx = Array.IndexOf(TokenStrings, tokenName);
			
			if(tokenIdx < 0) {
				return tokens;
			}
			
			if(isClosed)
			{
				return tokens & ~TokenValues[tokenIdx];
			}
			else 
			{
				return tokens | TokenValues[tokenIdx];
			}
		}
		
		public static BBToken Parse(string token)
		{
			if(IsToken(token)) {
				// A '"' before the closing bracket selects the value form: "[img=\"a.png\"]" gives
				// midIdx 4, name "img" and the 5 characters "a.png".
				if(token[token.Length-2] == '"') {
					int midIdx = token.IndexOf("=\"");
					return new BBToken(token.Substring(1, midIdx-1), token.Substring(midIdx+2, token.Length-midIdx-4));
				}
				else if(token[1] == '/') {
					// "[/b]" drops the leading "[/" and trailing "]", giving "b".
					return new BBToken(token.Substring(2, token.Length-3), true);
				}
				else {
					return new BBToken(token.Substring(1, token.Length-2), false);
				}
			}
			return null;
		}
		
		public static bool IsToken(string token)
		{
			return token != null && token.Length > 2 && token[0] == '[' && token[token.Length-1] == ']';
		}
		
		static bool IsClosedToken(string token) {
			return IsToken(token) && (token[1] == '/' || token[token.Length-2] == '/');
		}
		
		public string Name  { get; private set; }
		public string Value { get; private set; }
		public bool IsClosed { get; private set; }
		
		public BBToken(string name, bool isClosed)
		{	
			Name = name;
			Value = null;
			IsClosed = isClosed;
		}
		
		public BBToken(string name, string value)
		{	
			Name = name;
			Value = value;
			IsClosed = false;
		}
		
		public override string ToString ()
		{
			// Value is written only when non-empty, and "/" goes before the name, so a closed bold
			// prints "[/b]".
			string attr = string.IsNullOrEmpty(Value) ? string.Empty : string.Format("=\"{0}\"", Value); 
			return string.Format("[{2}{0}{1}]", Name, attr, IsClosed ? "/" : string.Empty);
		}
	}
}
