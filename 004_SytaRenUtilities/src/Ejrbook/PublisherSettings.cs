/*
 * Maps a publisher name to rules for spotting real chapter files and the CSS classes that mark
 * body text, headers, bold and italic. GetSettings lowercases the name, serves it from a static
 * cache or builds it from a switch, and caches only known publishers. Each Is method applies its
 * predicate to every space-separated class, and a missing predicate falls back to a fixed default.
 */
using System;
using System.Collections.Generic;
using SytaRen.Utilities.Extensions;
using System.Linq;
using System.IO;

namespace SytaRen.Utilities.Ejrbook {
	
	public class PublisherSettings
	{
		static Dictionary<string,PublisherSettings> cache = new Dictionary<string, PublisherSettings>();
		public string Publisher { get; private set; }
		
		private Predicate<string> PredIsRealChapter  { get; set; }
		
		private Predicate<string> PredIsTextClass    { get; set; }
		private Predicate<string> PredIsHeaderClass  { get; set; }
		private Predicate<string> PredIsBoldClass    { get; set; }
		private Predicate<string> PredIsItalicClass  { get; set; }
		
		public bool IsRealChapter(string chapterFilename)
		{
			// With no rule set, every file counts as a chapter.
			return PredIsRealChapter == null || PredIsRealChapter(chapterFilename);
		}
		
		public bool IsTextClass(string nodeClass)
		{
			// With no rule set, every class counts as text, unlike the header, bold and italic
			// checks, which default to false.
			if(PredIsTextClass == null) return true;
			return SplitClass(nodeClass).Any(c => PredIsTextClass(c));
		}
		
		public bool IsHeaderClass(string nodeClass)
		{
			if(PredIsHeaderClass == null) return false;
			return SplitClass(nodeClass).Any(c => PredIsHeaderClass(c));
		}
		
		public bool IsBoldClass(string nodeClass)
		{
			if(PredIsBoldClass == null) return false;
			return SplitClass(nodeClass).Any(c => PredIsBoldClass(c));
		}
		
		public bool IsItalicClass(string nodeClass)
		{
			if(PredIsItalicClass == null) return false;
			return SplitClass(nodeClass).Any(c => PredIsItalicClass(c));
		}
		
		private string[] SplitClass(string nodeClass)
		{
			// Splits on single spaces only, so "a  b" also yields an empty class that is tested
			// too.
			return nodeClass.Split(' ');
		}
		
		public static PublisherSettings GetSettings(string publisher)
		{
			// Case labels below are lowercase to match this; a label with capitals would never be
			// reached.
			publisher = publisher.ToLower();
			
			if(cache.ContainsKey(publisher)) {
				return cache[publisher];
			}
					
			PublisherSettings settings = new PublisherSettings();
			
			switch(publisher) {
				case "lindhardt og ringhof":
				case "forlaget så til hest":
				case "buster nordic a/s":
				case "buster nordic":
				case "simonsen + steen":
				case "forlaget sofort":
				case "tellerup":
				case "tellerup.dk":
					settings.PredIsRealChapter = NumberedChapter;
					settings.PredIsHeaderClass = s => StartsWithAny(s, "overskrift");
					break;
				
				case "gyldendal":
					settings.PredIsHeaderClass = s => StartsWithAny(s, "chapter", "h1", "Rubrik-");
					settings.PredIsTextClass   = s => StartsWithAny(s, "body", "Brød_", "brød_", "enstjerne");
					settings.PredIsBoldClass   = s => StartsWithAny(s, "bold");
					settings.PredIsItalicClass = s => StartsWithAny(s, "italic");
					break;
				
				default:
					// Unknown publishers return null and are not cached, so each call runs the
					// switch again.
					return null;
			}
			
			settings.Publisher = publisher;
			cache.Add(publisher, settings);
			return settings;
		}
		
		static bool StartsWithAny(string target, params string[] toMatch)
		{
			// Class prefixes are compared case as written, which is why "Brød_" and "brød_" are
			// both listed.
			return target == null ? false : toMatch.Any(t => target.StartsWith(t));
		}
	
		static bool NumberedChapter(string filename)
		{
			var nameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
			// Example: "chapter12.xhtml" becomes "chapter12", ending in '2', so it counts;
			// "cover.xhtml" does not.
			return char.IsDigit(nameWithoutExtension[nameWithoutExtension.Length-1]);
		}
	}
}
