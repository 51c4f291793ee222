/*
 * Runs Configuration through the program's real bindings in three cases. The first reads the
 * shipped defaults and creates config.cfg. The second sets values, then builds a second instance
 * to show they went through the file. The third prewrites a file with values that do not parse and
 * captures the warnings logged while the values fall back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SytaRen.EyeTracking;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    /// <summary>
    /// The real Configuration (no TestInstaller). Each test starts without config.cfg and removes
    /// the one it leaves, so other tests meet the defaults.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// This is the file under the test program's root. The first test checks that
        /// Configuration.GetPath returns exactly this path.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(TestProgram.Root, "config.cfg");

        public ConfigurationTests() => File.Delete(ConfigFile);

        public void Dispose() => File.Delete(ConfigFile);

        [Fact]
        public void ReadsTheShippedSettingsAndCreatesConfigCfgWithDefaults()
        {
            using var program = new TestProgram(testInstaller: false);
            var config = program.Resolve<Configuration>();

            // These values come from the shipped settings. config.cfg does not exist yet at this
            // point.
            Assert.Equal("http://127.0.0.1:5080", config.SERVER_ADDRESS_API);
            Assert.Equal("http://127.0.0.1:5080/words", config.SERVER_ADDRESS_WORDS);
            Assert.Equal("sytaren-local", config.SERVER_AUTH_CLIENT_ID);
            Assert.Equal("1.0.0", config.VERSION.ToString());
            // CACHE_KEY is only required to be non-empty. Its value is not pinned.
            Assert.NotEmpty(config.CACHE_KEY);
            Assert.Equal(new long[] { 1920, 1080 }, config.RESOLUTION);

            // With no config.cfg, these three settings take their defaults. The last assertion
            // shows that the file is created and holds at least the language.
            Assert.Equal("da-DK", config.LANGUAGE);
            Assert.Equal(DataSource.Local, config.LOGIN_METHOD);
            Assert.Null(config.TRACKER_POSITION);
            Assert.Equal(ConfigFile, config.GetPath());
            Assert.Contains("da-DK", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void LoginMethodAndTrackerPositionAreWrittenAndReadBack()
        {
            using var program = new TestProgram(testInstaller: false);
            var config = program.Resolve<Configuration>();

            config.LOGIN_METHOD = DataSource.UniLogin;
            config.TRACKER_POSITION = new[] { 0.25f, 0.75f };
            // Container.Instantiate builds a fresh Configuration instead of returning the bound
            // one. The values can only match if the setters wrote them to config.cfg and the new
            // instance read them back.
            var reread = program.Container.Instantiate<Configuration>();

            Assert.Equal(DataSource.UniLogin, reread.LOGIN_METHOD);
            Assert.Equal(new[] { 0.25f, 0.75f }, reread.TRACKER_POSITION);
        }

        [Fact]
        public void InvalidValuesFallBackToTheDefaultsWithAWarning()
        {
            // The file is written before the program starts. Login and Tracker hold values that
            // don't parse to their enums. The expected warnings show that TrackerPosition under
            // Calibration is reported as not found, not as unparsable.
            File.WriteAllText(ConfigFile, "[General]\nLogin = Nowhere\nTracker = 7up\n[Calibration]\nTrackerPosition = left\n");
            using var program = new TestProgram(testInstaller: false);
            var warnings = new List<string>();
            // The handler goes on before Resolve because the expected warnings are logged during
            // it. They are compared as an ordered sequence.
            Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Warning) warnings.Add(text); };
            var config = program.Resolve<Configuration>();

            Assert.Equal(DataSource.Local, config.LOGIN_METHOD);
            Assert.Equal(EyeTrackerType.Tobii, config.TRACKER);
            Assert.Null(config.TRACKER_POSITION);
            // The file gives no language, so LANGUAGE keeps its default without a warning, as the
            // exact list below shows.
            Assert.Equal("da-DK", config.LANGUAGE);
            Assert.Equal(new[]
            {
                "Configuration for Login not parsed from value \"Nowhere\" using default Local",
                "Configuration for Tracker not parsed from value \"7up\" using default Tobii",
                "Configuration requested but not found: Calibration -> TrackerPosition"
            }, warnings);
        }
    }
}
