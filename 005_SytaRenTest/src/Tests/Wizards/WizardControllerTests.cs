using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NSubstitute;
using SytaRen.Extensions;
using SytaRen.Screen.Wizard;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using TMPro;
using Xunit;

namespace SytaRen.Test.Tests.Wizards
{
    /// <summary>
    /// Each wizard as the program opens it. Where completion reads a table, the book selector or
    /// the help toggles (prefab content), the test stops at the wizard the program shows.
    /// </summary>
    public class WizardControllerTests
    {
        private static string Keys(GuiWizard.WizardTab tab) =>
            string.Join(" ", tab.Components.SelectMany(row => row).Select(c => c.Key));

        [Fact]
        public void ActivatingExternalPupilsLoadsTheirUsersAndOffersSelectionSettingsAndReading()
        {
            using var app = new WizardProgram();
            // The consent list for institution 1 yields one Research option, which appears as the
            // toggle on the settings tab.
            app.Server.GetInstitutionConsents(1, Arg.InvokeDelegate<ResponseDelegate<List<string>>>(new List<string> { "Research" }, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());

            // In this setup, OnCreateUser leads to ExternalUserWizardController rather than the
            // local creation wizard.
            var config = app.Open(EventManager.Event.OnCreateUser);
            Assert.IsType<ExternalUserWizardController>(config.WizardController);
            // Opening the wizard must ask the server exactly once for the institution's users.
            app.Server.Received(1).GetUsersForInstitution(1, Arg.Any<ResponseDelegate<List<User>>>(), Arg.Any<ErrorDelegate>());
            Assert.Equal(new[] { "wizard.extuser.steps0", "student.settings.step1", "wizard.reading.steps1", "wizard.reading.steps2", "wizard.reading.steps3" },
                config.Tabs.Select(t => t.Text));
            Assert.Equal("labelGroups tableGroups hint", Keys(config.Tabs[0]));
            Assert.Equal("labelSharing toggleConsentResearch", Keys(config.Tabs[1]));
        }

        [Fact]
        public void EditingAnInstitutionListsItsTeachers()
        {
            using var app = new WizardProgram();
            // The payload is the institution id, and the header shows that institution's name from
            // the test data.
            var config = app.Open(EventManager.Event.OnEditInstitution, 1L);
            Assert.Equal("I1", config.HeaderText);
            Assert.Equal("labelTeachers tableTeachers", Keys(config.Tabs.Single()));
        }

        [Fact]
        public void CreatingAReadingGroupOffersTitleAndMembers()
        {
            using var app = new WizardProgram();
            // No payload means a new group, hence the create header.
            var config = app.Open(EventManager.Event.OnEditGroup);
            Assert.Equal("wizard.group.header.create", config.HeaderText);
            Assert.Equal(new[] { "labelTitle inputTitle labelDesc inputDesc", "labelMembers searchMembers tableMembers" }, config.Tabs.Select(Keys));
        }

        [Theory]
        [InlineData(false, "wizard.reading.header.create", "labelTitle inputTitle switchSingle ddChainType")]
        [InlineData(true, "wizard.reading.header.edit", "labelTitle inputTitle ddChainType")]
        public void EditingAReadingOffersTheChainSwitchOnlyOutsideAChain(bool chained, string header, string first)
        {
            using var app = new WizardProgram();
            var reading = new PlannedReading { Title = "Uge 5", Settings = new ReadingSettings() };
            // A chained reading gets an id and chain info, and the chain lookup is stubbed so that
            // opening can load the chain.
            if (chained)
            {
                reading.Id = 4;
                reading.Chain = new PlannedReadingChain.ChainInfo { Id = 7, Type = PlannedReadingChain.ChainInfo.ChainType.RepeatedReading };
                var chain = new PlannedReadingChain { Info = reading.Chain };
                chain.Readings.Add(reading);
                app.Server.GetPlannedReadingChain(7, Arg.InvokeDelegate<ResponseDelegate<PlannedReadingChain>>(chain, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
            }

            // Open waits until the wizard is shown, so the chain request has already been answered
            // here.
            var config = app.Open(EventManager.Event.OnEditReading, reading);
            Assert.Equal(header, config.HeaderText);
            Assert.Equal(new[] { "wizard.reading.steps0", "wizard.reading.steps1", "wizard.reading.steps2" }, config.Tabs.Select(t => t.Text));
            Assert.Equal(first, Keys(config.Tabs[0]));
            var modes = config.Tabs[0].Components.SelectMany(row => row).OfType<GuiWizard.SwitchComponent>().SelectMany(s => s.Components);
            // Outside a chain, the switch has one mode listing ddChainType; inside a chain there
            // is no switch, so no mode keys appear.
            Assert.Equal(chained ? new string[0] : new[] { "ddChainType" }, modes.SelectMany(m => m));
        }

        [Fact]
        public void ChainSettingsAreReadIntoAndWrittenBackFromTheirComponents()
        {
            using var app = new WizardProgram();
            var settings = (RepeatedRCSettings)PlannedReadingChain.GetDefaultSettings(PlannedReadingChain.ChainInfo.ChainType.RepeatedReading);
            var controller = new ReflectionWizardController(settings);
            var config = controller.GetWizardConfig();
            // The config lists a label key and a spinner key for each of the two settings, in that
            // order.
            Assert.Equal("wizard.repeatedrcsettings.amount.label wizard.repeatedrcsettings.amount wizard.repeatedrcsettings.startpage.label wizard.repeatedrcsettings.startpage",
                Keys(config.Tabs.Single()));

            var wizard = app.Build(config);
            controller.OnWizardConfigured(wizard);
            var amount = wizard.GetWizardComponent<Spinner>("wizard.repeatedrcsettings.amount");
            // The default repeated-reading settings start at amount 3 and start page 1.
            Assert.Equal((3, 1), (amount.Value, wizard.GetWizardComponent<Spinner>("wizard.repeatedrcsettings.startpage").Value));
            Assert.Equal("wizard.repeatedrcsettings.amount.label", wizard.GetWizardComponent<TMP_Text>("wizard.repeatedrcsettings.amount.label").text);

            // One increment moves amount from 3 to 4. Completion writes it back into the same
            // settings object, while start page stays 1.
            amount.Increment();
            Assert.True(controller.OnWizardCompleted(wizard));
            Assert.Equal((4, 1), (settings.Amount, settings.StartPage));
        }

        [Fact]
        public void AReportWhoseRangeEndsBeforeItStartsIsNotSaved()
        {
            using var app = new WizardProgram();
            var report = new Report { Info = new ReportInfo(5, new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 3, 9, 0, 0, 0, TimeSpan.Zero), 1) };

            // The stored end is kept so the test can prove that a refused save leaves it alone.
            var end = report.Info.BasisUsers.DateEnd;

            var config = app.Open(EventManager.Event.OnEditReport, report);
            Assert.Equal(new[] { "labelTitle inputTitle labelDesc inputDesc", "labelRange dateStart dateEnd labelUsers tableUsers" }, config.Tabs.Select(Keys));
            var wizard = app.Build(config);
            wizard.GetWizardComponent<DateSelector>("dateStart").SetDate(new DateTime(2024, 3, 9));
            // End is set before start, which completion must reject.
            wizard.GetWizardComponent<DateSelector>("dateEnd").SetDate(new DateTime(2024, 3, 5));

            // Completion is refused and the error toast shows once. The stored end is unchanged
            // and SaveReportInfo is never called.
            Assert.False(config.WizardController.OnWizardCompleted(wizard));
            app.Toast.Received(1).Show("error.endbeforestart", false);
            Assert.Equal(end, report.Info.BasisUsers.DateEnd);
            app.Server.DidNotReceiveWithAnyArgs().SaveReportInfo(default, default, default);
        }

        [Fact]
        public void AReportRangeEndingOnALeapDayEndsOnTheMonthsLastDayInAnotherYear()
        {
            using var app = new WizardProgram();
            var report = new Report { Info = new ReportInfo(5, new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 3, 9, 0, 0, 0, TimeSpan.Zero), 1) };
            // The test uses the date selector directly, without OnWizardConfigured.
            var end = app.Build(app.Open(EventManager.Event.OnEditReport, report)).GetWizardComponent<DateSelector>("dateEnd");

            end.SetDate(new DateTime(2024, 2, 29));
            // Moving a leap day to a year without one clamps the day to the month's last day, the
            // 28th, rather than moving it into March.
            end.SetYear(2025);

            Assert.Equal(new DateTime(2025, 2, 28), end.GetDate());
        }

        [Fact]
        public void EditingATeacherSavesTheChosenNoteSharing()
        {
            using var app = new WizardProgram();
            // TestData hands back the settings object the teacher wizard edits. The test sets
            // Public so that a change to Private is visible.
            var settings = TestData.Get<UserSettings>();
            settings.SharingNotes = SharingLevel.Public;

            var config = app.Open(EventManager.Event.OnEditTeacher, TestData.Get<User>(4));
            var wizard = app.Build(config);
            config.WizardController.OnWizardConfigured(wizard);
            var dropdown = wizard.GetWizardComponent<TMP_Dropdown>("ddSharingNotes");
            // The dropdown offers Private then Public and starts on the stored level.
            Assert.Equal(new[] { SharingLevel.Private, SharingLevel.Public }, dropdown.GetTags<SharingLevel>());
            Assert.Equal(SharingLevel.Public, dropdown.GetTag<SharingLevel>());

            // Index 0 is Private, so completion must save that same settings object with Private
            // and step back once.
            dropdown.value = 0;
            Assert.True(config.WizardController.OnWizardCompleted(wizard));
            app.Server.Received().SaveUserSettings(Arg.Is<UserSettings>(s => s == settings && s.SharingNotes == SharingLevel.Private), null, null);
            Assert.Equal(1, app.Backs);
        }
    }
}
