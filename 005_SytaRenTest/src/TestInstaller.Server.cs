/*
 * Sets up a substitute server so the code under test gets canned TestData without any network.
 * Each statement calls the substitute with argument matchers, which configures how it answers
 * later matching calls instead of making a request. Every argument that is not a callback is
 * matched with Arg.Any, so results ignore ids, flags and filter strings. NSubstitute treats each
 * overload as a separate method, so every overload that the code under test may call needs its own
 * line. DefineServer has to run on the substitute before the code under test sends its requests.
 */
using System.Collections.Generic;
using SytaRen.Books;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using NSubstitute;

namespace SytaRen.Test
{
    public partial class TestInstaller
    {
        /// <summary>
        /// Every getter TestData has data for answers at once with all of that data and HTTP 200,
        /// whatever ids it is asked for; the other calls of the substitute do nothing.
        /// </summary>
        private void DefineServer(IServerAPI server)
        {
            // Example: asking for users with ids 1 and 2 still delivers every User in TestData, so
            // tests cannot rely on the server filtering by id.
            server.GetUsers(Arg.Any<IEnumerable<long>>(), Arg.Any<bool>(), Arg.Any<string>(), InvokeResponse(TestData.GetAll<User>()), Arg.Any<ErrorDelegate>());
            server.GetUsersForInstitution(Arg.Any<long>(), InvokeResponse(TestData.GetAll<User>()), Arg.Any<ErrorDelegate>());
            server.GetInstitutionTeachers(Arg.Any<long>(), InvokeResponse(TestData.GetAll<User>()), Arg.Any<ErrorDelegate>());
            server.GetUserStats(Arg.Any<IEnumerable<long>>(), Arg.Any<long>(), InvokeResponse(TestData.GetAll<UserStats>()), Arg.Any<ErrorDelegate>());
            // The ErrorDelegate positions use Arg.Any only so that each configuration matches any
            // call, and no error callback is triggered from here.
            server.GetUserStatsForInstitution(Arg.Any<long>(), Arg.Any<string>(), InvokeResponse(TestData.GetAll<UserStats>()), Arg.Any<ErrorDelegate>());
            // This getter uses Get, not GetAll, so every user and institution pair receives the
            // same single UserSettings object.
            server.GetUserSettings(Arg.Any<long>(), Arg.Any<long>(), InvokeResponse(TestData.Get<UserSettings>()), Arg.Any<ErrorDelegate>());
            // Both GetDistricts overloads, by one id and by an id collection, are configured. An
            // overload left out would not answer with data.
            server.GetDistricts(Arg.Any<long>(), InvokeResponse(TestData.GetAll<District>()));
            server.GetDistricts(Arg.Any<IEnumerable<long>>(), InvokeResponse(TestData.GetAll<District>()));
            server.GetInstitutions(Arg.Any<long>(), InvokeResponse(TestData.GetAll<Institution>()));
            server.GetInstitutions(Arg.Any<IEnumerable<long>>(), InvokeResponse(TestData.GetAll<Institution>()));
            server.GetReadingGroups(Arg.Any<IEnumerable<long>>(), InvokeResponse(TestData.GetAll<ReadingGroup>()));
            server.GetReadingGroupsForInstitutions(Arg.Any<IEnumerable<long>>(), InvokeResponse(TestData.GetAll<ReadingGroup>()), Arg.Any<ErrorDelegate>());
            server.GetNextPlannedReading(Arg.Any<long>(), Arg.Any<long>(), InvokeResponse(TestData.Get<NextReadingBundle>()), Arg.Any<ErrorDelegate>());
            server.GetBookInfos(InvokeResponse(TestData.GetAll<BookInfo>()));
            server.GetBookInfos(Arg.Any<IEnumerable<long>>(), InvokeResponse(TestData.GetAll<BookInfo>()));
            server.GetBookInfosForInstitutions(Arg.Any<IEnumerable<long>>(), InvokeResponse(TestData.GetAll<BookInfo>()), Arg.Any<ErrorDelegate>());
            // Any BookInfo yields the same Book, so every book from GetBookInfos opens with
            // identical content.
            server.GetBook(Arg.Any<BookInfo>(), InvokeResponse(TestData.Get<Book>()), Arg.Any<ErrorDelegate>());
            server.GetSessionInfos(Arg.Any<IEnumerable<long>>(), Arg.Any<bool>(), InvokeResponse(TestData.GetAll<SessionInfo>()), Arg.Any<ErrorDelegate>());
            server.GetSessionInfosForUsers(Arg.Any<IEnumerable<long>>(), Arg.Any<long>(), Arg.Any<bool>(), Arg.Any<string>(), InvokeResponse(TestData.GetAll<SessionInfo>()), Arg.Any<ErrorDelegate>());
            server.GetSessionInfosForGroup(Arg.Any<long>(), Arg.Any<long?>(), Arg.Any<bool>(), InvokeResponse(TestData.GetAll<SessionInfo>()), Arg.Any<ErrorDelegate>());
            server.GetSessionInfosForReport(Arg.Any<long>(), Arg.Any<long>(), InvokeResponse(TestData.GetAll<SessionInfo>()), Arg.Any<ErrorDelegate>());
            // One SessionData answers for every session id, whatever the bool argument is.
            server.GetSessionData(Arg.Any<long>(), Arg.Any<bool>(), InvokeResponse(TestData.Get<SessionData>()), Arg.Any<ErrorDelegate>());
            server.GetExternalGroups(Arg.Any<long>(), InvokeResponse(TestData.GetAll<ExternalGroup>()), Arg.Any<ErrorDelegate>());
            server.GetExternalUsers(Arg.Any<ExternalGroup>(), InvokeResponse(TestData.GetAll<ExternalUser>()), Arg.Any<ErrorDelegate>());
            server.GetExternalTeachers(Arg.Any<long>(), Arg.Any<DataSource>(), InvokeResponse(TestData.GetAll<ExternalUser>()), Arg.Any<ErrorDelegate>());
        }
    }
}
