/*
 * Kinds of reading help; None is zero, the enum's default value.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Planning
{
public enum ReadingHelpType
{
    None,
    Enhance,
    Syllables,
    Audio,
    Morphemes,
    SignLanguage,
    MirrorWord,
    Font,
    TextFormat,
    PageTurn
};

}
