/*
 * Plain data holder pairing a key with a list of words.
 */
using System.Collections.Generic;

namespace SytaRen.TransferModel.Highlighting
{
    public class HighlightSequence
	{
		public List<string> words;
		public string key;
	}
}
