/*
 * A reading problem tied to a word type; ToString shows the type's name followed by its evidence
 * joined with ", ".
 */
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;

/*****************************************************/

public class WordTypeProblem : ReadingProblem {

    public IWordType WordType { get; set; }

    public WordTypeProblem(IWordType wt, IEnumerable<SessionEvidence> evidenceWords)
        :base(evidenceWords) {
        WordType = wt;
    }

    public override string ToString() {
        return string.Format("WordTypeProblem({0})[{1}]", WordType.GetName(), Evidence.BuildString(", "));
    }
}
