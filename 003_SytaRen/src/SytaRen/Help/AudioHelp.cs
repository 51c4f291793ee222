/*
 * Describes the non-visual audio help: its help type, name key and sprite name. Its dependency on
 * the Enhance help is reported through `ToBeSatisfied`.
 */
using System.Collections.Generic;
using SytaRen.TransferModel.Planning;

namespace SytaRen.Help {
    public class AudioHelp : ReadingHelp {

        public override ReadingHelpType GetHelpType() {
            return ReadingHelpType.Audio;
        }

        public override string GetName() {
            return "readinghelp.audio";
        }

        public override string GetSpriteName() {
            return "dwellhelp_readout";
        }

        public override bool IsVisual() {
            return false;
        }

        public override IEnumerable<ReadingHelpType> ToBeSatisfied(IEnumerable<ReadingHelpType> enabledIds) {
            // With the base `DependencySatisfied`, which returns true, the result is empty.
            // Enhance is listed as needed only if an override reports the dependency unmet.
            return DependencySatisfied(enabledIds) ? new ReadingHelpType[] { } : new[] { ReadingHelpType.Enhance };
        }
    }
}
