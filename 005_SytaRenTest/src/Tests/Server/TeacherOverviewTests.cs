/*
 * Logs a teacher into the program joined to a back end started for the test. It loads the
 * institution's user statistics the way the teacher's main screen does and checks the single pupil
 * returned. It then hides that pupil and polls the back end's store, under its lock, until the
 * visibility record appears.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using SytaRen.ServerStandIn;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using Xunit;

namespace SytaRen.Test.Tests.Server
{
    public class TeacherOverviewTests
    {
        [Fact]
        public void TheTeachersOverviewLoadsTheInstitutionsPupils()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            using var program = ServerProgram.Start();
            var login = program.LogIn("laerer", "laerer123");
            // Stays null until a callback fires. The error callback sets an empty list, so the
            // wait ends and the single-pupil check fails.
            List<UserStats> stats = null;

            // The load GuiTeacherMain.UpdateStudents starts for its pupil table.
            program.Resolve<IServerAPI>().GetUserStatsForInstitution(login.SelectedInstitution.Id,
                "StatLongestWord-,MisreadWords-,UserInstitutions,ApplicationUser-,AuthorizedAt-,UserConsents-,InstitutionGroupUsers[InstitutionGroup],**",
                (r, s) => stats = r, (e, s) => stats = new List<UserStats>());

            Assert.True(program.RunUntil(() => stats != null));
            var pupil = Assert.Single(stats);
            Assert.Equal(("elev", "3.A", true, -1f, null), (pupil.User.Username, pupil.User.InstitutionGroups[0].Name,
                pupil.IsVisible, pupil.SeenWPM, pupil.LastSessionId));

            // Hiding the pupil from the teacher names both users.
            program.Resolve<IServerAPI>().SetUserVisible(pupil.User.Id, login.CurrentUser.Id, false);
            var store = server.Services.GetRequiredService<Store>();
            // The store changes on the back end's own threads, so each poll reads the count under
            // the store's lock.
            Assert.True(program.RunUntil(() => store.Read(s => s.Items("user/visible").Count) == 1));
            var visible = store.Read(s => s.Items("user/visible").Single());
            Assert.Equal(("2", "1"), ((string) visible["userid"], (string) visible["touserid"]));
        }
    }
}
