/*
 * Path helpers that build a relative path from two absolute URIs, cut off a path's extension, and
 * find the first free sibling filename by counting up a trailing number.
 */
using System;
using System.IO;
using System.Linq;

namespace SytaRen.Utilities
{
	public static class FileUtils
	{
		/// <summary>
		/// Both paths must be absolute for the Uri constructor. The folder gets a trailing slash so
		/// MakeRelativeUri treats it as a directory, and the result is unescaped so escapes such as
		/// %20 turn back into spaces.
		/// </summary>
		public static string GetRelativePath(string filePath, string folder)
		{
			char separator = '/';
			Uri file = new Uri(filePath);
			if (!folder.EndsWith(separator.ToString()))
				folder += separator.ToString();
			Uri folderUri = new Uri(folder);

			return Uri.UnescapeDataString(folderUri.MakeRelativeUri(file).ToString().Replace('/', separator));
		}
		public static string GetPathWithoutExtension(string filePath)
		{
			string ext = Path.GetExtension(filePath);
			return filePath.Substring(0, filePath.Length - ext.Length);
		}

		public static string GetNextFilename(string filename, string[] allSiblings)
		{
			if (allSiblings == null || !allSiblings.Contains(filename))
				return filename;

			string ext = Path.GetExtension(filename);
			string noExt = Path.GetFileNameWithoutExtension(filename);
			// Takes the trailing digits of the name. For example "img07" gives "07" and prefix
			// "img", the count becomes 8, and the first try is "img8" plus the extension.
			string trailDigit = new string(noExt.ToCharArray().Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
			string filePrefix = noExt.Substring(0, noExt.Length - trailDigit.Length);
			// Trailing digits that do not fit a long are kept as part of the prefix.
			long fileNum;
			if (string.IsNullOrEmpty(trailDigit))
				fileNum = 1;
			else if (long.TryParse(trailDigit, out fileNum) && fileNum < long.MaxValue)
				fileNum++;
			else
			{
				filePrefix = noExt;
				fileNum = 1;
			}
			string nextFilename;
			do
			{
				nextFilename = filePrefix + fileNum + ext;
				fileNum++;
			}
			while (allSiblings.Contains(nextFilename));
			return nextFilename;
		}
	}
}
