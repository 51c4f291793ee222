using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SytaRen.Utilities.BBCode;
using SytaRen.Utilities.Extensions;
using SytaRen.Utilities.Text;

namespace SytaRen.Utilities.Ejrbook
{
	public static class DrasatorBookUtils
	{
		#region StaticAccess

		/// <summary>
		/// These string forms are compared by value in IsBreakToken and IsPageToken, so the tags
		/// must serialise exactly this way.
		/// </summary>
		public static string TOKEN_PAGE { get; } = new BBToken("page", false).ToString();
		public static string TOKEN_BREAK { get; } = new BBToken("br", false).ToString();
		public static string TOKEN_SENTENCE_END { get; } = new BBToken("sen_end", false).ToString();


		public static IEnumerable<string> GetImageToken( string key )
		{
			// Yields an opening tag carrying the key and then the closing tag, as two tokens.
			return new []{	new BBToken("img",key.Trim()).ToString(),
							new BBToken("img",true).ToString() };
		}

		public static bool IsControlToken( string token )
		{
			return BBToken.IsToken(token);
		}


		public static bool IsBreakToken( string token )
		{
			return token == TOKEN_BREAK;
		}


		public static bool IsPageToken( string token )
		{
			return token == TOKEN_PAGE;
		}


		/// <summary>
		/// Only non-tag tokens are yielded. isInScopes is updated but never read, so scope does not
		/// affect the output.
		/// </summary>
		public static IEnumerable<string> GetTextOnly( IEnumerable<string> tokens )
		{
			var isInScopes = new HashSet<string>();

			foreach( var t in tokens )
			{
				var bbToken = BBToken.Parse(t);
				if( bbToken != null )
				{
					if( bbToken.IsClosed )
					{
						isInScopes.Remove(bbToken.Name);
					}
					else
					{
						isInScopes.Add(bbToken.Name);
					}
				}
				else
				{
					yield return t;
				}
			}
		}
			
		private static Regex spaceRegex = new Regex(@"\s+|\t+|\n+|\r+");
		/// <summary>
		/// A bracketed tag is one token even if it holds spaces; other text splits on whitespace
		/// and brackets.
		/// </summary>
		private static Regex tokenizer = new Regex(@"[^ \[\]\s]+|\[.+?\]");

		public static IEnumerable<string> StringToTokens( string input )
		{
			var singleSpaced = spaceRegex.Replace(input," ");
			return tokenizer.Matches(singleSpaced)
						.Cast<Match>()
						.Select(m=> m.Value.Trim())
						.Where(s=>!string.IsNullOrEmpty(s))
						.ToList();
		}

		public static string TokensToString( IEnumerable<string> tokens )
		{
			var pageToken = new BBToken("page",false).ToString();
			// A newline goes after each page tag, so the joined text puts each page on its own
			// line.
			return tokens.BuildString(t=>BreakAfterPage(t, pageToken), " " );
		}

		static string BreakAfterPage( string token, string pageToken ){
			if( token == pageToken ){
				return token+"\n";	
			}
			return token;
		}

		public static IEnumerable<IEnumerable<string>> SeparateSentencesBBCode( IEnumerable<string> wordTokens )
		{
			//List of tags whose content we need to keep together
			var matches = new List<string>{ "page", "img", "sen_end", "list", "*", "h1" };

			//Split all selectTokens from tokens into batch of tokens
			//We need to separate sentences, but sentences can't be really be separated if they have BBToken like
			//image tags in them. They need to keep the sentence in the right place still
			var batchedGeneric = wordTokens.BatchAfter(s => BBToken.IsToken(s) && matches.Contains(BBToken.Parse(s).Name));

			//Within the selectTokens we do have to find text, those pieces of text will be separated into sentences
			//Lets get all the grouped texts, and ignore the BBToken.
			//So all groups of text but contain the sentences separated into individual sentences
			//and BBTokens will also be duplicated with a new context
			return batchedGeneric.Select(GetTextOnly).SelectMany(TextUtilities.SeparateSentences).Where(l=>l.Count()>0).ToList();
		}

		#endregion
	}
}
