/*
 * Checks how LanguageManager answers lookups that have no text, and how SetLanguage treats
 * cultures it doesn't support. An unsupported culture is tried again as its language part alone. A
 * warning is logged when neither form is supported, and OnChangeLanguage fires only when the
 * language is set.
 */
using System.Collections.Generic;
using SmartLocalization;
using SytaRen.Extensions;
using SytaRen.TransferModel.Customer;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    /// <summary>
    /// The shipped cultures are da-DK and en-GB without texts, so every key is answered with itself.
    /// </summary>
    public class LocalizationTests
    {
        [Fact]
        public void LookupsWithoutTextsFallBackToTheirKeys()
        {
            using var program = new TestProgram();
            var language = program.Resolve<LanguageManager>();

            // Format arguments are not applied when the key has no text. GetEnumValue builds its
            // key in lower case from the enum type and value names. An array lookup with no text
            // gives an empty array.
            Assert.Equal("login.version", language.GetTextValueFormatted("login.version", "1.0.0"));
            Assert.Equal("enum.datasource.unilogin", language.GetEnumValue(DataSource.UniLogin));
            Assert.Empty(language.GetTextArray("teacher.students.columns"));
        }

        [Theory]
        [InlineData("en-GB", null)]
        [InlineData("da-AT", "Language \"da-AT\" or \"da\" not supported. Fix your configuration.")]
        [InlineData("da", "Language \"da\" not supported. Fix your configuration.")]
        public void UnsupportedLanguageIsTriedWithoutItsCountryThenReported(string configured, string warning)
        {
            using var program = new TestProgram();
            var warnings = new List<string>();
            Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Warning) warnings.Add(text); };
            var language = program.Resolve<LanguageManager>();
            string changedTo = null;
            // The handler stores configured, not a value from the manager, so changedTo only shows
            // whether the event fired.
            language.OnChangeLanguage += manager => changedTo = configured;

            language.SetLanguage(configured);

            Assert.Equal(warning == null ? new string[0] : new[] { warning }, warnings);
            Assert.Equal(warning == null ? configured : null, changedTo);
        }
    }
}
