/*
 * Base for reading problems, holding the session evidence that supports a problem, where each
 * evidence item pairs a SessionInfo with a word problem record.
 */
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;

/*****************************************************/

public abstract class ReadingProblem {

    public IEnumerable<SessionEvidence> Evidence { get; private set; }

    // # Evidences Implementation ##################################################

    public struct SessionEvidence {
        public SessionInfo Session { get; private set; }
        public SessionStats.WordProblemEvidence Problem { get; private set; }

        public SessionEvidence(SessionInfo session, SessionStats.WordProblemEvidence problem) {
            this.Session = session;
            this.Problem = problem;
        }
    }

    public ReadingProblem(IEnumerable<SessionEvidence> evidence) {
        this.Evidence = evidence;
    }

    public int Count {
        // Enumerates Evidence on every access, so a lazy sequence is evaluated again each time
        // Count is read.
        get { return Evidence.Count(); }
    }
}
