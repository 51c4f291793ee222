/*
 * Looks up the string as a key in the active language.
 */
using SmartLocalization;

public static class StringExtensions
{
    public static string Localize(this string key)
    {
        return LanguageManager.Instance.GetTextValue(key);
    }
}
