/*
 * Defines word types that are decided by running a test on each word rather than by a fixed list.
 * A static cache, filled once by GetAll when the class is first used, maps each type name to its
 * instance. Get returns a cached instance by name. ContainsWord cleans the word with
 * Word.CleanWord, lowercases it and passes it to the stored test.
 */
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/*****************************************************/

/// <summary>
/// Immutable class providing WordTypes calculated
/// at evaluation time and not at code compilation time
/// like hardcoded WordTypes.
/// </summary>
public class CalcWordType : IWordType {

    private string name;
    private Func<string, bool> calc;

    /// <summary>
    /// Built from its own GetAll call during static initialization, so the instances Get returns
    /// are not the ones a later GetAll call creates.
    /// </summary>
    private static readonly Dictionary<string, CalcWordType> cache = GetAllDict();

    /***********************************************
     * Calculation Methods
     * ********************************************/
    private static Dictionary<string, CalcWordType> GetAllDict() {
        var all = GetAll();

        var dict = new Dictionary<string, CalcWordType>(all.Count());
        foreach(CalcWordType wt in all) {
            // The indexer overwrites on a duplicate name, so if two definitions share a name the
            // later one in GetAll wins rather than throwing.
            dict[wt.GetName()] = wt;
        }

        return dict;
    }

    /// <summary>
    /// Each call builds fresh instances; a new word type must be added here to become reachable
    /// through Get.
    /// </summary>
    public static IEnumerable<CalcWordType> GetAll() {
        var all = new List<CalcWordType>();

        all.Add(new CalcWordType("wordtype.startmulticonsonant",
            w => w.Length >= 2
                    && w[0].IsConsonant()
                    && w[1].IsConsonant()));
        // Clusters are keyed on the character itself; a match needs a cluster with two or more
        // members whose first character is a consonant.
        all.Add(new CalcWordType("wordtype.doubleconsonant",
            w => w.ClusterBy(c => c)
                    .Any(c => c.Count() >= 2 && c.First().IsConsonant())));
        // Clusters are keyed on whether each character is a consonant, so a match needs some
        // cluster of three or more entries on one side of that test.
        all.Add(new CalcWordType("wordtype.consonantcluster",
            w => w.ClusterBy(c => c.IsConsonant())
                    .Any(c => c.Count() >= 3)));

        return all;
    }

    public static CalcWordType Get(string name) {
        // The Dictionary indexer throws KeyNotFoundException for a name not defined in GetAll.
        return cache[name];
    }

    /***********************************************
     * CalcWordType implementation
     * ********************************************/
    private CalcWordType(string name, Func<string, bool> predicate) {
        this.name = name;
        this.calc = predicate;
    }

    //*********************************************************************
    // # IWordType Implementation ###############################################
    public bool ContainsWord(string word) {
        // The tests above see the cleaned, lowercased form, so they need not handle case
        // themselves.
        return calc(SytaRen.Word.CleanWord(word).ToLower());
    }

    public string GetName() {
        return name;
    }

    public override string ToString() {
        return string.Format("WordType={0} (calculated)", name);
    }
}
