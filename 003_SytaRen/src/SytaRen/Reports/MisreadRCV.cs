/*
 * Puts the session's misread words into the report's "word" element, adding the evidence count
 * when a word has more than one piece of evidence, e.g. "cat (3)".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Reports
{
    public class MisreadRCV : ReportComponentView
    {
        public override void SetConfig(object componentConfig)
        {
            base.SetConfig(componentConfig);

            var misread = GetMisreadWords();

            var dataElement = GetElement("word");
            var curDataAsList = (dataElement.GetData() as string).Split(' ').ToList();
            if (misread.SequenceEqual(curDataAsList))
                return;

            // Words are joined with four spaces, and NotifyDataChanged runs only when the built
            // list differed from the current data.
            dataElement.SetData(misread.BuildString("    "));
            NotifyDataChanged();
        }

        private List<string> GetMisreadWords()
        {
            return GetRange().SessionStats.WordProblemEvidences.Select(w => w.Evidence.Count > 1 ? $"{w.Word} ({w.Evidence.Count})" : w.Word).ToList();
        }
    }
}
