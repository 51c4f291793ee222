/*
 * ServerCache wraps another IServerAPI and forwards most calls to it unchanged. For a set of read
 * calls it first checks its own stores: an IObjectCache keyed by strings, plus dictionaries for
 * book covers and session audio. On a hit it runs the callback at once with status OK and returns
 * without a request. On a miss it hands the server a wrapped callback built by DoFirst, which
 * stores a successful result and then passes it on to the caller. Highlighting sets are also
 * written to a JSON file, which is read back when a later fetch fails. No method here removes or
 * refreshes a stored entry, so cached values last as long as the instance.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SytaRen.Books;
using SytaRen.Cache;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.Highlighting;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Text;
using UnityEngine;

namespace SytaRen.Web
{
    /// <summary>
    /// Implements IServerAPI by delegating to another IServerAPI, so callers can use it in place of
    /// the server itself. Methods that only forward keep the wrapped server's behaviour and return
    /// value. Methods that cache may call the callback synchronously, before the method returns.
    /// </summary>
    public class ServerCache : IServerAPI
    {
        /// <summary>
        /// Compared with every response status in DoFirst and CacheHighlighting, and passed to
        /// callbacks when an answer comes from a store.
        /// </summary>
        private static readonly HttpStatusCode OK = HttpStatusCode.OK;
            
        /// <summary>
        /// Every miss and every forwarded call goes here. It is assigned from the DRASATORServer
        /// passed to the constructor, so that type must itself be an IServerAPI.
        /// </summary>
        private readonly IServerAPI server;
        /// <summary>
        /// String-keyed store for book infos, attention types, images, external groups and users,
        /// text assets, syllables and letter sounds. Each method builds its own key scheme,
        /// described where the key is made.
        /// </summary>
        private readonly IObjectCache memoryCache;
        /// <summary>
        /// Set only after a successful highlighting fetch. A failure answered from memory or disk
        /// leaves it false, so the next call asks the server again.
        /// </summary>
        private bool hasUpdatedHighlighting;
        /// <summary>
        /// Becomes true once the full book list has arrived with OK. From then on, both
        /// GetBookInfos overloads answer from memoryCache without a request.
        /// </summary>
        private bool hasAllBookInfos;
        /// <summary>
        /// Keyed by book id and filled by CacheCover with whatever sprite a successful GetBookCover
        /// response carries.
        /// </summary>
        private readonly Dictionary<long, Sprite> bookCovers;
        /// <summary>
        /// Keyed by session id. It is filled from successful GetAudio responses and from SaveAudio
        /// when the id is positive. CacheAudio skips null clips.
        /// </summary>
        private readonly Dictionary<long, AudioClip> audio;

        /// <summary>
        /// Starts with empty stores and both flags false, so the first call of each cached kind
        /// always reaches the server.
        /// </summary>
        public ServerCache(DRASATORServer proxy)
        {
            server = proxy;
            memoryCache = new MemoryCache();
            bookCovers = new Dictionary<long, Sprite>();
            audio = new Dictionary<long, AudioClip>();
            hasAllBookInfos = false;
        }

        /// <summary>
        /// Readiness and connection state come straight from the wrapped server; the caching layer
        /// adds nothing to them.
        /// </summary>
        public bool IsReady()
        {
            return server.IsReady();
        }

        public bool HasActiveConnections()
        {
            return server.HasActiveConnections();
        }
        
        /// <summary>
        /// The error callback is registered on the wrapped server, so it sees failures from
        /// forwarded calls and from cache misses alike.
        /// </summary>
        public void SetGlobalErrorCallback(ErrorDelegate callback)
        {
            server.SetGlobalErrorCallback(callback);
        }
        
        /// <summary>
        /// Authentication, registration and user updates are forwarded as they are. Nothing about
        /// users is cached, so every call reaches the server.
        /// </summary>
        public void Authenticate(string username, string password, ResponseDelegate<User> callback, ErrorDelegate errorCallback = null)
        {
            server.Authenticate(username, password, callback, errorCallback);
        }

        public void Authenticate(string tokenJson, ResponseDelegate<User> callback, ErrorDelegate errorCallback = null)
        {
            server.Authenticate(tokenJson, callback, errorCallback);
        }

        public void Register(RegisterModel data, ResponseDelegate<long> callback, ErrorDelegate errorCallback = null)
        {
            server.Register(data, callback, errorCallback);
        }
        
        public void UpdateUser(RegisterModel data, ResponseDelegate<User> callback, ErrorDelegate errorCallback)
        {
            server.UpdateUser(data, callback, errorCallback);
        }

        public void ValidateUsername(string username, ResponseDelegate<bool> callback, ErrorDelegate errorDelegate)
        {
            server.ValidateUsername(username, callback, errorDelegate);
        }

        /// <summary>
        /// User, stats and settings queries are forwarded without caching, so each call returns
        /// fresh data and a live HttpRequest.
        /// </summary>
        public HttpRequest GetUsers(IEnumerable<long> ids, bool details, string tree, ResponseDelegate<List<User>> callback,
            ErrorDelegate errorCallback = null)
        {
            return server.GetUsers(ids, details, tree, callback, errorCallback);
        }

        public HttpRequest GetUsersForInstitution(long institutionId, ResponseDelegate<List<User>> callback, ErrorDelegate errorCallback = null)
        {
            return server.GetUsersForInstitution(institutionId, callback, errorCallback);
        }

        public HttpRequest GetUserStats(IEnumerable<long> ids, long institutionId, ResponseDelegate<List<UserStats>> callback, ErrorDelegate errorCallback = null)
        {
            return server.GetUserStats(ids, institutionId, callback, errorCallback);
        }

        public HttpRequest GetUserStatsForInstitution(long institutionId, string tree, ResponseDelegate<List<UserStats>> callback, ErrorDelegate errorCallback)
        {
            return server.GetUserStatsForInstitution(institutionId, tree, callback, errorCallback);
        }

        public HttpRequest GetUserSettings(long userId, long institutionId, ResponseDelegate<UserSettings> callback, ErrorDelegate errorCallback)
        {
            return server.GetUserSettings(userId, institutionId, callback, errorCallback);
        }

        public HttpRequest SaveUserSettings(UserSettings userSettings, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SaveUserSettings(userSettings, callback, errorCallback);
        }

        public HttpRequest SetUserVisible(long userId, long toUserId, bool isHidden, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SetUserVisible(userId, toUserId, isHidden, callback, errorCallback);
        }

        /// <summary>
        /// Institution-level writes and lookups pass through. The returned HttpRequest is the
        /// wrapped server's own.
        /// </summary>
        public HttpRequest AuthorizeTeachers(long institutionId, List<User> authorizations, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.AuthorizeTeachers(institutionId, authorizations, callback, errorCallback);
        }

        /// <summary>
        /// District and institution lookups are not cached. Both the id-list and user-id overloads
        /// go straight to the server.
        /// </summary>
        public HttpRequest GetDistricts(IEnumerable<long> ids, ResponseDelegate<List<District>> callback)
        {
            return server.GetDistricts(ids, callback);
        }

        public HttpRequest GetDistricts(long userId, ResponseDelegate<List<District>> callback)
        {
            return server.GetDistricts(userId, callback);
        }

        public HttpRequest GetInstitutions(IEnumerable<long> ids, ResponseDelegate<List<Institution>> callback)
        {
            return server.GetInstitutions(ids, callback);
        }

        public HttpRequest GetInstitutions(long userId, ResponseDelegate<List<Institution>> callback)
        {
            return server.GetInstitutions(userId, callback);
        }

        public HttpRequest GetInstitutionConsents(long institutionId, ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback)
        {
            return server.GetInstitutionConsents(institutionId, callback, errorCallback);
        }

        public HttpRequest GetInstitutionTeachers(long institutionId, ResponseDelegate<List<User>> callback, ErrorDelegate errorCallback)
        {
            return server.GetInstitutionTeachers(institutionId, callback, errorCallback);
        }

        /// <summary>
        /// Reading groups are read and saved through the server only. A saved group is not stored
        /// here, so a later read goes back to the server.
        /// </summary>
        public HttpRequest GetReadingGroups(IEnumerable<long> ids, ResponseDelegate<List<ReadingGroup>> callback)
        {
            return server.GetReadingGroups(ids, callback);
        }

        public HttpRequest GetReadingGroupsForInstitutions(IEnumerable<long> institutionIds, ResponseDelegate<List<ReadingGroup>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReadingGroupsForInstitutions(institutionIds, callback, errorCallback);
        }

        public HttpRequest SaveReadingGroup(ReadingGroup group, ResponseDelegate<ReadingGroup> callback)
        {
            return server.SaveReadingGroup(group, callback);
        }

        /// <summary>
        /// Planned readings and reading chains are forwarded in full, including saves, exclusions
        /// and hiding.
        /// </summary>
        public HttpRequest GetPlannedReadings(long groupId, ResponseDelegate<List<PlannedReading>> callback)
        {
            return server.GetPlannedReadings(groupId, callback);
        }

        public HttpRequest GetPlannedReadings(IEnumerable<long> ids, ResponseDelegate<List<PlannedReading>> callback)
        {
            return server.GetPlannedReadings(ids, callback);
        }

        public HttpRequest GetPlannedReadingsForStudent(long userId, long institutionId, ResponseDelegate<List<PlannedReading>> callback, ErrorDelegate errorCallback)
        {
            return server.GetPlannedReadingsForStudent(userId, institutionId, callback, errorCallback);
        }

        public HttpRequest GetNextPlannedReading(long userId, long institutionId, ResponseDelegate<NextReadingBundle> callback, ErrorDelegate errorCallback)
        {
            return server.GetNextPlannedReading(userId, institutionId, callback, errorCallback);
        }

        public HttpRequest SavePlannedReading(PlannedReading reading, ResponseDelegate<PlannedReading> callback)
        {
            return server.SavePlannedReading(reading, callback);
        }

        public HttpRequest ExcludeUserFromPlannedReading(long plannedReadingId, long userId, bool isExcluded, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.ExcludeUserFromPlannedReading(plannedReadingId, userId, isExcluded, callback, errorCallback);
        }

        public HttpRequest GetPlannedReadingChain(long id, ResponseDelegate<PlannedReadingChain> callback, ErrorDelegate errorCallback)
        {
            return server.GetPlannedReadingChain(id, callback, errorCallback);
        }

        public HttpRequest SavePlannedReadingChain(PlannedReadingChain chain, ResponseDelegate<PlannedReadingChain> callback, ErrorDelegate errorCallback)
        {
            return server.SavePlannedReadingChain(chain, callback, errorCallback);
        }

        public HttpRequest HidePlannedReadingChain(long id, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.HidePlannedReadingChain(id, callback, errorCallback);
        }

        /// <summary>
        /// Report templates, report infos and reports are forwarded without caching, in every
        /// overload.
        /// </summary>
        public HttpRequest GetReportTemplates(ResponseDelegate<List<ReportTemplate>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportTemplates(callback, errorCallback);
        }

        public HttpRequest GetReportTemplates(IEnumerable<long> ids, ResponseDelegate<List<ReportTemplate>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportTemplates(ids, callback, errorCallback);
        }

        public HttpRequest GetReportTemplatesForInstitution(long institutionId, ResponseDelegate<List<ReportTemplate>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportTemplatesForInstitution(institutionId, callback, errorCallback);
        }

        public HttpRequest SaveReportTemplate(ReportTemplate reportTemplate, ResponseDelegate<ReportTemplate> callback, ErrorDelegate errorCallback)
        {
            return server.SaveReportTemplate(reportTemplate, callback, errorCallback);
        }

        public HttpRequest GetReportInfos(IEnumerable<long> ids, ResponseDelegate<List<ReportInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportInfos(ids, callback, errorCallback);
        }

        public HttpRequest GetReportInfosForGroup(long groupId, ResponseDelegate<List<ReportInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportInfosForGroup(groupId, callback, errorCallback);
        }

        public HttpRequest GetReportInfosForInst(long institutionId, ResponseDelegate<List<ReportInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportInfosForInst(institutionId, callback, errorCallback);
        }

        public HttpRequest GetReportInfosForStudent(long userId, long institutionId, ResponseDelegate<List<ReportInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetReportInfosForStudent(userId, institutionId, callback, errorCallback);
        }

        public HttpRequest SaveReportInfo(ReportInfo reportInfo, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SaveReportInfo(reportInfo, callback, errorCallback);
        }

        public HttpRequest GetReport(long id, ResponseDelegate<Report> callback, ErrorDelegate errorCallback)
        {
            return server.GetReport(id, callback, errorCallback);
        }

        public HttpRequest CreateReport(Report report, ResponseDelegate<Report> callback, ErrorDelegate errorCallback)
        {
            return server.CreateReport(report, callback, errorCallback);
        }

        public HttpRequest SaveReportGlobalData(Report report, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SaveReportGlobalData(report, callback, errorCallback);
        }

        public HttpRequest SaveReportUserData(Report report, long userId, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SaveReportUserData(report, userId, callback, errorCallback);
        }
        
        /// <summary>
        /// Explicit interface implementation, so it can only be called through an IServerAPI
        /// reference. On a hit the callback runs synchronously with the stored list and an empty
        /// HttpRequest is returned. On a miss, the ref-based DoFirst overload is chosen, which lets
        /// CacheHighlighting replace a failed result before the caller sees it.
        /// </summary>
        HttpRequest IServerAPI.GetHighlighting(ResponseDelegate<List<HighLightingSet>> callback)
        {
            if (hasUpdatedHighlighting)
            {
                callback(HighlightSets, OK);
                return new HttpRequest();
            }

            return server.GetHighlighting(DoFirst<List<HighLightingSet>>(CacheHighlighting, callback));
        }
        
        /// <summary>
        /// Runs for every response, whatever its status. With OK it marks highlighting as fetched,
        /// keeps the list in memory and overwrites the JSON file. With any other status it tries
        /// the in-memory list first and then the file. Either one replaces r and sets s to OK, so
        /// the caller sees success. Example: on an offline start with a file from an earlier run,
        /// the file is read into HighlightSets and returned as OK. If neither source exists, the
        /// failed result and status pass through unchanged.
        /// </summary>
        private void CacheHighlighting(ref List<HighLightingSet> r, ref HttpStatusCode s)
        {
            if (s == OK)
            {
                hasUpdatedHighlighting = true;
                HighlightSets = r;
                // Runs before the caller's callback. An exception from serializing or writing
                // would leave this wrapper before the callback is reached.
                File.WriteAllText(HighlightingPath(), JsonConvert.SerializeObject(r));
            }
            else
            {
                if (HighlightSets != null)
                {
                    r = HighlightSets;
                    s = OK;
                }
                else if (File.Exists(HighlightingPath()))
                {
                    // Loads the file into memory as well, so a later failure is answered from
                    // HighlightSets without reading the disk again.
                    HighlightSets = JsonConvert.DeserializeObject<List<HighLightingSet>>(File.ReadAllText(HighlightingPath()));
                    r = HighlightSets;
                    s = OK;
                }
            }
        }

        /// <summary>
        /// The file sits in Unity's persistent data folder, so the copy is still there when the app
        /// starts again.
        /// </summary>
        private static string HighlightingPath()
        {
            return Path.Combine(Application.persistentDataPath, "Highlighting.json");
        }
        
        /// <summary>
        /// Last highlighting list known to be good, taken from the server or from disk. It is read
        /// by the fast path and by the failure fallback.
        /// </summary>
        private List<HighLightingSet> HighlightSets;

        /// <summary>
        /// Once the full list has been fetched with OK, the answer is built from every BookInfo in
        /// memoryCache. That also includes infos stored by the id-based and institution-based
        /// calls.
        /// </summary>
        public HttpRequest GetBookInfos(ResponseDelegate<List<BookInfo>> callback)
        {
            if (hasAllBookInfos)
            {
                callback(memoryCache.GetAll<BookInfo>().ToList(), OK);
                return new HttpRequest();
            }

            // CacheAllBookInfos runs only on OK, so a failed fetch leaves hasAllBookInfos false
            // and the next call tries the server again.
            return server.GetBookInfos(DoFirst<List<BookInfo>>(CacheAllBookInfos, callback));
        }

        /// <summary>
        /// Ids become string keys; for example ids {3, 7} give keys "3" and "7". The call is
        /// answered locally when the full list is held or when every key is present. Otherwise the
        /// whole id list is requested again. The ids sequence is enumerated once or twice, so it
        /// should give the same items each time.
        /// </summary>
        public HttpRequest GetBookInfos(IEnumerable<long> ids, ResponseDelegate<List<BookInfo>> callback)
        {
            if (hasAllBookInfos || memoryCache.HasAll<BookInfo>(ids.Select(l => l.ToString()).ToArray()))
            {
                callback(
                    memoryCache
                        .GetObjects<BookInfo>(ids
                            .Select(l => l.ToString()).ToArray())
                        .ToList(), OK);
                return new HttpRequest();
            }

            return server.GetBookInfos(ids, DoFirst<List<BookInfo>>(CacheBookInfos, callback));
        }

        /// <summary>
        /// Always requests from the server, but stores each returned book by id. Later id-based
        /// calls can then be served locally. It does not set hasAllBookInfos.
        /// </summary>
        public HttpRequest GetBookInfosForInstitutions(IEnumerable<long> institutionIds, ResponseDelegate<List<BookInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetBookInfosForInstitutions(institutionIds, DoFirst<List<BookInfo>>(CacheBookInfos, callback), errorCallback);
        }

        /// <summary>
        /// Session infos, session data and stats are never cached, because they are saved and
        /// changed through the calls below.
        /// </summary>
        public HttpRequest GetSessionInfosForUsers(IEnumerable<long> userIds, long institutionId, bool allowHidden, string tree, ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionInfosForUsers(userIds, institutionId, allowHidden, tree, callback, errorCallback);
        }

        public HttpRequest GetSessionData(long id, bool includeRawScanpath, ResponseDelegate<SessionData> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionData(id, includeRawScanpath, callback, errorCallback);
        }

        public HttpRequest GetSessionInfos(IEnumerable<long> ids, bool allowHidden, ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionInfos(ids, allowHidden, callback, errorCallback);
        }

        public HttpRequest GetSessionInfosForGroup(long groupId, long? userId, bool allowHidden, ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionInfosForGroup(groupId, userId, allowHidden, callback, errorCallback);
        }

        public HttpRequest GetSessionInfosForReport(long reportId, long userId, ResponseDelegate<List<SessionInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionInfosForReport(reportId, userId, callback, errorCallback);
        }

        /// <summary>
        /// Saves of session data, session infos, survey answers and attentions go straight to the
        /// server. The returned objects are not stored.
        /// </summary>
        public HttpRequest SaveSessionData(SessionData data, ResponseDelegate<SessionData> callback)
        {
            return server.SaveSessionData(data, callback);
        }

        public HttpRequest SaveSessionInfo(SessionInfo session, ResponseDelegate<SessionInfo> callback)
        {
            return server.SaveSessionInfo(session, callback);
        }

        public HttpRequest SetSurveyAnswer(SurveyAnswer answer, ResponseDelegate<bool> callback)
        {
            return server.SetSurveyAnswer(answer, callback);
        }

        public HttpRequest GetAttentions(IEnumerable<long> sessionIds, ResponseDelegate<List<Attention>> callback, ErrorDelegate errorCallback)
        {
            return server.GetAttentions(sessionIds, callback, errorCallback);
        }

        public HttpRequest SaveAttention(Attention attention, ResponseDelegate<Attention> callback)
        {
            return server.SaveAttention(attention, callback);
        }

        /// <summary>
        /// Per-session edits such as misread marks, notes, corrected and seen flags pass through
        /// without touching any local store.
        /// </summary>
        public HttpRequest MarkMisread(MisreadWord misreadWord, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.MarkMisread(misreadWord, callback, errorCallback);
        }

        public HttpRequest SetSessionNote(long sessionId, string note, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SetSessionNote(sessionId, note, callback, errorCallback);
        }

        public HttpRequest SetSessionCorrected(long sessionId, bool isCorrected, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SetSessionCorrected(sessionId, isCorrected, callback, errorCallback);
        }

        public HttpRequest GetSessionStats(IEnumerable<long> sessionIds, ResponseDelegate<SessionStats> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionStats(sessionIds, callback, errorCallback);
        }

        public HttpRequest GetSessionLongestFix(long sessionId, int limit, ResponseDelegate<List<FixationInfo>> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionLongestFix(sessionId, limit, callback, errorCallback);
        }

        public HttpRequest MarkSessionSeen(long sessionId, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.MarkSessionSeen(sessionId, callback, errorCallback);
        }

        public HttpRequest GetSessionsReady(IEnumerable<long> sessionIds, ResponseDelegate<List<long>> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionsReady(sessionIds, callback, errorCallback);
        }

        public HttpRequest GetSessionSnippetsMisread(long userId, string word, int limit, int offset, long[] validSessionIds, ResponseDelegate<SessionSnippets> callback, ErrorDelegate errorCallback)
        {
            return server.GetSessionSnippetsMisread(userId, word, limit, offset, validSessionIds, callback, errorCallback);
        }

        /// <summary>
        /// Treated as cached as soon as memoryCache holds at least one AttentionType. That hit path
        /// returns null rather than an HttpRequest, so callers must allow a null return. On a miss,
        /// each returned type is stored under its Id as a string.
        /// </summary>
        public HttpRequest GetAttentionTypes(ResponseDelegate<List<AttentionType>> callback, ErrorDelegate errorCallback)
        {
            var attentionTypes = memoryCache.GetAll<AttentionType>().ToList();
            if (attentionTypes.Count > 0)
            {
                callback(attentionTypes, OK);
                return null;
            }

            return server.GetAttentionTypes(DoFirst<List<AttentionType>>(l => l.ForEach(at => memoryCache.CacheObject(at.Id.ToString(), at)), callback), errorCallback);
        }

        /// <summary>
        /// A hit returns the stored sprite and an empty HttpRequest. On a miss, CacheCover stores
        /// the sprite only when the response status is OK.
        /// </summary>
        public HttpRequest GetBookCover(long bookId, ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback)
        {
            if (bookCovers.ContainsKey(bookId))
            {
                callback(bookCovers[bookId], OK);
                return new HttpRequest();
            }

            return server.GetBookCover(bookId, DoFirst<Sprite>(r => CacheCover(bookId, r), callback), errorCallback);
        }

        /// <summary>
        /// Whole books are fetched on every call; only covers and images are kept here.
        /// </summary>
        public HttpRequest GetBook(BookInfo bookInfo, ResponseDelegate<Book> callback, ErrorDelegate errorCallback)
        {
            return server.GetBook(bookInfo, callback, errorCallback);
        }

        public HttpRequest GetBookImage(long bookId, string imageFilePath, int tokenStart, int tokenEnd,
            ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback)
        {
            // The key joins the id and path with no separator; for example 12 and "img/a.png" give
            // "12img/a.png". tokenStart and tokenEnd are not part of the key, so a second request
            // for the same path with another token range gets the first sprite.
            var key = bookId + imageFilePath;
            if (memoryCache.HasAll<Sprite>(key))
            {
                callback(memoryCache.GetObject<Sprite>(key, out _), OK);
                return new HttpRequest();
            }

            return server.GetBookImage(bookId, imageFilePath, tokenStart, tokenEnd, DoFirst<Sprite>(s => memoryCache.CacheObject(key, s), callback), errorCallback);
        }

        public HttpRequest GetAudio(SessionInfo session, bool stream, ResponseDelegate<AudioClip> callback, ErrorDelegate errorCallback)
        {
            // Keyed only by session.Id, so the stream flag has no effect on a hit. A null session
            // throws here, before any request is made.
            if (audio.ContainsKey(session.Id))
            {
                callback(audio[session.Id], OK);
                return new HttpRequest();
            }
            return server.GetAudio(session, stream, DoFirst<AudioClip>(r => CacheAudio(session.Id, r), callback), errorCallback);
        }

        /// <summary>
        /// The clip is stored before the upload starts, so GetAudio returns it at once even while
        /// the save is still running or after it has failed. Ids of zero or below are not stored
        /// but are still sent to the server.
        /// </summary>
        public void SaveAudio(long sessionId, AudioClip audioClip, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            if (sessionId > 0)
            {
                CacheAudio(sessionId, audioClip);
            }
            server.SaveAudio(sessionId, audioClip, callback, errorCallback);
        }

        /// <summary>
        /// Stores the bytes under the serial number string itself, and only when the response is
        /// not null.
        /// </summary>
        private void CacheTobiiLicense(string serialNumber, byte[] response)
        {
            if (response != null)
            {
                memoryCache.CacheObject(serialNumber, response);
            }
        }

        /// <summary>
        /// Keyed by the institution id as a string. A stored list is returned even when it is
        /// empty, because the hit test uses the contains flag rather than the list's contents.
        /// </summary>
        public HttpRequest GetExternalGroups(long institutionId, ResponseDelegate<List<ExternalGroup>> callback, ErrorDelegate errorCallback)
        {
            var req = memoryCache.GetObject<List<ExternalGroup>>(institutionId.ToString(), out var contains);
            if (contains)
            {
                callback(req, OK);
                return new HttpRequest();
            }

            return server.GetExternalGroups(institutionId, DoFirst<List<ExternalGroup>>(r => memoryCache.CacheObject(institutionId.ToString(), r), callback), errorCallback);
        }

        public HttpRequest GetExternalUsers(ExternalGroup externalGroup, ResponseDelegate<List<ExternalUser>> callback,
            ErrorDelegate errorCallback)
        {
            // The key joins the external type, institution key and group key with no separator
            // between them.
            var key = string.Format("{0}{1}{2}", externalGroup.ExternalType, externalGroup.InstitutionKey, externalGroup.Key);
            var req = memoryCache.GetObject<List<ExternalUser>>(key, out var contains);
            if (contains)
            {
                callback(req, OK);
                return new HttpRequest();
            }

            return server.GetExternalUsers(externalGroup, DoFirst<List<ExternalUser>>(r => memoryCache.CacheObject(key, r), callback), errorCallback);
        }

        /// <summary>
        /// Activation and teacher authorization lookups are forwarded. Activating a user does not
        /// change the external user lists stored above.
        /// </summary>
        public HttpRequest ActivateExternalUser(long institutionId, ExternalUser externalUser, ResponseDelegate<long> callback,
            ErrorDelegate errorCallback)
        {
            return server.ActivateExternalUser(institutionId, externalUser, callback, errorCallback);
        }

        public HttpRequest GetInstitutionAuthorizedTeachers(long institutionId, DataSource source, ResponseDelegate<List<string>> callback,
            ErrorDelegate errorCallback)
        {
            return server.GetInstitutionAuthorizedTeachers(institutionId, source, callback, errorCallback);
        }

        public HttpRequest GetExternalTeachers(long institutionId, DataSource source, ResponseDelegate<List<ExternalUser>> callback, ErrorDelegate errorCallback)
        {
            return server.GetExternalTeachers(institutionId, source, callback, errorCallback);
        }


        /// <summary>
        /// Client errors are sent to the server directly, without any local buffering.
        /// </summary>
        public HttpRequest LogError(ClientError error, ResponseDelegate<bool> callback)
        {
            return server.LogError(error, callback);
        }

        public HttpRequest GetTextAsset(string key, CultureInfo culture, ResponseDelegate<string> callback,
            ErrorDelegate errorCallback)
        {
            // The key puts the two-letter language code in front of the asset key; for example
            // "en" and "title" give "entitle". A null culture throws here.
            var compositeKey = culture.TwoLetterISOLanguageName + key;
            if(memoryCache.HasAll<string>(compositeKey))
            {
                callback(memoryCache.GetObject<string>(compositeKey, out _), OK);
                return new HttpRequest();
            }

            return server.GetTextAsset(key, culture, DoFirst<string>(r => CacheTextAsset(compositeKey, r), callback), errorCallback);
        }
        
        /// <summary>
        /// Stores the text under the composite key built in GetTextAsset. It runs only for
        /// responses with OK.
        /// </summary>
        private void CacheTextAsset(string key, string text)
        {
            memoryCache.CacheObject(key, text);
        }

        /// <summary>
        /// Dynamic text assets, version checks and feedback are forwarded on every call with no
        /// local copy.
        /// </summary>
        public HttpRequest GetDynamicTextAsset(string dynamicKey, string languageCode, ResponseDelegate<string> callback, ErrorDelegate errorCallback)
        {
            return server.GetDynamicTextAsset(dynamicKey, languageCode, callback, errorCallback);
        }

        public HttpRequest GetVersion(string clientId, ResponseDelegate<string> callback, ErrorDelegate errorCallback)
        {
            return server.GetVersion(clientId, callback, errorCallback);
        }

        public HttpRequest SendFeedback(UserFeedback feedback, ResponseDelegate<bool> callback, ErrorDelegate errorCallback)
        {
            return server.SendFeedback(feedback, callback, errorCallback);
        }

        public HttpRequest GetWordSyllables(string word, string languageCode, ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback)
        {
            // The word comes first and the language code last; for example "house" and "en" give
            // "houseen".
            var key = word + languageCode;
            var data = memoryCache.GetObject<List<string>>(key, out var contains);
            if (contains)
            {
                callback(data, OK);
                return new HttpRequest();
            }
            return server.GetWordSyllables(word, languageCode, DoFirst<List<string>>(l => memoryCache.CacheObject(key, l), callback), errorCallback);
        }

        /// <summary>
        /// Morphemes are not cached, so each call asks the server again, unlike syllables and
        /// letter sounds.
        /// </summary>
        public HttpRequest GetWordMorphemes(string word, string languageCode,
            ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback)
        {
            return server.GetWordMorphemes(word, languageCode, callback, errorCallback);
        }

        public HttpRequest GetWordLetterSounds(string word, string languageCode, ResponseDelegate<WordLetterSounds> callback, ErrorDelegate errorCallback)
        {
            // The key is the word alone, so the same spelling in two languages shares one entry.
            // Whichever language is fetched first is what later calls get.
            if (memoryCache.HasAll<WordLetterSounds>(word))
            {
                callback(memoryCache.GetObject<WordLetterSounds>(word, out _), OK);
                return new HttpRequest();
            }
            
            return server.GetWordLetterSounds(word, languageCode, DoFirst<WordLetterSounds>(w => memoryCache.CacheObject(word, w), callback), errorCallback);
        }

        /// <summary>
        /// Sets the flag before storing the items, and only runs on OK, through DoFirst.
        /// </summary>
        private void CacheAllBookInfos(List<BookInfo> response)
        {
            hasAllBookInfos = true;
            CacheBookInfos(response);
        }
        
        private void CacheAudio(long sessionId, AudioClip clip)
        {
            if (clip != null)
            {
                audio[sessionId] = clip;
            }
        }
        
        /// <summary>
        /// Stores each info under its Id as a string, so a book that is fetched again replaces the
        /// earlier entry with the same key.
        /// </summary>
        private void CacheBookInfos(List<BookInfo> response)
        {
            response.ForEach(b => memoryCache.CacheObject(b.Id.ToString(), b));
        }
        
        private void CacheCover(long bookId, Sprite sprite)
        {
            bookCovers[bookId] = sprite;
        }
        
        /// <summary>
        /// The type pattern matches only DrasatorBook, which gives "zip". Any other Book, and null,
        /// falls to the default case and gives null.
        /// </summary>
        private string GetBookExtension(Book book)
        {
            switch (book)
            {
                case DrasatorBook _:
                    return "zip";
                default:
                    return null;
            }
        }
        
        private ResponseDelegate<T> DoFirst<T>(System.Action<T> todo, ResponseDelegate<T> callback)
        {
            return (r, s) =>
            {
                if (s == OK)
                {
                    todo(r);
                }
                callback(r, s);
            };
        }

        private ResponseDelegate<T> DoFirst<T>(ResponseModifierDelegate<T> todo, ResponseDelegate<T> callback)
        {
            return (r, s) =>
            {
                todo(ref r, ref s);
                callback(r, s);
            };
        }


    }
}
