using System.Linq;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    public class WordTypeTests
    {
        /// <summary>
        /// No word lists ship, so the types are the three calculated ones; they look at the
        /// cleaned, lower-cased word.
        /// </summary>
        [Theory]
        [InlineData("Strand", "wordtype.startmulticonsonant", "wordtype.consonantcluster")]
        [InlineData("ALLE,", "wordtype.doubleconsonant")]
        [InlineData("angst", "wordtype.consonantcluster")]
        [InlineData("Maale")]
        [InlineData("is-kage")]
        public void WordTypesOfAWord(string word, params string[] expected)
        {
            var types = WordTypeUtils.GetAll().ToList();

            Assert.Equal(new[] { "wordtype.consonantcluster", "wordtype.doubleconsonant", "wordtype.startmulticonsonant" }, types.Select(t => t.GetName()).OrderBy(n => n));
            Assert.Equal(expected.OrderBy(n => n), types.Where(t => t.ContainsWord(word)).Select(t => t.GetName()).OrderBy(n => n));
        }
    }
}
