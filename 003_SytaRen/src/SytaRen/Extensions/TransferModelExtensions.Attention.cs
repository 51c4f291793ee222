/*
 * Helpers for attentions: an overlap test between two scanpath attentions based on the token links
 * they span, and reading and storing a note per user id.
 */
using System.Linq;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        /// <summary>
        /// Determines whether an attention overlaps with another in terms of the tokens they span.
        /// </summary>
        public static bool Overlaps(this ScanpathAttention att, ScanpathAttention otherAtt)
        {
            var min = att.Links.Min();
            var max = att.Links.Max();

            // The two are disjoint only when all of the other's links lie below this min or all
            // lie above this max. For example, links 3–5 and 6–8 do not overlap, while 3–5 and 5–7
            // do.
            var overlaps = otherAtt.Links.All(i => i < min) || otherAtt.Links.All(i => i > max);
            return !overlaps;
        }

        public static string GetOwnNote(this Attention att, long userId) => att.Notes.TryGetWithDefault(userId);

        public static void SetOwnNote(this Attention att, string newNote, long userId)
        {
            att.Notes[userId] =  newNote;
        }
    }
}
