/*
 * Pads an array to a requested length by appending default(TElement) entries. An array already at
 * that length is returned as the same instance, and a longer one throws. Example: int [1,2] to
 * length 4 gives [1,2,0,0].
 */
using System.Linq;

namespace OggVorbisEncoder
{
    internal static class ArrayExtensions
    {
        public static TElement[] ToFixedLength<TElement>(this TElement[] input, int fixedLength)
        {
            if (input == null) throw new System.ArgumentNullException(nameof(input));

            if (input.Length == fixedLength) return input;
            if (input.Length > fixedLength) throw new System.IndexOutOfRangeException($"{nameof(input)} of size [{input.Length}] is greater than {nameof(fixedLength)} of [{fixedLength}]");

            var missingCount = fixedLength - input.Length;
            var missingEntries = Enumerable.Range(0, missingCount).Select(s => default(TElement));
            return input.Concat(missingEntries).ToArray();
        }
    }
}
