using System.Collections.Generic;

namespace SytaRen.Books {

    /// <summary>
    /// The token stream of a book, read by index; an index past the end gives null.
    /// </summary>
    public interface ITokenLoader : IEnumerator<string> {

        string this[int index] { get; }

        IEnumerable<string> GetRange(int firstIndex, int lastIndex);

        IEnumerable<string> GetOpenScopes(int index);
    }
}
