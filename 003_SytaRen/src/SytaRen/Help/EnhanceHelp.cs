/*
 * Identifies the Enhance help by type, name key and sprite name. It keeps the base behaviour: it
 * is visual and returns words unchanged.
 */
using SytaRen.TransferModel.Planning;

namespace SytaRen.Help {
    public class EnhanceHelp : ReadingHelp {

        public static byte ID = 1;

        public override ReadingHelpType GetHelpType() {
            return ReadingHelpType.Enhance;
        }

        public override string GetName() {
            return "readinghelp.enhance";
        }

        public override string GetSpriteName() {
            return "dwellhelp_spell";
        }
    }
}
