/// <summary>
/// A category of words, such as a list of words read from a file or a rule on the word.
/// </summary>
public interface IWordType
{
    string GetName();

    bool ContainsWord(string word);
}
