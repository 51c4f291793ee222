/*
 * Client for a REST backend, used from a Unity app. Each public method builds a request with a new
 * HttpBuilder from the injected factory, setting a path under api/v1 and then URL parameters, form
 * fields or a JSON body. It sends the request through the injected IHttpConnection together with a
 * handler made by one of the private Build*ResponseHandler helpers. In those handlers a mapper
 * turns the HttpResponse into a value and an optional post-process step adjusts it. SendCallback
 * then hands the result to the success callback, or passes it to HandleError, which may also
 * notify a global error callback. Session data, survey answers and audio uploads can be written to
 * a RequestFileCacheManager so they can be sent later, and the word endpoints use their own server
 * root from the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using SytaRen.Extensions;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using Ionic.Zip;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

namespace SytaRen.Web
{
    /// <summary>
    /// Every request method calls HttpFactory or HttpConnection, so Zenject must fill the injected
    /// properties before any of them is used; the properties are write-only from outside because
    /// their getters are private.
    /// </summary>
    public class DRASATORServer : IServerAPI {
        /// <summary>
        /// Builds a book from a plain-text body; MapBookResponse picks it when the response content
        /// type is text/plain.
        /// </summary>
        [Inject]
        public DI.Factories.BookFactory.Thin BookFactoryThin { private get; set; }
        
        /// <summary>
        /// Builds a book from the raw body bytes; MapBookResponse picks it for octet-stream and the
        /// two zip content types.
        /// </summary>
        [Inject]
        public DI.Factories.BookFactory.Zip BookFactoryZip { private get; set; }

        /// <summary>
        /// Every request starts from HttpFactory.Create(). The only exception is the second copy of
        /// the audio upload in SaveAudio, which is built with new HttpBuilder() so it can be cached
        /// on its own.
        /// </summary>
        [Inject]
        public HttpBuilder.Factory HttpFactory { private get; set; }

        /// <summary>
        /// Sends the built requests, runs the login, and reports the authentication and activity
        /// state that IsReady and HasActiveConnections pass on.
        /// </summary>
        [Inject]
        public IHttpConnection HttpConnection { private get; set; }

        /// <summary>
        /// Only the word API methods read it, to get SERVER_ADDRESS_WORDS as their URL root in
        /// place of the default one.
        /// </summary>
        private Services.Configuration conf;
        /// <summary>
        /// Gives access to a MonoBehaviour runner whose RunInThread moves WAV encoding, audio
        /// caching and book parsing off the calling thread.
        /// </summary>
        private Unity.IUnityRunner context;
        /// <summary>
        /// Set through SetGlobalErrorCallback and read only in HandleError.
        /// </summary>
        private ErrorDelegate globalErrorCallback;
        /// <summary>
        /// May be null because the constructor parameter is optional. CacheResponseHandler checks
        /// for null, but the deferred branches of SetSurveyAnswer and the private SaveAudio call it
        /// directly, so those paths need an instance.
        /// </summary>
        private RequestFileCacheManager fileCache;

        /// <summary>
        /// The injected properties are not set here; Zenject fills them after construction.
        /// </summary>
        public DRASATORServer(Unity.IUnityRunner context, Services.Configuration configuration, RequestFileCacheManager fileCache = null) {
            this.conf = configuration;
            this.context = context;
            this.fileCache = fileCache;
        }

        /// <summary>
        /// True once HttpConnection reports an authenticated session, after either Authenticate
        /// overload has succeeded.
        /// </summary>
        public bool IsReady() => HttpConnection.IsAuthenticated();

        /// <summary>
        /// Passes on the connection's activity flag, so callers can check whether requests are
        /// still running.
        /// </summary>
        public bool HasActiveConnections() => HttpConnection.IsActive();

        /// <summary>
        /// Replaces any earlier callback. HandleError calls it when a failed request has no
        /// per-call error callback, or when the response code is 0.
        /// </summary>
        public void SetGlobalErrorCallback(ErrorDelegate callback)
        {
            globalErrorCallback = callback;
        }


		#region UserApi

		/// <summary>
		/// Two steps: the connection logs in and returns the user id and the raw response, then
		/// OnUserLoggedIn loads that user with details and passes it to callback.
		/// </summary>
		public void Authenticate(string username, string password, ResponseDelegate<TransferModel.User.User> callback, ErrorDelegate errorCallback = null) {
            HttpConnection.Authenticate(username, password, (l, r) => OnUserLoggedIn(l, r, callback, errorCallback)); 
        }

        /// <summary>
        /// Logs in from a stored token string. If the connection can't get a user id from it, the
        /// same string is parsed as a server RequestError; otherwise the detailed user record is
        /// fetched as in the password login.
        /// </summary>
        public void Authenticate(string tokenJson, ResponseDelegate<TransferModel.User.User> callback, ErrorDelegate errorCallback = null) {
		    long? id = HttpConnection.Authenticate(tokenJson);
            if (!id.HasValue) {
                TransferModel.Meta.RequestError error = null;
                // If tokenJson is not valid error JSON, the catch below builds a fixed
                // InvalidAuthentication error with the text "invalid_grant", the same text
                // VerifyCode maps to that code.
                try {
                    error = JsonConvert.DeserializeObject<TransferModel.Meta.RequestError>(tokenJson);
                } catch (Exception e) {
                    error = new TransferModel.Meta.RequestError() {
                        Code = TransferModel.Meta.RequestError.ErrorType.InvalidAuthentication,
                        Description = "Invalid JWT Token",
                        Text = "invalid_grant"
                    };
                }
                // Every token failure is reported as 401. This path does not go through
                // HandleError, so the global error callback is not called and a null errorCallback
                // means nothing is reported.
                errorCallback?.Invoke(error, HttpStatusCode.Unauthorized);
                return;
            }
            // details=true and no tree, so the request carries ids=<id>&details=1;
            // OnLoginUserResponse keeps only the first user in the list.
            GetUsers(new long[]{id.Value}, true, null, (r, s) => OnLoginUserResponse(r, s, callback), errorCallback);
        }
		 
		 /// <summary>
		 /// A user is fetched only when the id is set and the status is 200. Any other mix, such as
		 /// an id with a 400 response, goes to HandleError with the login response.
		 /// </summary>
		 private void OnUserLoggedIn(long? id, HttpResponse response, ResponseDelegate<TransferModel.User.User> callback, ErrorDelegate errorCallback = null) {
             var status = response.GetResponseCode();
             if (id != null && status == (int)HttpStatusCode.OK) {
                 GetUsers(new []{ id.Value }, true, null, (r, s) => OnLoginUserResponse(r, s, callback), errorCallback);
                 return;
             }
             
             HandleError(response, errorCallback);
        }

        /// <summary>
        /// A null or empty list gives callback a null user, together with the status of the user
        /// request.
        /// </summary>
        private void OnLoginUserResponse(List<TransferModel.User.User> users, HttpStatusCode status, ResponseDelegate<TransferModel.User.User> callback) {
		    var user = users?.FirstOrDefault();
		    callback(user, status);
        }
		
		/// <summary>
		/// Sends the account as form fields. The booleans go through bool.ToString, so they arrive
		/// as "True" or "False", and the JSON body of the reply is parsed as a long for callback.
		/// </summary>
		public void Register(RegisterModel data, ResponseDelegate<long> callback, ErrorDelegate errorCallback = null) {
			var builder = HttpFactory.Create().SetPath("api/v1/account/register")
				.AddFormElement("Username", data.Username)
				.AddFormElement("Password", data.Password)
				.AddFormElement("Email", data.Email)
				.AddFormElement("FullName", data.FullName)
				.AddFormElement("IsAdmin", data.IsAdmin.ToString())
				.AddFormElement("InstitutionId", data.InstitutionId.ToString())
				.AddFormElement("IsTeacher", data.IsTeacher.ToString())
				.AddFormElement("ChangePassword", data.ChangePassword.ToString());

			HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// data.UserId must be set: .Value on an empty nullable throws InvalidOperationException
		/// before any request is built. This form has no admin, institution or teacher fields,
		/// unlike Register.
		/// </summary>
		public void UpdateUser(RegisterModel data, ResponseDelegate<TransferModel.User.User> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/account/update")
				.AddFormElement("UserId", data.UserId.Value.ToString())
				.AddFormElement("Username", data.Username)
				.AddFormElement("Password", data.Password)
				.AddFormElement("Email", data.Email)
				.AddFormElement("FullName", data.FullName)
				.AddFormElement("ChangePassword", data.ChangePassword.ToString());

			HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Sends a GET-style check with the name as a URL parameter and returns only the Result
		/// flag of the ValidationResult reply. If the reply can't be parsed, BuildResponseHandler
		/// turns the exception into a ResponseParsing error.
		/// </summary>
		public void ValidateUsername(string username, ResponseDelegate<bool> callback, 
		    ErrorDelegate errorDelegate
		) {
            var builder = HttpFactory.Create().SetPath("api/v1/account/validate")
				.AddURLParameter("username", username);

			HttpConnection.Send(builder, BuildResponseHandler<bool>(callback, 
			    r => r.GetJsonBody<TransferModel.Meta.ValidationResult>().Result, errorDelegate));
		}

		/// <summary>
		/// BuildString joins the ids with commas, so ids {3, 8} give ids=3,8. Convert.ToByte turns
		/// details into 1 or 0, and tree is added only when it is not null.
		/// </summary>
		public HttpRequest GetUsers(IEnumerable<long> ids, bool details, string tree,
			ResponseDelegate<List<TransferModel.User.User>> callback, ErrorDelegate errorCallback = null) {
			var builder = HttpFactory.Create().SetPath("api/v1/user")
				.AddURLParameter("ids", ids.BuildString(","))
				.AddURLParameter("details", Convert.ToByte(details));
			if (tree != null)
				builder = builder.AddURLParameter("tree", tree);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// No error callback is passed. On a non-200 reply SendCallback calls callback with the
		/// default value (null) and the status, so callers must check the status.
		/// </summary>
		public HttpRequest GetUsersForTeacher(long teacherId, ResponseDelegate<List<TransferModel.User.User>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/user")
				.AddURLParameter("teacherid", teacherId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		public HttpRequest GetUsersForInstitution(long institutionId, ResponseDelegate<List<TransferModel.User.User>> callback, ErrorDelegate errorCallback = null) {
			var builder = HttpFactory.Create().SetPath("api/v1/user")
				.AddURLParameter("institutionid", institutionId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Asks for stats of the listed users within one institution, sent as instid. The result is
		/// a JSON list of UserStats.
		/// </summary>
		public HttpRequest GetUserStats(IEnumerable<long> ids, long institutionId, ResponseDelegate<List<TransferModel.User.UserStats>> callback, ErrorDelegate errorCallback = null) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/stats")
				.AddURLParameter("ids", ids.BuildString(","))
				.AddURLParameter("instid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetUserStatsForTeacher(long teacherId, ResponseDelegate<List<TransferModel.User.UserStats>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/stats")
				.AddURLParameter("teacherid", teacherId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// Same endpoint as GetUserStats but without ids. The optional tree filter is added only
		/// when not null, as in GetUsers.
		/// </summary>
		public HttpRequest GetUserStatsForInstitution(long institutionId, string tree, ResponseDelegate<List<TransferModel.User.UserStats>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/stats")
				.AddURLParameter("instid", institutionId.ToString());
			if (tree != null)
				builder = builder.AddURLParameter("tree", tree);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Reads the settings of one user for one institution; both ids are passed as numbers and
		/// not pre-formatted strings.
		/// </summary>
		public HttpRequest GetUserSettings(long userId, long institutionId, ResponseDelegate<TransferModel.User.UserSettings> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/settings")
				.AddURLParameter("id", userId)
				.AddURLParameter("institutionid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Writes the settings as the JSON body. The result only tells whether the status was 200;
		/// the reply body is ignored.
		/// </summary>
		public HttpRequest SaveUserSettings(TransferModel.User.UserSettings userSettings, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/settings")
				.SetJsonBody(userSettings);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The flag itself is the JSON body (true or false), while the two user ids go in the URL.
		/// </summary>
		public HttpRequest SetUserVisible(long userId, long toUserId, bool isVisible, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/visible")
				.AddURLParameter("userid", userId.ToString())
				.AddURLParameter("touserid", toUserId.ToString())
				.SetJsonBody(isVisible);
			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}
		
		/// <summary>
		/// Sends the whole list of teacher users as the JSON body for one institution; success
		/// means a 200 status.
		/// </summary>
		public HttpRequest AuthorizeTeachers(long institutionId, List<TransferModel.User.User> authorizations, 
		    ResponseDelegate<bool> callback, ErrorDelegate errorCallback
		) {
			var builder = HttpFactory.Create().SetPath("api/v1/user/authorize")
				.AddURLParameter("institutionid", institutionId)
				.SetJsonBody(authorizations);
			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		#endregion


		#region CustomerApi

		/// <summary>
		/// Lists the districts linked to one user. The overload below filters by district ids
		/// instead.
		/// </summary>
		public HttpRequest GetDistricts(long userId, ResponseDelegate<List<TransferModel.Customer.District>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/district")
				.AddURLParameter("userid", userId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		public HttpRequest GetDistricts(IEnumerable<long> ids, ResponseDelegate<List<TransferModel.Customer.District>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/district")
				.AddURLParameter("ids", ids.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// Lists the institutions linked to one user. The overload below takes a comma-joined list
		/// of institution ids.
		/// </summary>
		public HttpRequest GetInstitutions(long userId, ResponseDelegate<List<TransferModel.Customer.Institution>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/institution")
				.AddURLParameter("userid", userId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		public HttpRequest GetInstitutions(IEnumerable<long> ids, ResponseDelegate<List<TransferModel.Customer.Institution>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/institution")
				.AddURLParameter("ids", ids.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// The reply is a plain JSON list of strings for the institution.
		/// </summary>
		public HttpRequest GetInstitutionConsents(long institutionId, ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/institution/consent")
				.AddURLParameter("id", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The same user model as the user endpoints, loaded through the institution path.
		/// </summary>
		public HttpRequest GetInstitutionTeachers(long institutionId, ResponseDelegate<List<TransferModel.User.User>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/institution/teachers")
				.AddURLParameter("id", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}
		#endregion CustomerApi


		#region ReadingGroup

		/// <summary>
		/// Loads reading groups by id. Failures reach callback with a null list because no error
		/// callback is passed.
		/// </summary>
		public HttpRequest GetReadingGroups(IEnumerable<long> ids, 
			ResponseDelegate<List<TransferModel.Planning.ReadingGroup>> callback
		) {
			var builder = HttpFactory.Create()
				.SetPath("api/v1/readinggroup")
				.AddURLParameter("ids", ids.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// The institution ids are comma-joined into one institutionids parameter.
		/// </summary>
		public HttpRequest GetReadingGroupsForInstitutions(IEnumerable<long> institutionIds, ResponseDelegate<List<TransferModel.Planning.ReadingGroup>> callback, 
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create()
				.SetPath("api/v1/readinggroup")
				.AddURLParameter("institutionids", institutionIds.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// BuildIdentityResponseHandler writes the id from the reply body into group and returns
		/// that same object, so the caller's instance gets its server id.
		/// </summary>
		public HttpRequest SaveReadingGroup(TransferModel.Planning.ReadingGroup group, ResponseDelegate<TransferModel.Planning.ReadingGroup> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/readinggroup")
				.SetJsonBody(group);

			return HttpConnection.Send(builder, BuildIdentityResponseHandler(group, callback));
		}


		#endregion ReadingGroups


		#region Plannings
		
		/// <summary>
		/// Loads planned readings by their ids; the next overload loads them for one reading group.
		/// </summary>
		public HttpRequest GetPlannedReadings(IEnumerable<long> ids, ResponseDelegate<List<TransferModel.Planning.PlannedReading>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading")
				.AddURLParameter("ids", ids.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		public HttpRequest GetPlannedReadings(long groupId, ResponseDelegate<List<TransferModel.Planning.PlannedReading>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading")
				.AddURLParameter("groupid", groupId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// Filters planned readings by student and institution. Failures go to callback with a null
		/// list and the status.
		/// </summary>
		public HttpRequest GetPlannedReadingsForStudent(long userId, long institutionId,
			ResponseDelegate<List<TransferModel.Planning.PlannedReading>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading")
				.AddURLParameter("userid", userId)
				.AddURLParameter("institutionid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// The reply is a single NextReadingBundle object rather than a list.
		/// </summary>
		public HttpRequest GetNextPlannedReading(long userId, long institutionId, ResponseDelegate<TransferModel.User.NextReadingBundle> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading/next")
				.AddURLParameter("userid", userId)
				.AddURLParameter("institutionid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Works like SaveReadingGroup: a positive id in the reply body is copied into reading.Id.
		/// </summary>
		public HttpRequest SavePlannedReading(TransferModel.Planning.PlannedReading reading, ResponseDelegate<TransferModel.Planning.PlannedReading> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading")
				.SetJsonBody(reading);

			return HttpConnection.Send(builder, BuildIdentityResponseHandler(reading, callback));
		}

		/// <summary>
		/// The planned reading and user go in the URL, and the exclusion flag is the JSON body.
		/// </summary>
		public HttpRequest ExcludeUserFromPlannedReading(long plannedReadingId, long userId, bool isExcluded, 
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading/exclude")
				.AddURLParameter("id", plannedReadingId)
				.AddURLParameter("userid", userId)
				.SetJsonBody(isExcluded);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Loads one chain by id; the id is formatted with ToString before it is added.
		/// </summary>
		public HttpRequest GetPlannedReadingChain(long id, ResponseDelegate<TransferModel.Planning.PlannedReadingChain> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading/chain")
				.AddURLParameter("id", id.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Works like SaveReadingGroup: a positive id in the reply body is copied into chain.Id.
		/// Here a non-200 reply goes to HandleError with errorCallback.
		/// </summary>
		public HttpRequest SavePlannedReadingChain(TransferModel.Planning.PlannedReadingChain chain, ResponseDelegate<TransferModel.Planning.PlannedReadingChain> callback, 
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading/chain")
				.SetJsonBody(chain);

			return HttpConnection.Send(builder, BuildIdentityResponseHandler(chain, callback, errorCallback));
		}

		
		/// <summary>
		/// Unlike its neighbours, this sends the id as a form field, not as a URL parameter.
		/// </summary>
		public HttpRequest HidePlannedReadingChain(long id, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/plannedreading/chain/hide")
				.AddFormElement("id", id.ToString());

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		#endregion PlannedReadings


		#region Book
		
		
			
		/// <summary>
		/// No filter parameter, so the request asks for every book info the server returns for this
		/// user.
		/// </summary>
		public HttpRequest GetBookInfos(ResponseDelegate<List<TransferModel.Book.BookInfo>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/book");

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}
			
		/// <summary>
		/// Loads book infos for the given ids, joined with commas.
		/// </summary>
		public HttpRequest GetBookInfos(IEnumerable<long> ids, 
			ResponseDelegate<List<TransferModel.Book.BookInfo>> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/book")
				.AddURLParameter("ids", ids.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// Loads book infos for several institutions, joined into one institutionids parameter.
		/// </summary>
		public HttpRequest GetBookInfosForInstitutions(IEnumerable<long> institutionIds, ResponseDelegate<List<TransferModel.Book.BookInfo>> callback,
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create()
				.SetPath("api/v1/book")
				.AddURLParameter("institutionids", institutionIds.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		

		#endregion Book


		#region Session

		/// <summary>
		/// allowhidden goes through AddURLBoolParameter here; GetSessionInfosForReport passes the
		/// same flag with plain AddURLParameter.
		/// </summary>
		public HttpRequest GetSessionInfosForUsers(IEnumerable<long> userIds, long institutionId, bool allowHidden, 
			string tree,
			ResponseDelegate<List<TransferModel.Session.SessionInfo>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info")
				.AddURLParameter("userids", userIds.BuildString(","))
				.AddURLParameter("institutionid", institutionId)
				.AddURLBoolParameter("allowhidden", allowHidden);
			if (tree != null)
				builder = builder.AddURLParameter("tree", tree);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Loads session infos by id, with the same allowhidden switch as the user query.
		/// </summary>
		public HttpRequest GetSessionInfos(IEnumerable<long> ids, bool allowHidden, 
			ResponseDelegate<List<TransferModel.Session.SessionInfo>> callback,	ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info")
				.AddURLParameter("ids", ids.BuildString(","))
				.AddURLBoolParameter("allowhidden", allowHidden);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// userid is added only when userId has a value, so the query can cover the whole group or
		/// one member.
		/// </summary>
		public HttpRequest GetSessionInfosForGroup(long groupId, long? userId, bool allowHidden, 
			ResponseDelegate<List<TransferModel.Session.SessionInfo>> callback,
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info")
				.AddURLParameter("groupid", groupId)
				.AddURLBoolParameter("allowhidden", allowHidden);
			if (userId != null)
				builder = builder.AddURLParameter("userid", userId.Value.ToString());
				
			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Hidden sessions are always left out here (allowhidden=false). No error callback is
		/// passed, so failures reach callback with a null list.
		/// </summary>
		public HttpRequest GetSessionInfosForReport(long reportId, long userId, 
			ResponseDelegate<List<TransferModel.Session.SessionInfo>> callback,
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info")
				.AddURLParameter("reportid", reportId)
				.AddURLParameter("userid", userId)
				.AddURLParameter("allowhidden", false);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback));
		}

		/// <summary>
		/// Saves the session info and copies a positive id from the reply into session.Id.
		/// </summary>
		public HttpRequest SaveSessionInfo(TransferModel.Session.SessionInfo session, ResponseDelegate<TransferModel.Session.SessionInfo> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info")
				.SetJsonBody(session);

			return HttpConnection.Send(builder, BuildIdentityResponseHandler(session, callback));
		}

		/// <summary>
		/// raw is "1" or "0". After parsing, AttachSessionData is the post-process step, so the
		/// callback gets points that already refer back to their SessionData.
		/// </summary>
		public HttpRequest GetSessionData(long id, bool includeRawScanpath, 
			ResponseDelegate<TransferModel.Session.SessionData> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create()
				.SetPath("api/v1/session/data")
				.AddURLParameter("id", id.ToString())
				.AddURLParameter("raw", includeRawScanpath ? "1" : "0");

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback, AttachSessionData));
		}

		public HttpRequest SaveSessionData(TransferModel.Session.SessionData data, ResponseDelegate<TransferModel.Session.SessionData> callback) {
            // Sent through SendCacheSecured: if the reply is not 200, the builder with its JSON
            // body is written to fileCache before BuildCreateSessionHandler runs.
            var builder = HttpFactory.Create().SetPath("api/v1/session/data")
                .SetJsonBody(data);
            
            // Session creation should be cached securely!
            return SendCacheSecured(builder, BuildCreateSessionHandler(data, callback));
		}

		/// <summary>
		/// On 200 the body is read as a long, for example 42, and written to both data.Id and
		/// data.Info.Id so the two stay the same. On any other status the ids are left as they
		/// were; callback still receives data and the status, and no error callback is involved.
		/// </summary>
		private Action<HttpResponse> BuildCreateSessionHandler(TransferModel.Session.SessionData data, ResponseDelegate<TransferModel.Session.SessionData> callback) {
		    return (r) => {
                if (r.GetResponseCode() == 200) { //Only on success
                    var id = r.GetJsonBody<long>();
                    data.Id = id;
                    data.Info.Id = id;
                }
                callback(data, HttpStatusToServer(r.GetResponseCode()));        
            };
        }
		
		/// <summary>
		/// A survey answer needs its session on the server. With SessionId &gt; 0 it is sent now,
		/// and cached if the reply is not 200.
		/// </summary>
		public HttpRequest SetSurveyAnswer(TransferModel.Session.SurveyAnswer answer, ResponseDelegate<bool> callback) {            
			var builder = HttpFactory.Create().SetPath("api/v1/session/info/survey").SetJsonBody(answer);

            if (answer.SessionId > 0)
			    return SendCacheSecured(builder, BuildSuccessResponseHandler(callback));
			// SessionId is 0 or negative here, so the request is only cached, with a pair naming
			// the session-data endpoint and the "sessionid" parameter. callback is not invoked in
			// this branch, and the HttpRequest returned is new and was never sent.
			Debug.Log("About to cache survey!");
			var processor = new Tuple<string, string>("api/v1/session/data", "sessionid");
			fileCache.CacheThis(builder, processor);
			return new HttpRequest();
		}

		/// <summary>
		/// Loads attentions for several sessions at once, comma-joined into sessionids.
		/// </summary>
		public HttpRequest GetAttentions(IEnumerable<long> sessionIds, ResponseDelegate<List<TransferModel.Session.Attention>> callback, ErrorDelegate errorCallback) {
		    var builder = HttpFactory.Create().SetPath("api/v1/session/data/attention")
				.AddURLParameter("sessionids", sessionIds.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The mapper always returns attention. On a non-200 reply with no error callback,
		/// SendCallback passes that same object and the status to callback, so callers can tell
		/// failure only by the status.
		/// </summary>
		public HttpRequest SaveAttention(TransferModel.Session.Attention attention, ResponseDelegate<TransferModel.Session.Attention> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/data/attention")
				.SetJsonBody(attention, true);

		    return HttpConnection.Send(builder, 
		        BuildResponseHandler(callback, r => AttentionIdMapper(r, attention)));
		}

		/// <summary>
		/// On 200 the body is read as the new id; otherwise attention is returned unchanged.
		/// </summary>
		private TransferModel.Session.Attention AttentionIdMapper(HttpResponse response, 
		    TransferModel.Session.Attention attention) {
		    if (response.GetResponseCode() == (int) HttpStatusCode.OK) 
                attention.Id = response.GetJsonBody<long>();
		    return attention;
		}

		/// <summary>
		/// Sends the misread word as the JSON body; the result is true only for a 200 status.
		/// </summary>
		public HttpRequest MarkMisread(TransferModel.Session.MisreadWord misreadWord, 
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info/misread")
				.SetJsonBody(misreadWord);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The note string itself is the JSON body, and the session id goes in the URL.
		/// </summary>
		public HttpRequest SetSessionNote(long sessionId, string note,
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info/note")
				.AddURLParameter("sessionid", sessionId.ToString())
				.SetJsonBody(note);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The corrected flag is the JSON body, and the session id goes in the URL.
		/// </summary>
		public HttpRequest SetSessionCorrected(long sessionId, bool isCorrected, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info/corrected")
				.AddURLParameter("sessionid", sessionId.ToString())
				.SetJsonBody(isCorrected);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Returns one SessionStats object for all the listed sessions together, not one per
		/// session.
		/// </summary>
		public HttpRequest GetSessionStats(IEnumerable<long> sessionIds, ResponseDelegate<TransferModel.Session.SessionStats> callback, 
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/stats")
				.AddURLParameter("ids", sessionIds.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// limit caps how many fixations the server returns; it is sent as a string.
		/// </summary>
		public HttpRequest GetSessionLongestFix(long sessionId, int limit, ResponseDelegate<List<TransferModel.Session.FixationInfo>> callback, 
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/data/fixations/longest")
				.AddURLParameter("sessionid", sessionId.ToString())
				.AddURLParameter("limit", limit.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The only method here that sets the HTTP method explicitly (POST); it has a URL parameter
		/// but no body.
		/// </summary>
		public HttpRequest MarkSessionSeen(long sessionId, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info/seen")
				.SetHttpMethod(HttpBuilder.HttpMethod.Post)
				.AddURLParameter("sessionid", sessionId.ToString());
			
			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Returns the ids from the list that the server reports as ready. The builder gets
		/// SetToTrack(false) before sending.
		/// </summary>
		public HttpRequest GetSessionsReady(IEnumerable<long> sessionIds, ResponseDelegate<List<long>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/info/ready")
				.AddURLParameter("ids", sessionIds.BuildString(","))
				.SetToTrack(false);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}
		
		/// <summary>
		/// Pages through snippets for one word with limit and offset, limited to the given session
		/// ids. validSessionIds must not be null because BuildString is called on it.
		/// </summary>
		public HttpRequest GetSessionSnippetsMisread(long userId, string word, int limit, int offset, long[] validSessionIds, 
			ResponseDelegate<TransferModel.Session.SessionSnippets> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/session/data/snippets/misread")
				.AddURLParameter("userid", userId)
				.AddURLParameter("word", word)
				.AddURLParameter("limit", limit)
				.AddURLParameter("offset", offset)
				.AddURLParameter("sessionids", validSessionIds.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Takes no parameters; the reply is the JSON list of attention types.
		/// </summary>
		public HttpRequest GetAttentionTypes(ResponseDelegate<List<TransferModel.Session.AttentionType>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/attentiontype");

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		#endregion Session


		#region Report

		/// <summary>
		/// Loads every report template; the overloads below filter by ids or institution.
		/// </summary>
		public HttpRequest GetReportTemplates(ResponseDelegate<List<TransferModel.Report.ReportTemplate>> callback, ErrorDelegate errorCallback) {
		    var builder = HttpFactory.Create().SetPath("api/v1/report/template");

		    return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetReportTemplates(IEnumerable<long> ids, ResponseDelegate<List<TransferModel.Report.ReportTemplate>> callback, ErrorDelegate errorCallback) {
		    var builder = HttpFactory.Create().SetPath("api/v1/report/template")
		        .AddURLParameter("ids", ids.BuildString(","));

		    return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetReportTemplatesForInstitution(long institutionId, ResponseDelegate<List<TransferModel.Report.ReportTemplate>> callback, ErrorDelegate errorCallback) {
		    var builder = HttpFactory.Create().SetPath("api/v1/report/template")
		        .AddURLParameter("institutionid", institutionId.ToString());

		    return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// A positive id from the reply body is copied into reportTemplate.Id. Non-200 replies go
		/// to HandleError.
		/// </summary>
		public HttpRequest SaveReportTemplate(TransferModel.Report.ReportTemplate reportTemplate, ResponseDelegate<TransferModel.Report.ReportTemplate> callback, ErrorDelegate errorCallback) {
		    var builder = HttpFactory.Create().SetPath("api/v1/report/template")
		        .SetJsonBody(reportTemplate);

		    return HttpConnection.Send(builder, BuildIdentityResponseHandler(reportTemplate, callback, errorCallback));
		}

		/// <summary>
		/// Loads report infos by id; the following methods load them by group, institution or
		/// student.
		/// </summary>
		public HttpRequest GetReportInfos(IEnumerable<long> ids, ResponseDelegate<List<TransferModel.Report.ReportInfo>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/info")
				.AddURLParameter("ids", ids.BuildString(","));

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetReportInfosForGroup(long groupId, ResponseDelegate<List<TransferModel.Report.ReportInfo>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/info")
				.AddURLParameter("groupid", groupId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetReportInfosForInst(long institutionId, ResponseDelegate<List<TransferModel.Report.ReportInfo>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/info")
				.AddURLParameter("institutionid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetReportInfosForStudent(long userId, long institutionId, ResponseDelegate<List<TransferModel.Report.ReportInfo>> callback, 
			ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/info")
				.AddURLParameter("userid", userId)
				.AddURLParameter("institutionid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Saves the report info; the result is only whether the status was 200.
		/// </summary>
		public HttpRequest SaveReportInfo(TransferModel.Report.ReportInfo reportInfo, 
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/info")
				.SetJsonBody(reportInfo);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Loads one full report by id.
		/// </summary>
		public HttpRequest GetReport(long id, ResponseDelegate<TransferModel.Report.Report> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report")
				.AddURLParameter("id", id.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}
		
		/// <summary>
		/// Creates the report and, on a positive id in the reply body, writes it back into
		/// report.Id before callback runs.
		/// </summary>
		public HttpRequest CreateReport(TransferModel.Report.Report report, 
			ResponseDelegate<TransferModel.Report.Report> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report")
				.SetJsonBody(report);

			return HttpConnection.Send(builder, BuildIdentityResponseHandler(report, callback, errorCallback));
		}

		/// <summary>
		/// report.Id must already be set, for example by CreateReport, because it goes in the URL
		/// next to the global data body.
		/// </summary>
		public HttpRequest SaveReportGlobalData(TransferModel.Report.Report report, 
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/global")
				.AddURLParameter("reportid", report.Id.ToString())
				.SetJsonBody(report.GlobalData);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Sends only the part of report.UserData stored under userId, so that entry has to be
		/// present when the indexer is read.
		/// </summary>
		public HttpRequest SaveReportUserData(TransferModel.Report.Report report, long userId, 
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/report/user")
				.AddURLParameter("reportid", report.Id.ToString())
				.AddURLParameter("userid", userId.ToString())
				.SetJsonBody(report.UserData[userId]);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
		}

		#endregion Report


		#region Files

		/// <summary>
		/// The sprite is named after the book id, for example "17".
		/// </summary>
		public HttpRequest GetBookCover(long bookId, ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/file/book/cover")
				.AddURLParameter("bookid", bookId.ToString());

			return HttpConnection.Send(builder, BuildSpriteResponseHandler(bookId.ToString(), callback, errorCallback));
		}

		/// <summary>
		/// Book parsing can be heavy, so BuildBookResponseHandler maps the reply off the calling
		/// thread through BuildAsyncResponseHandler.
		/// </summary>
		public HttpRequest GetBook(TransferModel.Book.BookInfo bookInfo, ResponseDelegate<Books.Book> callback, ErrorDelegate errorCallback) { 
			var builder = HttpFactory.Create().SetPath("api/v1/file/book/content")
				.AddURLParameter("id", bookInfo.Id);

			return HttpConnection.Send(builder, BuildBookResponseHandler(bookInfo, callback, errorCallback));
		}

		/// <summary>
		/// The sprite takes only the file-name part of the path, so "images/p3.png" gives a sprite
		/// named "p3.png".
		/// </summary>
		public HttpRequest GetBookImage(long bookId, string imageFilePath, int tokenStart, int tokenEnd,
			ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/file/book/image")
				.AddURLParameter("bookid", bookId)
				.AddURLParameter("name", imageFilePath)
				.AddURLParameter("tokenstart", tokenStart)
				.AddURLParameter("tokenend", tokenEnd);
			
			return HttpConnection.Send(builder,
				BuildSpriteResponseHandler(Path.GetFileName(imageFilePath), callback, errorCallback));
		}

		/// <summary>
		/// Audio cannot use the normal builder path because it needs a DownloadHandlerAudioClip.
		/// The builder only produces the URL, and a UnityWebRequest is sent directly.
		/// </summary>
		public HttpRequest GetAudio(TransferModel.Session.SessionInfo session, bool stream,
			ResponseDelegate<AudioClip> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/file/audio")
				.AddURLParameter("sessionid", session.Id)
				.AddURLParameter("stream", stream ? 1 : 0);
			
			var webRequest = new UnityWebRequest(builder.GetURL());
			// Asks for an uncompressed transfer, so the download handler gets the raw audio bytes.
			webRequest.SetRequestHeader("Accept-Encoding", "identity");
			// The audio type comes from the session's stored file extension. streamAudio is false
			// on the handler, apart from the stream URL parameter sent to the server.
			webRequest.downloadHandler = new DownloadHandlerAudioClip(string.Empty,
				GetAudioType(session.AudioFormat)) {streamAudio = false};
			return HttpConnection.Send(webRequest, BuildAudioClipResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// The match is exact, including the leading dot and lower case. ".WAV" or "wav" gives
		/// AudioType.UNKNOWN.
		/// </summary>
		private AudioType GetAudioType(string fileExtension) {
			switch (fileExtension) {
				case ".wav":
					return AudioType.WAV;
				case ".mp3":
					return AudioType.MPEG;
				case ".ogg":
					return AudioType.OGGVORBIS;
				default:
					return AudioType.UNKNOWN;
			}
		}

		/// <summary>
		/// The clip's samples, rate and channel count are copied out first, so the worker thread
		/// only handles a float array and two ints. The array holds samples × channels floats, for
		/// example 44100 stereo frames give 88200.
		/// </summary>
		public void SaveAudio(long sessionId, AudioClip audio, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var samples = new float[audio.samples * audio.channels];
			audio.GetData(samples, 0);
			int sampleRate = audio.frequency;
			int channels = audio.channels;
			// WAV encoding runs in a worker. Its byte array then goes to the private overload with
			// the ".wav" extension, which is used in the upload's file name "audio.wav".
			context.GetMono().RunInThread(() => {
				return Audio.SaveWav.ToWavBytes(samples, sampleRate, channels);
			}, arr => SaveAudio(sessionId, arr, ".wav", callback, errorCallback));
		}

		/// <summary>
		/// When sessionId &gt; 0 the audio is uploaded now and a copy is cached in parallel.
		/// Otherwise the whole upload is cached until the session exists.
		/// </summary>
		private HttpRequest SaveAudio(long sessionId, byte[] bytes, string extension, 
			ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/file/audio")
				.AddURLParameter("sessionid", sessionId.ToString())
				.AddFileToBody(bytes, $"audio{extension}");
			if (sessionId > 0) {
    			// A second builder with the same bytes is cached. The first one belongs to the
    			// live upload and is not touched by the cache thread.
    			var cacheBuilder = new HttpBuilder().SetPath("api/v1/file/audio")
    				.AddURLParameter("sessionid", sessionId.ToString())
    				.AddFileToBody(bytes, $"audio{extension}");
				
    			//Cache audio in background, don't block server access & if the file is 
    			// not cached on success we block access, because we assume when it doesn't save
    			// the file is properly cached...
    			var cachePath = new TransferModel.Basic.JsonTuple<long, string>(sessionId, null);
    			// Caching runs in the background so the upload doesn't wait for file writing.
    			context.GetMono().RunInThread(() => CacheSessionAudioToFile(cachePath, cacheBuilder));
    
    			// RemoveCacheOnResponse runs before the success handler, so the cached copy is
    			// dealt with before callback sees the result.
    			return HttpConnection.Send(builder, 
    				RemoveCacheOnResponse(cachePath, BuildSuccessResponseHandler(callback, errorCallback)));
			}
			// The session has no server id yet, so nothing is sent. callback is not invoked, and
			// the returned HttpRequest was never sent.
			Debug.Log("About to cache audio! Since session was not uploaded");
			var processor = new Tuple<string, string>("api/v1/session/data", "sessionid");
			fileCache.CacheThis(builder, processor);
			return new HttpRequest();
		}

		/// <summary>
		/// Runs in a worker. It writes the builder to the cache first, then under a lock on
		/// cachePath either records the new file path or deletes the file at once.
		/// </summary>
		private void CacheSessionAudioToFile(TransferModel.Basic.JsonTuple<long, string> cachePath, 
			HttpBuilder builder) {
			var cachedPath = fileCache.CacheThis(builder);
			lock (cachePath) {
				// An empty Second means no successful upload has been recorded yet, so the cached
				// file is kept. Otherwise the 200 reply has already set the URL marker, and the
				// cached file is no longer needed.
				if (String.IsNullOrEmpty(cachePath.Second))
					cachePath.Second = cachedPath;
				else fileCache.DeleteCache(cachedPath);
			}
		}

		#endregion Files


		#region ExternalAuthentication

		/// <summary>
		/// Loads the external groups known for the institution.
		/// </summary>
		public HttpRequest GetExternalGroups(long institutionId,
			ResponseDelegate<List<TransferModel.External.ExternalGroup>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/external/group")
				.AddURLParameter("institutionid", institutionId.ToString());

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetExternalUsers(TransferModel.External.ExternalGroup externalGroup,
			ResponseDelegate<List<TransferModel.External.ExternalUser>> callback, ErrorDelegate errorCallback) {
			// The group's ExternalType is formatted into the {0} part of the path, and the group's
			// own institution and group keys go in the URL.
			var builder = HttpFactory.Create().SetPath("api/v1/external/{0}/group/users", externalGroup.ExternalType)
				.AddURLParameter("institutionid", externalGroup.InstitutionKey)
				.AddURLParameter("groupid", externalGroup.Key);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		/// <summary>
		/// Activates one external user within an institution; the JSON reply is read as a long.
		/// </summary>
		public HttpRequest ActivateExternalUser(long institutionId, TransferModel.External.ExternalUser externalUser,
			ResponseDelegate<long> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/external/{0}/user/activate", externalUser.ExternalType)
				.AddURLParameter("institutionid", institutionId)
				.AddURLParameter("userid", externalUser.Key);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		public HttpRequest GetInstitutionAuthorizedTeachers(long institutionId, TransferModel.Customer.DataSource source,
			ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback) {
			// The DataSource enum is cast to int for the path, so a value of 2 gives
			// api/v1/external/2/institution/authorized.
			var builder = HttpFactory.Create().SetPath("api/v1/external/{0}/institution/authorized", (int) source)
				.AddURLParameter("institutionid", institutionId);


			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}
		
		/// <summary>
		/// Uses the same numeric source in the path as the authorized-teachers query, but reads the
		/// employee list as ExternalUser objects.
		/// </summary>
		public HttpRequest GetExternalTeachers(long institutionId, TransferModel.Customer.DataSource source,
			ResponseDelegate<List<TransferModel.External.ExternalUser>> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/external/{0}/employee", (int) source)
				.AddURLParameter("institutionid", institutionId);

			return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
		}

		#endregion ExternalAuthentication


		#region Application Override

		/// <summary>
		/// No error callback is passed, so a failed log upload only gives callback false with its
		/// status.
		/// </summary>
		public HttpRequest LogError(TransferModel.Meta.ClientError error, ResponseDelegate<bool> callback) {
			var builder = HttpFactory.Create().SetPath("api/v1/log/error")
				.SetJsonBody(error);

			return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback));
		}

		#endregion Application Override


		#region Text Asset

		/// <summary>
		/// Only the two-letter language is sent, so a culture of de-DE gives language=de.
		/// </summary>
		public HttpRequest GetTextAsset(string key, CultureInfo culture, ResponseDelegate<string> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create()
				.SetPath("api/v1/asset/text")
				.AddURLParameter("key", key)
				.AddURLParameter("language", culture.TwoLetterISOLanguageName);

			return HttpConnection.Send(builder, BuildBodyStringResponseHandler(callback, errorCallback));
		}

        /// <summary>
        /// Unlike GetTextAsset, the key goes in the dynamic parameter and the language code is sent
        /// as given.
        /// </summary>
        public HttpRequest GetDynamicTextAsset(string dynamicKey, string languageCode, ResponseDelegate<string> callback, ErrorDelegate errorCallback) {
			var builder = HttpFactory.Create().SetPath("api/v1/asset/text")
				.AddURLParameter("dynamic", dynamicKey)
				.AddURLParameter("language", languageCode);

			return HttpConnection.Send(builder, BuildBodyStringResponseHandler(callback, errorCallback));
		}

        #endregion Text Asset


        #region Version
        
        /// <summary>
        /// The reply is not parsed: callback gets the raw body string.
        /// </summary>
        public HttpRequest GetVersion(string clientId, ResponseDelegate<string> callback, ErrorDelegate errorCallback) {
            var builder = HttpFactory.Create().SetPath("api/v1/version")
                .AddURLParameter("id", clientId);

            return HttpConnection.Send(builder, BuildBodyStringResponseHandler(callback, errorCallback));
        }

        #endregion Version


        #region Feedback

        /// <summary>
        /// Sends the feedback as the JSON body; the result is only whether the status was 200.
        /// </summary>
        public HttpRequest SendFeedback(TransferModel.User.UserFeedback feedback, ResponseDelegate<bool> callback, ErrorDelegate errorCallback) {
            var builder = HttpFactory.Create().SetPath("api/v1/feedback")
                .SetJsonBody(feedback);

            return HttpConnection.Send(builder, BuildSuccessResponseHandler(callback, errorCallback));
        }
        #endregion Feedback





        #region WORD API

        /// <summary>
        /// The three word methods send to conf.SERVER_ADDRESS_WORDS, not the main server. They pass
        /// the language code through Truncate(2) and send it as lan.
        /// </summary>
        public HttpRequest GetWordSyllables(string word, string languageCode,
          ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback) {
          var builder = HttpFactory.Create().SetURLRoot(conf.SERVER_ADDRESS_WORDS).SetPath("api/v1/words/syllables")
            .AddURLParameter("word", word).AddURLParameter("lan", languageCode.Truncate(2));

          return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
        }

        /// <summary>
        /// Same request shape as GetWordSyllables, but on the morpheme path; the reply is a JSON
        /// list of strings.
        /// </summary>
        public HttpRequest GetWordMorphemes(string word, string languageCode,
          ResponseDelegate<List<string>> callback, ErrorDelegate errorCallback) {
          var builder = HttpFactory.Create().SetURLRoot(conf.SERVER_ADDRESS_WORDS).SetPath("api/v1/words/morpheme")
            .AddURLParameter("word", word).AddURLParameter("lan", languageCode.Truncate(2));

          return HttpConnection.Send(builder, BuildJsonResponseHandler(callback, errorCallback));
        }

        /// <summary>
        /// The reply is not JSON: the raw body string goes straight to the WordLetterSounds
        /// constructor.
        /// </summary>
        public HttpRequest GetWordLetterSounds(string word, string languageCode, ResponseDelegate<Utilities.Text.WordLetterSounds> callback, ErrorDelegate errorCallback) {
          var builder = HttpFactory.Create().SetURLRoot(conf.SERVER_ADDRESS_WORDS).SetPath("api/v1/words/sounds")
            .AddURLParameter("word", word).AddURLParameter("lan", languageCode.Truncate(2));

          return HttpConnection.Send(builder, BuildResponseHandler(callback, r => new Utilities.Text.WordLetterSounds(r.GetBody()), errorCallback));
        }
        #endregion WORD API


        #region Response Helper

        /// <summary>
        /// The value is true only for status 200. Without an errorCallback a failure gives callback
        /// false with the status; with one, callback is skipped and HandleError runs.
        /// </summary>
        private Action<HttpResponse> BuildSuccessResponseHandler(ResponseDelegate<bool> callback, ErrorDelegate errorCallback = null) {
			return BuildResponseHandler(callback, r => r.GetResponseCode() == (int) HttpStatusCode.OK, errorCallback);
		}


		/// <summary>
		/// A clip that can't be used comes back as null from GetAudioClipSafe rather than as an
		/// exception.
		/// </summary>
		private Action<HttpResponse> BuildAudioClipResponseHandler(ResponseDelegate<AudioClip> callback, ErrorDelegate errorCallback) {
			return BuildResponseHandler(callback, r => GetAudioClipSafe(r), errorCallback);
		}

		/// <summary>
		/// Returns null for a non-200 reply, an empty body or a clip of zero length.
		/// </summary>
		private AudioClip GetAudioClipSafe(HttpResponse r) {
			if (r.GetResponseCode() != (int) HttpStatusCode.OK)
				return null;
			if (!r.HasBody())
				return null;

			var clip = DownloadHandlerAudioClip.GetContent(r.GetUnityWebRequest());

			// The name is everything after the last '/' of the URL, query included, for example
			// "audio?sessionid=5&stream=0".
			clip.name = r.GetUnityWebRequest().url.Split('/').Last();
			if (clip.length <= 0)
				return null;
			return clip;
		}

		/// <summary>
		/// Runs MapBookResponse in a worker thread with the BookInfo bound in, then reports through
		/// SendCallback.
		/// </summary>
		private Action<HttpResponse> BuildBookResponseHandler(TransferModel.Book.BookInfo bookInfo, ResponseDelegate<Books.Book> callback, ErrorDelegate errorCallback) {
			return BuildAsyncResponseHandler(callback, r => MapBookResponse(bookInfo, r), errorCallback);
		}

		/// <summary>
		/// Picks a book factory from the content type and returns null for any other reply.
		/// </summary>
		private Books.Book MapBookResponse(TransferModel.Book.BookInfo bookInfo, HttpResponse response) {
			var status = response.GetResponseCode();

			// A non-200 reply gives null here. SendCallback then routes it as an error because of
			// the status.
			if (status != (int) HttpStatusCode.OK) {
				Debug.LogWarningFormat("Invalid HTTP ResponseCode ({0}) received instead of Book file", status);
				return null;
			}

			var version = 0;
			int.TryParse(response.GetHeader("BookVersion"), out version);

			// Keeps only the media type: "application/zip; charset=x" splits at the first space to
			// "application/zip;", and TrimEnd removes the ';'.
			var contentType = response.GetContentType().Split(' ')[0].TrimEnd(';');
			switch (contentType) {
				case "application/octet-stream":
				case "application/zip":
				case "application/x-zip-compressed":
					return BookFactoryZip.Create(response.GetBodyBytes(), bookInfo);
				case "text/plain":
					return BookFactoryThin.Create(response.GetBody(), bookInfo);
				// An unknown type with a 200 status makes the success callback receive a null
				// book.
				default:
					Debug.LogWarningFormat("Book in unknown format received: \"{0}\"", contentType);
					break;
			}

			return null;
		}

		/// <summary>
		/// The raw body text is the value; nothing is parsed.
		/// </summary>
		private Action<HttpResponse> BuildBodyStringResponseHandler(ResponseDelegate<string> callback, ErrorDelegate errorCallback = null) {
			return BuildResponseHandler(callback, w => w.GetBody(), errorCallback);
		}

		/// <summary>
		/// The body bytes go to DRASATORUtils.SpriteFromBytes under the given sprite name.
		/// </summary>
		private Action<HttpResponse> BuildSpriteResponseHandler(string spriteName, ResponseDelegate<Sprite> callback, ErrorDelegate errorCallback = null) {
			return BuildBytesResponseHandler(callback, b => DRASATORUtils.SpriteFromBytes(b, spriteName), errorCallback);
		}

		/// <summary>
		/// Maps the raw body bytes instead of the HttpResponse, then follows the same path as
		/// BuildResponseHandler.
		/// </summary>
		private Action<HttpResponse> BuildBytesResponseHandler<T>(ResponseDelegate<T> callback, Func<byte[], T> mapper, ErrorDelegate errorCallback = null, Func<T, T> postProcess = null) {
			return BuildResponseHandler(callback, r => mapper(r.GetBodyBytes()), errorCallback, postProcess);
		}

        /// <summary>
        /// The body is parsed as a long id. If parsing fails, TryParse sets it to 0, so an empty or
        /// non-numeric body leaves identityObject.Id unchanged. Body "17" sets Id to 17, even when
        /// the status is not 200. callback runs only on 200; other statuses go to HandleError.
        /// </summary>
        private Action<HttpResponse> BuildIdentityResponseHandler<T>(T identityObject, ResponseDelegate<T> callback, ErrorDelegate errorCallback = null) where T : TransferModel.IIdentity {
		    return (r) => {
		        var status = r.GetResponseCode();
		        long id = -1;
		        long.TryParse(r.GetBody(), out id);
		        if (id > 0)
		            identityObject.Id = id;
		        if (status == (int) HttpStatusCode.OK) {
		            if (callback != null)
		                callback(identityObject, HttpStatusToServer(status));
		        }
		        else HandleError(r, errorCallback);
		    };
        }

		/// <summary>
		/// The most common handler: the body is parsed as JSON into T, then the optional
		/// postProcess runs.
		/// </summary>
		private Action<HttpResponse> BuildJsonResponseHandler<T>(ResponseDelegate<T> callback, ErrorDelegate errorCallback = null, Func<T, T> postProcess = null) {
			return BuildResponseHandler(callback, r => r.GetJsonBody<T>(), errorCallback, postProcess);
		}

		/// <summary>
		/// Mapping and post-processing run through RunInThread with the response as the argument.
		/// The continuation passes the result and the same response to SendCallback.
		/// </summary>
		private Action<HttpResponse> BuildAsyncResponseHandler<T>(ResponseDelegate<T> callback, Func<HttpResponse, T> mapper, ErrorDelegate errorCallback = null, Func<T, T> postProcess = null) {
			return r => context.GetMono().RunInThread(rr => ProcessResponse(rr, mapper, postProcess), r, t => 
				SendCallback(t, r, callback, errorCallback));
		}

		/// <summary>
		/// Catches mapping errors. A 200 reply that can't be mapped becomes a ResponseParsing error
		/// with the result type and body. On other statuses the exception is not logged, and
		/// HandleError reads the error from the body.
		/// </summary>
		private Action<HttpResponse> BuildResponseHandler<T>(ResponseDelegate<T> callback, Func<HttpResponse, T> mapper, ErrorDelegate errorCallback = null, Func<T, T> postProcess = null) {
			return r => {
				var t = default(T);
				TransferModel.Meta.RequestError parseError = null;
				try { t = ProcessResponse(r, mapper, postProcess); } 
				catch (Exception e) {
					if (r.GetResponseCode() == (int) HttpStatusCode.OK) {
						parseError = new TransferModel.Meta.RequestError() {
							Code = TransferModel.Meta.RequestError.ErrorType.ResponseParsing,
							Text = e.GetType().ToString(),
							Description = $"Failed to process response:\nResultType={typeof(T).ToString()}" +
							              $"\nBody=\"{r.GetBody()}\""
						};
						Debug.LogError(e.ToString());
						Debug.LogError(
						    $"{parseError.Text}\n{parseError.Description}");
					}
					// The callback gets default(T) for any mapping failure, whatever partial value
					// the mapper produced.
					SendCallback(default(T), r, callback, errorCallback, parseError);
					return;
				}
				SendCallback(t, r, callback, errorCallback);
			};
		}

		/// <summary>
		/// postProcess, when given, works on the mapped value; AttachSessionData is one such step.
		/// </summary>
		private T ProcessResponse<T>(HttpResponse response, Func<HttpResponse, T> mapper, Func<T, T> postProcess = null) {
			T mapped = mapper(response);
			T processed = postProcess == null ? mapped : postProcess(mapped);
			return processed;
		}

		/// <summary>
		/// Success means status 200 and no parse error. Otherwise, with no errorCallback, callback
		/// still runs with t and the status, and the global error callback is not reached.
		/// </summary>
		private void SendCallback<T>(T t, HttpResponse r, ResponseDelegate<T> callback, ErrorDelegate errorCallback, TransferModel.Meta.RequestError parseError = null) {
			if (r.GetResponseCode() == (int) HttpStatusCode.OK && parseError == null) {
				callback?.Invoke(t, HttpStatusToServer(r.GetResponseCode()));
			} else {
				if (errorCallback == null) {
					callback?.Invoke(t, HttpStatusToServer(r.GetResponseCode()));
				}
				else HandleError(r, errorCallback, parseError);
			}
		}

		/// <summary>
		/// Uses parseError if given. Otherwise it reads a RequestError from the body, and if the
		/// JSON fails to parse the error stays null and only a log line is written.
		/// </summary>
		private void HandleError(HttpResponse response, ErrorDelegate errorCallback, TransferModel.Meta.RequestError parseError = null) {
            var error = parseError;
            if (error == null) {
            	try {
					error = response.GetJsonBody<TransferModel.Meta.RequestError>();
					VerifyCode(error);
				} catch (JsonException e) {
                    Debug.LogFormat("Failed to parse RequestError for error response:\n{0}", e.ToString());
                }
			}
			var status = HttpStatusToServer(response.GetResponseCode());

			// The global callback runs when the call has no error callback, or when the code is 0
			// (no HTTP reply). In the second case both callbacks are called.
			if (globalErrorCallback != null) {
			    if (errorCallback == null || response.GetResponseCode() == 0)
			        globalErrorCallback(error, status);
			}

			errorCallback?.Invoke(error, status);
		}

		/// <summary>
		/// Upgrades a generic Unknown error whose text is "invalid_grant" to InvalidAuthentication;
		/// other errors stay as they are.
		/// </summary>
		private void VerifyCode(TransferModel.Meta.RequestError error) {
            if (error == null)
                return;
            if (error.Code == TransferModel.Meta.RequestError.ErrorType.Unknown)
            {
                if (error.Text == "invalid_grant")
                    error.Code = TransferModel.Meta.RequestError.ErrorType.InvalidAuthentication;
            }
		}

		/// <summary>
		/// A direct int-to-enum cast, so a code with no named member, such as 0, arrives as that
		/// number as an HttpStatusCode.
		/// </summary>
		private HttpStatusCode HttpStatusToServer(int httpResponseCode) {
		    try {
			    return (HttpStatusCode) httpResponseCode;
		    } catch (InvalidCastException e) {
			    return HttpStatusCode.InternalServerError;
		    }
		}

		/// <summary>
		/// A null result passes through unchanged. Otherwise every point of both scanpaths gets a
		/// Parent reference to data.
		/// </summary>
		private TransferModel.Session.SessionData AttachSessionData(TransferModel.Session.SessionData data) {
			if (data != null) {
				ConnectScanpath(data.RawScanpath, data);
				ConnectScanpath(data.CleanedScanpath, data);
			}
			
			return data;
		}

		/// <summary>
		/// The foreach needs a non-null list, so both scanpaths must be present on any non-null
		/// SessionData.
		/// </summary>
		private void ConnectScanpath(LinkedList<TransferModel.Session.SessionData.ScanpathPoint> scanpath,
			TransferModel.Session.SessionData source) {
			foreach (var point in scanpath) {
				point.Parent = source;
			}
		}

        /// <summary>
        /// Sends the request normally. CacheResponseHandler keeps a copy of the builder if the
        /// reply is not 200.
        /// </summary>
        private HttpRequest SendCacheSecured(HttpBuilder builder, Action<HttpResponse> callback) {
            return HttpConnection.Send(builder, 
                CacheResponseHandler(builder, callback));
        }

        /// <summary>
        /// Only a 200 reply changes the shared tuple. If the cache file isn't recorded yet, the URL
        /// is stored as a marker for CacheSessionAudioToFile to find; otherwise the recorded file
        /// is deleted. On other statuses the cached audio stays for a later retry.
        /// </summary>
        private Action<HttpResponse> RemoveCacheOnResponse(TransferModel.Basic.JsonTuple<long, string> cachePath, Action<HttpResponse> callback) {
            return r => {
                if (r.GetResponseCode() == (int) HttpStatusCode.OK) {
                    if (cachePath.Second == null)
                        cachePath.Second = r.GetUnityWebRequest().url;
                    else {
                        fileCache.DeleteCache(cachePath.Second);
                        Debug.Log($"Audio cache of session {cachePath.First} deleted.");
                    }
                }
                callback(r);
            };
        }

        /// <summary>
        /// Caching happens only when fileCache exists and the builder has a body, so body-less
        /// requests are never cached. The wrapped callback runs after the cache write in all cases.
        /// </summary>
        private Action<HttpResponse> CacheResponseHandler(HttpBuilder builder, Action<HttpResponse> callback) {
            return r => {
                if (r.GetResponseCode() != (int) HttpStatusCode.OK) {
                    if (fileCache != null && builder.HasBody())
                        fileCache.CacheThis(builder);
                }
                callback(r);
            };
        }

		#endregion Response Helper
		
        #region UPDATE
		
		/// <summary>
		/// An explicit interface implementation that doesn't use the shared helpers. It checks the
		/// UnityWebRequest result instead of the status code, and neither HandleError nor the
		/// global callback is involved.
		/// </summary>
		HttpRequest IServerAPI.GetHighlighting( ResponseDelegate<List<TransferModel.Highlighting.HighLightingSet>> callback)
        {
            var builder = HttpFactory.Create().SetPath("api/v1/Highlighting");

            return HttpConnection.Send(builder, (response) =>
            {
                var uwr = response.GetUnityWebRequest();
                if (uwr.result == UnityWebRequest.Result.Success)
                {
                    var highlightSets =response.GetJsonBody<List<TransferModel.Highlighting.HighLightingSet>>(null);
                    // A missing or empty list is treated like a failure and reported as null with
                    // the HTTP status.
                    if (highlightSets?.Count>0)
                    {
                        callback(highlightSets, (HttpStatusCode)uwr.responseCode);
                        return;
                    }
                }
                callback(null, (HttpStatusCode)uwr.responseCode);
                
            });
        }
        #endregion
        
	}
}
