/*
 * A reading problem tied to one word, carrying the word and an occurrence count stored separately
 * from the evidence list.
 */
using SytaRen.TransferModel.Session;
using System.Collections.Generic;

/*****************************************************/

public class WordProblem : ReadingProblem {

    public string Word { get; private set; }
    public int Occurrences { get; private set; }

    public WordProblem(string word, IEnumerable<SessionEvidence> evidence, int occurrences)
        :base(evidence) {
        this.Word = word;
        this.Occurrences = occurrences;
    }
}
