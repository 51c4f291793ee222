/*
 * Turns a session's scanpath into fixations. Points are clustered by their fixation number,
 * clusters without a number are dropped, and each remaining cluster becomes one Fixation, kept in
 * scanpath order for counting and enumeration.
 */
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using static SytaRen.TransferModel.Session.SessionData;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.TransferModel.Utilities.Fixation
{
    /// <summary>
    /// Represents a collection of fixations via scanpath point clusters.
    /// </summary>
    public class FixationCollection : IEnumerable<Fixation>
    {
        private readonly List<Fixation> fixations;

        public int Count
        {
            get
            {
                return fixations.Count;
            }
        }

        /// <summary>
        /// Uses the session's full scanpath from GetScanpath.
        /// </summary>
        public FixationCollection(ISessionData data)
            : this(data, data.GetScanpath())
        {

        }

        public FixationCollection(ISessionData data, IEnumerable<ScanpathPoint> scanpath)
        {
            fixations = new List<Fixation>();

            // Points whose fixation is null form keyless clusters and are skipped, so saccade or
            // unassigned points never become fixations.
            fixations = scanpath
                .ClusterBy(p => p.Fixation)
                .Where(c => c.Key.HasValue)
                .Select(c => new Fixation(c.ToList())).ToList();
        }

        public IEnumerator<Fixation> GetEnumerator()
        {
            return fixations.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return fixations.GetEnumerator();
        }
    }
}
