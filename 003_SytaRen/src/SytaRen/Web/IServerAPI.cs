using System.Collections.Generic;
using System.Globalization;
using SytaRen.Books;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.Highlighting;
using SytaRen.TransferModel.User;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities;
using SytaRen.Utilities.Text;
using UnityEngine;

namespace SytaRen.Web
{
  /// <summary>
  /// Provides real-time or cached access to the content stored on an
  /// SytaRen server.
  /// </summary>
  /// <remarks>
  /// Requests made though this interface generally are asynchronous. Thus, the
  /// values provided by successful calls to this interface's <c>Get</c>&#60;T&#62;
  /// methods are always unknown. They will be accessible when the response
  /// becomes available and is stored in an <see cref="HttpRequest"/> object, upon
  /// which the method call returns.
  /// </remarks>
  public interface IServerAPI
  {
    /// <summary>
    /// Determines whether this instance is ready to process requests.
    /// </summary>
    /// <returns>
    /// Returns <c>true</c> if ready, <c>false</c> otherwise.
    /// </returns>
    bool IsReady();
    /// <summary>
    /// Determines whether this instance has active HTTP request connections.
    /// </summary>
    /// <returns>
    /// Returns <c>true</c> if there are active connections, <c>false</c> otherwise.
    /// </returns>
    bool HasActiveConnections();
    /// <summary>
    /// Sets the global error callback.
    /// </summary>
    /// <param name="callback">The callback.</param>
    /// <remarks>
    /// The global error callback will always be called last when an error occurs.
    /// </remarks>
    void SetGlobalErrorCallback(ErrorDelegate callback);
    /// <summary>
    /// Authenticates the user with the given credetials.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="password">The password.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    void Authenticate(string username, string password, ResponseDelegate<User> callback,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Authenticates the user with the given JWT json token.
    /// </summary>
    /// <param name="tokenJson">The token json.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    void Authenticate(string tokenJson, ResponseDelegate<User> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Registers a new user.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <remarks>
    /// The successful response is the user ID of the new user.
    /// </remarks>
    void Register(RegisterModel data, ResponseDelegate<long> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Updates the user.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <remarks>
    /// The successful response is the user.
    /// </remarks>
    void UpdateUser(RegisterModel data, ResponseDelegate<User> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Validates the username.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <remarks>
    /// The successful response is <c>true</c> if valid, <c>false</c> otherwise.
    /// </remarks>
    void ValidateUsername(string username, ResponseDelegate<bool> callback, ErrorDelegate errorDelegate = null);
    /// <summary>
    /// Gets users by the users' IDs.
    /// </summary>
    /// <param name="ids">The users' IDs.</param>
    /// <param name="details">if set to <c>true</c> return details.</param>
    /// <param name="tree">The tree.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of users.
    /// </returns>
    HttpRequest GetUsers(IEnumerable<long> ids, bool details, string tree,
      ResponseDelegate<List<User>> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the users for an institution.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of users.
    /// </returns>
    HttpRequest GetUsersForInstitution(long institutionId, ResponseDelegate<List<User>> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the stats for users specified by the user IDs.
    /// </summary>
    /// <param name="ids">The user IDs.</param>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of user stats.
    /// </returns>
    HttpRequest GetUserStats(IEnumerable<long> ids, long institutionId,
      ResponseDelegate<List<UserStats>> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the stats for users on an institution.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="tree">The tree.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of user stats.
    /// </returns>
    HttpRequest GetUserStatsForInstitution(long institutionId, string tree,
      ResponseDelegate<List<UserStats>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the settings for a user.
    /// </summary>
    /// <param name="userId">The user identifier.</param>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the user's settings.
    /// </returns>
    HttpRequest GetUserSettings(long userId, long institutionId, ResponseDelegate<UserSettings> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Saves a user's settings.
    /// </summary>
    /// <param name="userSettings">The user settings.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating success.
    /// </returns>
    HttpRequest SaveUserSettings(UserSettings userSettings, ResponseDelegate<bool> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Sets a user's visibility.
    /// </summary>
    /// <param name="userId">The user identifier.</param>
    /// <param name="toUserId">To user identifier.</param>
    /// <param name="isHidden">if set to <c>true</c> hide the user's data otherwise show.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating success.
    /// </returns>
    HttpRequest SetUserVisible(long userId, long toUserId, bool isHidden, ResponseDelegate<bool> callback = null,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Authorizes the teachers.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="authorizations">The current teachers' authorizations.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating success.
    /// </returns>
    HttpRequest AuthorizeTeachers(long institutionId, List<User> authorizations, ResponseDelegate<bool> callback = null,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the districts for a user.
    /// </summary>
    /// <param name="userId">The user identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of districts.
    /// </returns>
    HttpRequest GetDistricts(long userId, ResponseDelegate<List<District>> callback);
    /// <summary>
    /// Gets the districts by the districts' IDs.
    /// </summary>
    /// <param name="ids">The districts' IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of districts.
    /// </returns>
    HttpRequest GetDistricts(IEnumerable<long> ids, ResponseDelegate<List<District>> callback);
    /// <summary>
    /// Gets the instituions for a user.
    /// </summary>
    /// <param name="userId">The user identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of institutions.
    /// </returns>
    HttpRequest GetInstitutions(long userId, ResponseDelegate<List<Institution>> callback);
    /// <summary>
    /// Gets the institutions by the institutions' IDs.
    /// </summary>
    /// <param name="ids">The institutions' IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of institutions.
    /// </returns>
    HttpRequest GetInstitutions(IEnumerable<long> ids, ResponseDelegate<List<Institution>> callback);
    /// <summary>
    /// Gets the institution consents.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the institution consents.
    /// </returns>
    HttpRequest GetInstitutionConsents(long institutionId, ResponseDelegate<List<string>> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the teachers for an institution.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a List of teachers.
    /// </returns>
    HttpRequest GetInstitutionTeachers(long institutionId, ResponseDelegate<List<User>> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets all current highlighting sets.
    /// </summary>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of highlighting sets.
    /// </returns>
    HttpRequest GetHighlighting(ResponseDelegate<List<HighLightingSet>> callback);
    /// <summary>
    /// Gets reading groups reading groups by the reading groups' IDs.
    /// </summary>
    /// <param name="ids">The reading groups' IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of reading groups.
    /// </returns>
    HttpRequest GetReadingGroups(IEnumerable<long> ids, ResponseDelegate<List<ReadingGroup>> callback);
    /// <summary>
    /// Gets the reading groups for institutions.
    /// </summary>
    /// <param name="institutionIds">The institution IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of reading groups.
    /// </returns>
    HttpRequest GetReadingGroupsForInstitutions(IEnumerable<long> institutionIds,
      ResponseDelegate<List<ReadingGroup>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Saves a reading group.
    /// </summary>
    /// <param name="group">The reading group to save.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved reading group.
    /// </returns>
    HttpRequest SaveReadingGroup(ReadingGroup group, ResponseDelegate<ReadingGroup> callback);
    /// <summary>
    /// Gets the planned readings by the planned readings' IDs.
    /// </summary>
    /// <param name="ids">The planned readings' IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of planned readings.
    /// </returns>
    HttpRequest GetPlannedReadings(IEnumerable<long> ids, ResponseDelegate<List<PlannedReading>> callback);
    /// <summary>
    /// Gets the planned readings for a group.
    /// </summary>
    /// <param name="groupId">The group identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of planned readings.
    /// </returns>
    HttpRequest GetPlannedReadings(long groupId, ResponseDelegate<List<PlannedReading>> callback);
    /// <summary>
    /// Gets the planned reading for a student.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <param name="institutionId">The institution id.</param>
    /// <param name="callback">The delegate to call when the response is ready..</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of planned readings.
    /// </returns>
    HttpRequest GetPlannedReadingsForStudent(long userId, long institutionId,
      ResponseDelegate<List<PlannedReading>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the next planned reading.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <param name="institutionId">The institution id.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of planned readings.
    /// </returns>
    HttpRequest GetNextPlannedReading(long userId, long institutionId,
      ResponseDelegate<NextReadingBundle> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Saves a planned reading.
    /// </summary>
    /// <param name="reading">The reading.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved planning reading.
    /// </returns>
    HttpRequest SavePlannedReading(PlannedReading reading, ResponseDelegate<PlannedReading> callback);
    /// <summary>
    /// Excludes a user from the planned reading.
    /// </summary>
    /// <param name="plannedReadingId">The planned reading identifier.</param>
    /// <param name="userId">The user identifier.</param>
    /// <param name="isExcluded">if set to <c>true</c> exclude from reading otherwise include for reading.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response is a 
    /// <c>bool</c> indicating the success.
    /// </returns>
    HttpRequest ExcludeUserFromPlannedReading(long plannedReadingId, long userId, bool isExcluded,
      ResponseDelegate<bool> callback = null, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets a planned reading chain.
    /// </summary>
    /// <param name="id">The planned reading identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response is the 
    /// planned reading chain.
    /// </returns>
    HttpRequest GetPlannedReadingChain(long id, ResponseDelegate<PlannedReadingChain> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Saves a planned reading chain.
    /// </summary>
    /// <param name="chain">The chain.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved planned reading chain.
    /// </returns>
    HttpRequest SavePlannedReadingChain(PlannedReadingChain chain, ResponseDelegate<PlannedReadingChain> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Hides a planned reading chain.
    /// </summary>
    /// <param name="id">The planned reading identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating the success.
    /// </returns>
    HttpRequest HidePlannedReadingChain(long id, ResponseDelegate<bool> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets all book infos.
    /// </summary>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of book infos.
    /// </returns>
    HttpRequest GetBookInfos(ResponseDelegate<List<BookInfo>> callback);
    /// <summary>
    /// Gets book infos by the books' IDs.
    /// </summary>
    /// <param name="ids">The books' IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of book infos.
    /// </returns>
    HttpRequest GetBookInfos(IEnumerable<long> ids, ResponseDelegate<List<BookInfo>> callback);
    /// <summary>
    /// Gets all book infos for institution IDs.
    /// </summary>
    /// <param name="institutionIds">The institution IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of book infos.
    /// </returns>
    HttpRequest GetBookInfosForInstitutions(IEnumerable<long> institutionIds,
      ResponseDelegate<List<BookInfo>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets session infos for users.
    /// </summary>
    /// <param name="userIds">The user ids.</param>
    /// <param name="institutionId">Institution ID.</param>
    /// <param name="allowHidden">Whether retrieve hidden data or not.</param>
    /// <param name="tree">The tree.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of session infos.
    /// </returns>
    HttpRequest GetSessionInfosForUsers(IEnumerable<long> userIds, long institutionId, bool allowHidden, string tree,
      ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback = null);
        /// <summary>
        /// Gets session infos for users.
        /// </summary>
        /// <param name="ids">The session ids.</param>
        /// <param name="allowHidden">Whether retrieve hidden data or not.</param>
        /// <param name="callback">The delegate to call when the response is ready.</param>
        /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
        /// <returns>
        /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
        /// is a list of session infos.
        /// </returns>
        HttpRequest GetSessionInfos(IEnumerable<long> ids, bool allowHidden,
      ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets session infos for a group.
    /// </summary>
    /// <param name="groupId">The group id.</param>
    /// <param name="userId">The user id.</param>
    /// <param name="allowHidden">Whether retrieve hidden data or not.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of session infos.
    /// </returns>
    HttpRequest GetSessionInfosForGroup(long groupId, long? userId, bool allowHidden,
      ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets session infos for a report.
    /// </summary>
    /// <param name="reportId">The report id.</param>
    /// <param name="userId">The user id.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of session infos.
    /// </returns>
    HttpRequest GetSessionInfosForReport(long reportId, long userId,  ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback=null);
    /// <summary>
    /// Saves information about the session.
    /// </summary>
    /// <param name="session">The session info.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved SessionInfo.
    /// </returns>
    HttpRequest SaveSessionInfo(SessionInfo session, ResponseDelegate<SessionInfo> callback);
    /// <summary>
    /// Gets session data.
    /// </summary>
    /// <param name="id">The session ID.</param>
    /// <param name="includeRawScanpath">if set to <c>true</c> include raw scanpath.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the session's data.
    /// </returns>
    HttpRequest GetSessionData(long id, bool includeRawScanpath, ResponseDelegate<SessionData> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Saves the session data.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved session data.
    /// </returns>
    HttpRequest SaveSessionData(SessionData data, ResponseDelegate<SessionData> callback);
    /// <summary>
    /// Sets the survey answer.
    /// </summary>
    /// <param name="answer">The answer.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating the success.
    /// </returns>
    HttpRequest SetSurveyAnswer(SurveyAnswer answer, ResponseDelegate<bool> callback);
    /// <summary>
    /// Marks the session seen.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating the success.
    /// </returns>
    HttpRequest MarkSessionSeen(long sessionId, ResponseDelegate<bool> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the sessions which are ready for viewing.
    /// </summary>
    /// <param name="sessionIds">The session ids.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of session IDs.
    /// </returns>
    HttpRequest GetSessionsReady(IEnumerable<long> sessionIds, ResponseDelegate<List<long>> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the attentions of the sessions specified by the IDs.
    /// </summary>
    /// <param name="sessionIds">The session IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of attentions.
    /// </returns>
    HttpRequest GetAttentions(IEnumerable<long> sessionIds, ResponseDelegate<List<Attention>> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Saves the attention.
    /// </summary>
    /// <param name="attention">The attention.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved attention.
    /// </returns>
    HttpRequest SaveAttention(Attention attention, ResponseDelegate<Attention> callback);
    /// <summary>
    /// Marks the misread word.
    /// </summary>
    /// <param name="misreadWord">The ground truth of the misread word.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating the success.
    /// </returns>
    HttpRequest MarkMisread(MisreadWord misreadWord, ResponseDelegate<bool> callback = null, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Sets the session note.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="note">The note.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating the success.
    /// </returns>
    HttpRequest SetSessionNote(long sessionId, string note, ResponseDelegate<bool> callback,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Marks a session as corrected.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="isCorrected">if marked as corrected.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the corrected status.
    /// </returns>
    HttpRequest SetSessionCorrected(long sessionId, bool isCorrected, ResponseDelegate<bool> callback = null,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the session stats for sessions by session IDs.
    /// </summary>
    /// <param name="sessionIds">The session ids.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the session stats.
    /// </returns>
    HttpRequest GetSessionStats(IEnumerable<long> sessionIds, ResponseDelegate<SessionStats> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the session fixations with the longest fixation durations for a session.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="limit">The number to return.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the list of fixations.
    /// </returns>
    HttpRequest GetSessionLongestFix(long sessionId, int limit,
      ResponseDelegate<List<FixationInfo>> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the session snippets for a misread word.
    /// </summary>
    /// <param name="userId">The user ID.</param>
    /// <param name="word">The ground truth of the misread.</param>
    /// <param name="limit">The maximum number to return.</param>
    /// <param name="offset">The offset from which to take.</param>
    /// <param name="validSessionIds">The valid session ids.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the session snippets.
    /// </returns>
    HttpRequest GetSessionSnippetsMisread(long userId, string word, int limit, int offset, long[] validSessionIds,
      ResponseDelegate<SessionSnippets> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the attention types.
    /// </summary>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of attention types.
    /// </returns>
    HttpRequest GetAttentionTypes(
      ResponseDelegate<List<AttentionType>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the report templates.
    /// </summary>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report templates.
    /// </returns>
    HttpRequest GetReportTemplates(ResponseDelegate<List<ReportTemplate>> callback, 
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets report templates by IDs.
    /// </summary>
    /// <param name="ids">The report template IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report templates.
    /// </returns>
    HttpRequest GetReportTemplates(IEnumerable<long> ids, ResponseDelegate<List<ReportTemplate>> callback, 
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets report templates by the institution ID.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report templates.
    /// </returns>
    HttpRequest GetReportTemplatesForInstitution(long institutionId, ResponseDelegate<List<ReportTemplate>> callback,  
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Saves the report template.
    /// </summary>
    /// <param name="reportTemplate">The report template.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved report template.
    /// </returns>
    HttpRequest SaveReportTemplate(ReportTemplate reportTemplate, ResponseDelegate<ReportTemplate> callback, 
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets report info by IDs.
    /// </summary>
    /// <param name="ids">The report info IDs.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report info.
    /// </returns>
    HttpRequest GetReportInfos(IEnumerable<long> ids, ResponseDelegate<List<ReportInfo>> callback,  
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets report infos for a group.
    /// </summary>
    /// <param name="groupId">The group identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report info.
    /// </returns>
    HttpRequest GetReportInfosForGroup(long groupId, ResponseDelegate<List<ReportInfo>> callback,  
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets report infos for an institution.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report info.
    /// </returns>
    HttpRequest GetReportInfosForInst(long institutionId, ResponseDelegate<List<ReportInfo>> callback,  
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets report infos for a student.
    /// </summary>
    /// <param name="userId">The user identifier.</param>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of report info.
    /// </returns>
    HttpRequest GetReportInfosForStudent(long userId, long institutionId, 
      ResponseDelegate<List<ReportInfo>> callback,  ErrorDelegate errorCallback);
    /// <summary>
    /// Saves the report info.
    /// </summary>
    /// <param name="reportInfo">The report info.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the saved report information.
    /// </returns>
    HttpRequest SaveReportInfo(ReportInfo reportInfo, ResponseDelegate<bool> callback, 
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the report.
    /// </summary>
    /// <param name="id">The report identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the report.
    /// </returns>
    HttpRequest GetReport(long id, ResponseDelegate<Report> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Creates the report.
    /// </summary>
    /// <param name="report">The report.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the created report.
    /// </returns>
    HttpRequest CreateReport(Report report, ResponseDelegate<Report> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Saves the report global data.
    /// </summary>
    /// <param name="report">The report.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating success.
    /// </returns>
    HttpRequest SaveReportGlobalData(Report report, ResponseDelegate<bool> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Saves the report user data.
    /// </summary>
    /// <param name="report">The report.</param>
    /// <param name="userId">The user identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a <c>bool</c> indicating success.
    /// </returns>
    HttpRequest SaveReportUserData(Report report, long userId, ResponseDelegate<bool> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the book cover by the a book's ID.
    /// </summary>
    /// <param name="bookId">The book's ID.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the book cover sprite.
    /// </returns>
    HttpRequest GetBookCover(long bookId, ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the specified book.
    /// </summary>
    /// <param name="bookInfo">The book information.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the book.
    /// </returns>
    HttpRequest GetBook(BookInfo bookInfo, ResponseDelegate<Book> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets an image of a book.
    /// </summary>
    /// <param name="bookId">The book identifier.</param>
    /// <param name="imageFilePath">The image file path.</param>
    /// <param name="tokenStart">The image token start.</param>
    /// <param name="tokenEnd">The image token end.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns></returns>
    HttpRequest GetBookImage(long bookId, string imageFilePath, int tokenStart, int tokenEnd,
      ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the audio for a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="stream">(Optional) Whether or not to stream the audio.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is an <c>AudioClip</c>.
    /// </returns>
    /// <remarks>
    /// Note that the audio is formatted differently based on the <see cref="stream"/> value. If stream is <c>true</c>
    /// the audio is Streamed and has format Audio/MPEG, otherwise the audio has stereo decompression type, and is of
    /// format WAV.
    /// </remarks>
    HttpRequest GetAudio(SessionInfo session, bool stream, ResponseDelegate<AudioClip> callback,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Saves the audio.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="audio">The audio.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    void SaveAudio(long sessionId, AudioClip audio, ResponseDelegate<bool> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the external groups for an institution.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of external groups.
    /// </returns>
    HttpRequest GetExternalGroups(long institutionId, ResponseDelegate<List<ExternalGroup>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the users in an external group.
    /// </summary>
    /// <param name="externalGroup">The external group.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the list of external users.
    /// </returns>
    HttpRequest GetExternalUsers(ExternalGroup externalGroup, ResponseDelegate<List<ExternalUser>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Activates an external user and creates a user in the internal database.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="externalUser">The external user.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the ID of the created user.
    /// </returns>
    HttpRequest ActivateExternalUser(long institutionId, ExternalUser externalUser, ResponseDelegate<long> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the institution's teachers' authorizations.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="source">The source.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the list of teacher authorizations for the institution.
    /// </returns>
    HttpRequest GetInstitutionAuthorizedTeachers(long institutionId, DataSource source,
      ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the external teachers.
    /// </summary>
    /// <param name="institutionId">The institution identifier.</param>
    /// <param name="source">The source.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of external users.
    /// </returns>
    HttpRequest GetExternalTeachers(long institutionId, DataSource source, 
      ResponseDelegate<List<ExternalUser>> callback, ErrorDelegate errorCallback);
    /// <summary>
    /// Logs the error.
    /// </summary>
    /// <param name="error">The error.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a bool showing the success of saving the error.
    /// </returns>
    HttpRequest LogError(ClientError error, ResponseDelegate<bool> callback);
    /// <summary>
    /// Gets a locale translation string.
    /// </summary>
    /// <param name="dynamicKey">The dynamic key.</param>
    /// <param name="languageCode">The language code.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the translated string.
    /// </returns>
    HttpRequest GetDynamicTextAsset(string dynamicKey, string languageCode, ResponseDelegate<string> callback, 
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets a text asset for a culture.
    /// </summary>
    /// <param name="key">The text asset key.</param>
    /// <param name="languageCulture">The language culture.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is the text asset.
    /// </returns>
    HttpRequest GetTextAsset(string key, CultureInfo languageCulture, ResponseDelegate<string> callback,
      ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the version of the api.
    /// </summary>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a string representing the version number.
    /// </returns>
    HttpRequest GetVersion(string clientId, ResponseDelegate<string> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Sends feedback.
    /// </summary>
    /// <param name="feedback">The feedback.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a bool indicating success.
    /// </returns>
    HttpRequest SendFeedback(UserFeedback feedback, ResponseDelegate<bool> callback, ErrorDelegate errorCallback = null);
    /// <summary>
    /// Gets the syllables of a word.
    /// </summary>
    /// <param name="word">The word.</param>
    /// <param name="languageCode">The language code.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of syllables.
    /// </returns>
    HttpRequest GetWordSyllables(string word, string languageCode, ResponseDelegate<List<string>> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the morphemes of a word.
    /// </summary>
    /// <param name="word">The word.</param>
    /// <param name="languageCode">The language code.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a list of morphemes.
    /// </returns>
    HttpRequest GetWordMorphemes(string word, string languageCode, ResponseDelegate<List<string>> callback,
      ErrorDelegate errorCallback);
    /// <summary>
    /// Gets the letter sounds of a word.
    /// </summary>
    /// <param name="word">The word.</param>
    /// <param name="languageCode">The language code.</param>
    /// <param name="callback">The delegate to call when the response is ready.</param>
    /// <param name="errorCallback">(Optional) The delegate to call when an error has occurred.</param>
    /// <returns>
    /// Returns a <see cref="HttpRequest"/> object that is fulfilled when the response is ready. When it is ready the successful response
    /// is a WordLetterSounds object.
    /// </returns>
    HttpRequest GetWordLetterSounds(string word, string languageCode,
      ResponseDelegate<WordLetterSounds> callback, ErrorDelegate errorCallback);
  }
}
