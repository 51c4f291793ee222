/*
 * Maps each reading help type to one shared help instance. The instances are built together the
 * first time Create is called on a Custom instance and are then cached.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.Help;
using Zenject;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;

namespace SytaRen.DI.Factories
{
    public class ReadingHelpFactory : PlaceholderFactory<ReadingHelpType, ReadingHelp>
    {
        public IEnumerable<ReadingHelp> CreateAll() {
            // This runs Create for every ReadingHelpType value and drops nulls, so types without a
            // cache entry are skipped. Select is deferred, so Create runs only when the result is
            // enumerated.
            return EnumExtensions.EnumAsEnumerable<ReadingHelpType>().Select(Create).Where(h=>h != null);
        }

        public class Custom : IFactory<ReadingHelpType, ReadingHelp>
        {
            [Inject] public DiContainer Container { private get; set; }

            private Dictionary<ReadingHelpType, ReadingHelp> cache = new Dictionary<ReadingHelpType, ReadingHelp>();

            public ReadingHelp Create(ReadingHelpType help)
            {
                // The cache is filled on the first call, and later calls reuse the same five
                // instances. Add would throw on a duplicate key, so the fill runs only while the
                // cache is empty.
                if (cache.IsEmpty())
                {
                    cache.Add(ReadingHelpType.Enhance,  Container.Instantiate<EnhanceHelp>());
                    cache.Add(ReadingHelpType.Syllables, Container.Instantiate<SyllablesHelp>());
                    cache.Add(ReadingHelpType.Audio, Container.Instantiate<AudioHelp>());
                    cache.Add(ReadingHelpType.Morphemes, Container.Instantiate<MorphemeHelp>());
                    cache.Add(ReadingHelpType.SignLanguage, Container.Instantiate<SignLanguageHelp>());
                }

                // A type with no entry returns null instead of throwing.
                return cache.TryGetWithDefault(help, null);
            }
        }
    }
}
