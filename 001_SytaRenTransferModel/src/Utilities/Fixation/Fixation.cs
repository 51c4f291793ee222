/*
 * Wraps the scanpath points that share one fixation number and derives that fixation's timing,
 * dominant hit type, word and average position from them. Start, end, duration, count and hit type
 * are computed on first access from the member list and cached in nullable fields. The word is
 * resolved through the book layout reached from the first point's parent, so the member list must
 * be non-empty.
 */
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using static SytaRen.TransferModel.Session.SessionData;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.TransferModel.Utilities.Fixation
{
    public class Fixation
    {
        private readonly List<ScanpathPoint> points;

        /// <summary>
        /// Null until first read; the time, duration and count properties cache their results in
        /// these nullable fields.
        /// </summary>
        private float? startTime;

        private float? endTime;

        private float? duration = null;

        private int? count;

        private int? wordIndex = null;

        private ScanpathPoint.HitType? hit = null;

        private WordLayout word;

        public IEnumerable<ScanpathPoint> Members
        {
            get
            {
                return points;
            }
        }

        public int Index { get; private set; }

        public float StartTime
        {
            get
            {
                // Earliest member start, computed once through MetaUtils.LazyIn, which receives
                // the cached field and writes back into it.
                return MetaUtils.LazyIn(startTime, out startTime, () => (float?)points.Min(p => p.StartTime)).Value;
            }
        }

        public float EndTime
        {
            get
            {
                return MetaUtils.LazyIn(endTime, out endTime, () => (float?)points.Max(p => p.EndTime)).Value;
            }
        }

        public float Duration
        {
            get
            {
                // Spans from the earliest start to the latest end, gaps included: members at
                // 1.0–1.2 and 1.3–1.5 give a duration of 0.5.
                return MetaUtils.LazyIn(duration, out duration, () => (float?)(EndTime - StartTime)).Value;
            }
        }

        public int Count
        {
            get
            {
                return MetaUtils.LazyIn(count, out count, () => (int?)points.Count()).Value;
            }
        }

        public int? WordIndex
        {
            get
            {
                if (wordIndex.HasValue)
                {
                    return wordIndex;
                }
                else if(HitType == ScanpathPoint.HitType.Word)
                {
                    // Members with no word index are dropped, since a null index never passes >=
                    // 0. The word whose members add up to the most duration wins: word 3 with 0.1
                    // + 0.2 beats word 4 with 0.25. On a tie the group whose word appears first is
                    // kept, and with no indexed members the result is null.
                    var hitMembers = points.Where(p => p.WordIndex >= 0).GroupBy(p => p.WordIndex.Value);
                    var longestWordGroup = hitMembers.OrderByDescending(g => g.Sum(p => p.Duration)).FirstOrDefault();
                    return longestWordGroup?.Key;
                }

                return null;
            }
        }

        public ScanpathPoint.HitType HitType
        {
            get
            {
                if (hit.HasValue)
                    return hit.Value;

                // Computed once and cached, so later reads reuse the first result.
                hit = GetDominantHitType();

                return hit.Value;
            }
        }

        public WordLayout Word
        {
            get
            {
                if (word != null)
                    return word;

                if (WordIndex.HasValue)
                {
                    // Looks the word up in the layout of the first member's parent; once found it
                    // is cached in the field.
                    word = points.First().Parent.BookLayout.GetWordLayout(WordIndex.Value);

                    return word;
                }

                return null;
            }
        }

        public Fixation(List<ScanpathPoint> points)
        {
            this.points = points;

            // Single throws unless the members' distinct fixation values come to exactly one, so
            // every point passed in must belong to the same fixation.
            Index = points.Distinct(p => p.Fixation).WithValue().Single();
        }

        /// <summary>
        /// True when the fixation overlaps the span from start to end; touching either end counts.
        /// </summary>
        public bool IntersectsWith(float start, float end)
        {
            // Example: a fixation from 1.0 to 1.5 intersects the span 1.5–2.0, but not 1.6–2.0.
            return StartTime <= end && EndTime >= start;
        }

        public JsonVector2 GetWeightedAverage()
        {
            // Raw coordinates are averaged with each point weighted by its ClusterCount: x = 10
            // with weight 1 and x = 20 with weight 3 give 17.5.
            return new JsonVector2
            (
                (float)points.WeightedAverage(f => f.XRaw, f => f.ClusterCount),
                (float)points.WeightedAverage(f => f.YRaw, f => f.ClusterCount)
            );
        }

        private ScanpathPoint.HitType GetDominantHitType()
        {
            // Groups members by hit type and takes the type whose members have the largest summed
            // duration.
            return points
                .GroupBy(p => p.Hit)
                .MaxBy(g => g.Sum(p => p.Duration))
                .Key;
        }
    }
}
