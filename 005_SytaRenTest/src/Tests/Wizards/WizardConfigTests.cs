/*
 * Checks how wizard configs lay out their components, without building any wizard. Rows flattens a
 * component area into keys, with spaces inside a row and bars between rows, so one string shows
 * the whole layout. The first test reads the reading-settings config; the second builds a config
 * by hand to test placement relative to existing keys.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.Screen.Wizard;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using Xunit;
using WizComponentType = SytaRen.Screen.Wizard.GuiWizard.WizComponentType;

namespace SytaRen.Test.Tests.Wizards
{
    public class WizardConfigTests
    {
        /// <summary>
        /// For example, a row holding a and b followed by a row holding c gives "a b | c".
        /// </summary>
        private static string Rows(List<List<GuiWizard.IWizComponent>> rows) =>
            string.Join(" | ", rows.Select(row => string.Join(" ", row.Select(c => c.Key))));

        [Fact]
        public void ReadingSettingsConfigPlacesRowsSidesAndTheTerminationSwitch()
        {
            var config = new ReadingSettingsWizardController(null, new ReadingSettings(), new List<BookInfo>(), s => { }, () => { }).GetWizardConfig();
            Assert.Equal(("student.settings.readingsettings", "main.save"), (config.HeaderText, config.CompleteButtonText));
            Assert.Equal(new[] { "wizard.reading.steps1", "wizard.reading.steps2", "wizard.reading.steps3" }, config.Tabs.Select(t => t.Text));
            var books = config.Tabs[0];
            Assert.Equal("labelContent btnBookClear | books", Rows(books.Components));
            Assert.Equal("labelFilter btnFilterClear | bookSearch | bookFilter", Rows(books.SideComponentsLeft));
            Assert.Equal("labelSummary0 | labelStats0 | bookInfo", Rows(books.SideComponentsRight));
            Assert.Equal("labelStart | ddStart | labelHelp | help | labelTerm | switchTerm | spinnerTime | inputWords", Rows(config.Tabs[1].Components));
            var term = config.Tabs[1].Components.SelectMany(row => row).OfType<GuiWizard.SwitchComponent>().Single();
            // Each switch mode lists its component keys; the third mode's only entry is null.
            Assert.Equal(new[] { "spinnerTime", "inputWords", null }, term.Components.Select(mode => mode.Single()));
        }

        [Fact]
        public void PlacingAgainstAKeyFindsItsRowInAnyAreaAndDropsAMissingKey()
        {
            var config = new GuiWizard.Config(null);
            var tab = config.AddTab("second");
            tab.AddComponent("title", WizComponentType.Header);
            tab.AddSideComponent(GuiWizard.WizardTab.Position.Right, "summary", WizComponentType.Header);
            // Placing relative to a key that is not in the tab adds nothing and returns null, for
            // all three placement calls.
            Assert.Null(tab.AddComponentAfter("missing", "x", WizComponentType.Input));
            Assert.Null(tab.AddComponentNextTo("missing", "x", WizComponentType.Hint));
            Assert.Null(tab.AddSwitchAfter("missing", "x", 2));

            // AddComponentNextTo finds the key in the right-side area and extends that row, giving
            // "summary stats".
            tab.AddComponentNextTo("summary", "stats", WizComponentType.Hint);
            tab.AddComponentAfter("title", "input", WizComponentType.Input);
            // Input already follows title, so a switch added after title goes between them, giving
            // "title | mode | input". Mode 1 refers to input by its key.
            tab.AddSwitchAfter("title", "mode", 2).AddComponentRef(1, "input");
            // AddTabFirst puts the new tab ahead of the existing one.
            config.AddTabFirst("first");
            Assert.Equal(new[] { "first", "second" }, config.Tabs.Select(t => t.Text));
            Assert.Equal("title | mode | input", Rows(tab.Components));
            Assert.Equal("summary stats", Rows(tab.SideComponentsRight));
        }
    }
}
