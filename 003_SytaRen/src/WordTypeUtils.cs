/*
 * Provides word types by name. ListWordType loads newline-separated text assets from
 * Resources/WordTypes into sets of cleaned, lowercased words. WordTypeUtils caches word types by
 * name, trying such a list first and falling back to CalcWordType. GetAll fills the cache from
 * both sources once and then returns everything cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRen;
using SytaRen.Utilities.Extensions;
using SytaRen.Utilities.Text;
using UnityEngine;

public class ListWordType : IWordType
{
    private static readonly string FOLDER = "WordTypes";
    
    private string filename;
    private HashSet<string> words;

    public static IEnumerable<ListWordType> GetAll()
    {
        return Resources.LoadAll<TextAsset>(FOLDER).Select(a => new ListWordType(a));
    }

    public static ListWordType Get(string filename)
    {
        // Resources paths carry no extension in Unity, so a trailing ".txt" is removed before
        // loading.
        if (filename.EndsWith(".txt"))
            filename = filename.Substring(0, filename.Length - 4);

        TextAsset a = Resources.Load<TextAsset>($"{FOLDER}/{filename}");
        if (a == null)
        {
            throw new NullReferenceException($"The text asset \"{filename}\" does not exist in Resources/{FOLDER}/.");
        }

        return new ListWordType(a);
    }

    private ListWordType(TextAsset text)
    {
        filename = text.name;

        // Blank lines are dropped.
        string[] strings = text.text.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
        // Entries are normalized the same way as lookups in ContainsWord, so matching ignores
        // case, and duplicates collapse into one entry.
        words = new HashSet<string>(strings.Select(s => s.CleanWord().ToLower()));
    }

    public bool ContainsWord(string word)
    {
        return words.Contains(word.CleanWord().ToLower());
    }

    public string GetName()
    {
        return filename;
    }

    public override string ToString()
    {
        return $"WordType={filename} ({words.Count}):[{words.BuildString(", ")}]";
    }
}

public class WordTypeUtils
{
    private static readonly Dictionary<string, IWordType> cache = new Dictionary<string, IWordType>();

    public static IWordType Get(string name)
    {
        // Entries are cached under the type's own name, not the requested one. Get("nouns.txt")
        // caches under "nouns", so only later requests for "nouns" hit the cache.
        if (cache.ContainsKey(name))
            return cache[name];

        // ListWordType.Get throws instead of returning null, so a missing list asset is caught
        // and the CalcWordType fallback is used.
        IWordType t = null;
        try
        {
            t = ListWordType.Get(name);
        }
        catch (NullReferenceException)
        {
        }
        if (t == null)
            t = CalcWordType.Get(name);

        // A name that neither source resolves is not cached and is looked up again on every call.
        if (t != null)
            cache[t.GetName()] = t;
        return t;
    }

    private static bool hasAll = false;

    public static IEnumerable<IWordType> GetAll()
    {
        // List types go in first and CalcWordType entries second, so a calculated type with the
        // same name replaces the list entry.
        if (!hasAll)
        {
            foreach (ListWordType t in ListWordType.GetAll())
                cache[t.GetName()] = t;

            foreach (CalcWordType t in CalcWordType.GetAll())
                cache[t.GetName()] = t;

            hasAll = true;
        }

        // This is the live value collection, so types added by later Get calls also appear in it.
        return cache.Values;
    }
}
