// Stands in for the program's back end (token, api/v1/... and the words service): a plain
// in-memory server. It stores what the program sends and answers from what it stored, starting
// from seed.json; it computes nothing the program does not need.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JWT.Algorithms;
using JWT.Builder;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SytaRen.ServerStandIn {
    public static class BackEnd {
        /// <summary>
        /// Paths answered without a bearer token (the client calls them before login).
        /// </summary>
        private static readonly HashSet<string> OPEN = new HashSet<string> { "connect/token", "version", "log/error", "asset/text" };

        /// <summary>
        /// Generic paths the client reads as one object rather than a list.
        /// </summary>
        private static readonly HashSet<string> SINGLE = new HashSet<string> { "user/settings", "plannedreading/chain", "report" };

        /// <summary>
        /// The password-change notice, as the model numbers UserNotice.
        /// </summary>
        private const int CHANGE_PASSWORD = 3;

        /// <summary>
        /// The refusal of a taken username, as the model numbers RequestError.ErrorType.
        /// </summary>
        private const int INVALID_USER = 1;

        private record Reply(int Status, string ContentType, byte[] Body);

        public static void Main(string[] args) {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
            using var server = Start(url);
            Console.WriteLine($"Server stand-in listening on {url} (Ctrl+C stops it)");
            server.WaitForShutdown();
        }

        /// <summary>
        /// Starts the server on the URL, holding seed.json from beside the assembly unless another
        /// seed file is given. Dispose (or StopAsync) the result to stop it; app.Services holds
        /// the Store.
        /// </summary>
        public static WebApplication Start(string url, string seedFile = null) {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(url);
            // Session audio can be long: no body size limit.
            builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
            builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var store = new Store(seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            app.Run(context => Serve(context, store));
            app.Start();
            return app;
        }

        private static async Task Serve(HttpContext context, Store store) {
            var request = context.Request;
            // The words root is <root>/words; both roots then carry api/v1.
            var path = request.Path.Value.Trim('/').ToLowerInvariant();
            if (path.StartsWith("words/"))
                path = path[6..];
            if (path.StartsWith("api/v1/"))
                path = path[7..];
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            var text = form == null ? await new StreamReader(request.Body).ReadToEndAsync() : null;
            Reply reply;
            lock (store) {
                reply = Handle(store, request.Method, path, request.Query, form, text, request.Headers.Authorization.ToString());
            }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            await context.Response.Body.WriteAsync(reply.Body);
        }

        private static Reply Handle(Store store, string method, string path, IQueryCollection query, IFormCollection form, string text, string authorization) {
            var secret = (string) store.Seed["client"]["secret"];
            long caller = 0;
            if (!OPEN.Contains(path) && (caller = Caller(authorization, secret)) <= 0)
                return Error(401, "invalid_token", "A valid bearer token is needed.");

            JToken body = null;
            if (!string.IsNullOrEmpty(text)) {
                try {
                    body = JsonConvert.DeserializeObject<JToken>(text, Store.JsonSettings);
                } catch (JsonException) {
                    body = text;
                }
            }
            long Long(string key) => long.TryParse(query[key], out var value) ? value : 0;
            JObject Info(long id) => store.Sessions.TryGetValue(id, out var data) ? (JObject) data["info"] : null;
            var sessionId = path.StartsWith("session/info/") ? Long("sessionid") : 0;

            switch (method, path) {
                case ("POST", "connect/token"):
                    return Token(store, form);
                case ("GET", "version"):
                    return Text((string) store.Seed["version"]);
                case ("GET", "asset/text"): {
                    var key = query.ContainsKey("dynamic") ? query["dynamic"].ToString() : query["key"].ToString();
                    var asset = store.Seed["texts"]?[key];
                    return asset == null ? Error(404, "not_found", $"No text '{key}'.") : Text((string) asset);
                }
                case ("GET", "plannedreading/next"):
                    return Json(NextReading(store, Long("userid"), Long("institutionid")));
                case ("GET", "plannedreading") when query.ContainsKey("userid"):
                    return Json(new JArray(store.Items("plannedreading").Where(r => (long?) r["inst_id"] == Long("institutionid") && IsFor(store, r, Long("userid")))));

                case ("GET", "institution/consent"):
                    return Json(store.Seed["consents"]?[query["id"].ToString()] ?? new JArray());
                case ("GET", "account/validate"):
                    return Json(new JObject { ["result"] = User(store, query["username"]) == null });
                case ("POST", "account/register"): {
                    var institution = store.Items("user").SelectMany(u => u["inst"].Children<JObject>()).FirstOrDefault(i => (string) i["id"] == form?["InstitutionId"].ToString());
                    if (institution == null)
                        return Error(404, "not_found", "No such institution.");
                    if (User(store, form["Username"]) != null)
                        return Error(409, "invalid_user", "The username is taken.", INVALID_USER);
                    var user = new JObject {
                        ["id"] = 0, ["source"] = 0, ["source_key"] = null, ["creation_time"] = DateTimeOffset.UtcNow.ToString("o"),
                        ["inst"] = new JArray(institution), ["instgroups"] = new JArray(), ["consent"] = new JArray(),
                        ["auth_inst"] = new JArray(), ["notices"] = new JArray(), ["plan"] = institution["plan"],
                    };
                    Apply(store, user, form);
                    return Json(store.Save("user", user));
                }
                case ("POST", "account/update"): {
                    var user = store.Items("user").FirstOrDefault(u => (string) u["id"] == form?["UserId"].ToString());
                    if (user == null)
                        return Error(404, "not_found", "No such user.");
                    Apply(store, user, form);
                    return Json(user);
                }
                case ("GET", "user/stats"):
                    return Json(new JArray(UserStats(store, query)));
                case ("POST", "user/settings") when body is JObject settings: {
                    // Login reads the consents from the user, so those the settings give go there too.
                    var user = store.Items("user").FirstOrDefault(u => Store.IdOf(u) == Store.IdOf(settings));
                    if (user != null)
                        user["consent"] = new JArray(settings["consent"].Where(c => (bool?) c["pos"] == true).Select(c => c["key"]));
                    return Json(store.Save(path, settings));
                }

                case ("POST", "session/data"): {
                    if (body is not JObject data || data["info"] is not JObject info)
                        return Error(400, "invalid_request", "A session needs its info.");
                    var id = store.NewId();
                    info["id"] = id;
                    // Processed at once (the model's SessionProcessed.Success).
                    info["ready"] = 1;
                    store.Sessions[id] = data;
                    return Json(id);
                }
                case ("GET", "session/data"): {
                    if (!store.Sessions.TryGetValue(Long("id"), out var data))
                        return Error(404, "not_found", "No such session.");
                    var copy = (JObject) data.DeepClone();
                    // The client can't build the abstract attentions it would get back.
                    copy["atts"] = new JObject();
                    if (query["raw"] != "1")
                        copy["scanpath_raw"] = new JArray();
                    return Json(copy);
                }
                case ("GET", "session/info"): {
                    var allowHidden = query["allowhidden"] == "1" || string.Equals(query["allowhidden"], "true", StringComparison.OrdinalIgnoreCase);
                    var infos = store.Query(store.Sessions.Values.Select(d => (JObject) d["info"]), query);
                    return Json(new JArray(infos.Where(i => allowHidden || (bool?) i["hidden"] != true)));
                }
                case ("GET", "session/info/ready"):
                    return Json(new JArray(query["ids"].ToString().Split(',').Select(i => long.TryParse(i, out var id) ? id : 0).Where(store.Sessions.ContainsKey)));
                case ("POST", "session/info"): {
                    var info = body is JObject posted ? Info(Store.IdOf(posted)) : null;
                    if (info == null)
                        return Error(404, "not_found", "No such session.");
                    foreach (var name in new[] { "hidden", "notes", "misread", "corrected", "is_seen" })
                        if (body[name] != null)
                            info[name] = body[name];
                    return Json(info["id"]);
                }
                case ("POST", "session/info/survey"): {
                    // An answer resent from the offline cache names its session only in the parameter.
                    var answer = body as JObject;
                    var id = (long?) answer?["session_id"] > 0 ? (long) answer["session_id"] : Long("sessionid");
                    if (answer == null || !store.Sessions.TryGetValue(id, out var data))
                        return Error(404, "not_found", "No such session.");
                    answer["session_id"] = id;
                    if (data["survey"] is not JArray survey)
                        data["survey"] = survey = new JArray();
                    survey.Add(answer);
                    return Text(string.Empty);
                }
                case ("POST", "session/info/note"):
                case ("POST", "session/info/seen"):
                case ("POST", "session/info/corrected"): {
                    var info = Info(sessionId);
                    if (info == null)
                        return Error(404, "not_found", "No such session.");
                    if (path.EndsWith("seen"))
                        info["is_seen"] = true;
                    else if (path.EndsWith("corrected"))
                        info["corrected"] = body;
                    else {
                        if (info["notes"] is not JObject notes)
                            info["notes"] = notes = new JObject();
                        notes[caller.ToString()] = body;
                    }
                    return Text(string.Empty);
                }
                case ("POST", "session/info/misread"): {
                    if (body is not JObject misread || !store.Sessions.TryGetValue((long?) misread["session"] ?? 0, out var data))
                        return Error(404, "not_found", "No such session.");
                    var info = (JObject) data["info"];
                    if (info["misread"] is not JObject words)
                        info["misread"] = words = new JObject();
                    var index = (int) misread["word"];
                    if ((bool) misread["misread"])
                        words[index.ToString()] = data.SelectTokens("layout.pages.*.words[*]").FirstOrDefault(w => (int?) w["index"] == index)?["word"] ?? string.Empty;
                    else
                        words.Remove(index.ToString());
                    return Text(string.Empty);
                }

                case ("POST", "file/audio"): {
                    var info = Info(Long("sessionid"));
                    var file = form?.Files.FirstOrDefault();
                    if (info == null || file == null)
                        return Error(404, "not_found", "No such session or no file.");
                    using (var bytes = new MemoryStream()) {
                        file.CopyTo(bytes);
                        store.Audio[Long("sessionid")] = bytes.ToArray();
                    }
                    info["has_audio"] = true;
                    info["audio_format"] = Path.GetExtension(file.FileName);
                    return Text(string.Empty);
                }
                case ("GET", "file/audio"):
                    return store.Audio.TryGetValue(Long("sessionid"), out var audio)
                        ? new Reply(200, "audio/wav", audio)
                        : Error(404, "not_found", "No audio for that session.");
                case ("GET", "file/book/content"): {
                    var book = Book(store, Long("id"));
                    return book == null ? Error(404, "not_found", "No such book.") : Text((string) book["content"]);
                }
                case ("GET", "file/book/cover"): {
                    var book = Book(store, Long("bookid"));
                    return book == null ? Error(404, "not_found", "No such book.") : new Reply(200, "image/png", Convert.FromBase64String((string) book["cover"]));
                }

                case ("GET", "words/syllables"):
                    return Json(new JArray(Words.Syllables(query["word"])));
                case ("GET", "words/morpheme"):
                    return Json(new JArray(Words.Morphemes(query["word"], store.Seed["suffixes"]?[query["lan"].ToString()]?.Values<string>() ?? Enumerable.Empty<string>())));
                case ("GET", "words/sounds"):
                    return Text(Words.Sounds(query["word"]));

                case ("GET", _): {
                    if (path.StartsWith("file/"))
                        return Error(404, "not_found", "No such file.");
                    var items = store.Query(store.Items(path), query).ToList();
                    if (SINGLE.Contains(path))
                        return items.Count > 0 ? Json(items[0]) : Error(404, "not_found", "Nothing stored there.");
                    return Json(new JArray(items));
                }
                case ("POST", _):
                case ("PUT", _): {
                    if (body is not JObject item) {
                        item = form != null
                            ? new JObject(form.Keys.Select(k => new JProperty(k, form[k].ToString())))
                            : new JObject { ["value"] = body };
                        foreach (var parameter in query)
                            item[parameter.Key] = parameter.Value.ToString();
                    }
                    return Json(store.Save(path, item));
                }
                default:
                    return Error(405, "invalid_request", "Method not allowed.");
            }
        }

        /// <summary>
        /// Password grant: the client's id, secret and scope, and a user name and password of the
        /// seed. Refusals are OAuth error bodies with 400, as the client reads them.
        /// </summary>
        private static Reply Token(Store store, IFormCollection form) {
            var client = store.Seed["client"];
            if (form == null || form["grant_type"] != "password")
                return Error(400, "unsupported_grant_type", "Only the password grant is served.");
            if (form["client_id"] != (string) client["id"] || form["client_secret"] != (string) client["secret"])
                return Error(400, "invalid_client", "Unknown client.");
            if (form["scope"] != (string) client["scope"])
                return Error(400, "invalid_scope", "Unknown scope.");
            var user = User(store, form["username"]);
            if (user == null || (string) store.Seed["passwords"][(string) user["username"]] != form["password"])
                return Error(400, "invalid_grant", "invalid_username_or_password");
            var token = JwtBuilder.Create()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret((string) client["secret"])
                .AddClaim("id", Store.IdOf(user))
                .Encode();
            return Json(new JObject { ["access_token"] = token, ["expires_in"] = 31536000, ["token_type"] = "Bearer" });
        }

        /// <summary>
        /// The user that holds the username, compared without case, or null.
        /// </summary>
        private static JObject User(Store store, string username) =>
            store.Items("user").FirstOrDefault(u => string.Equals((string) u["username"], username, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The user id of a bearer token this server signed, or 0.
        /// </summary>
        private static long Caller(string authorization, string secret) {
            if (!authorization.StartsWith("Bearer "))
                return 0;
            try {
                var claims = JwtBuilder.Create()
                    .WithAlgorithm(new HMACSHA256Algorithm())
                    .WithSecret(secret)
                    .MustVerifySignature()
                    .Decode<Dictionary<string, object>>(authorization[7..]);
                return Convert.ToInt64(claims["id"]);
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>
        /// The account form onto a user: the fields it fills in (an empty one leaves the value), its
        /// password, and the password-change notice, held while ChangePassword is True.
        /// </summary>
        private static void Apply(Store store, JObject user, IFormCollection form) {
            var passwords = (JObject) store.Seed["passwords"];
            var password = (string) passwords[(string) user["username"] ?? string.Empty];
            foreach (var (field, name) in new[] { ("Username", "username"), ("FullName", "full_name"), ("Email", "e-mail") })
                if (!string.IsNullOrEmpty(form[field]))
                    user[name] = form[field].ToString();
            if (bool.TryParse(form["IsTeacher"], out var teacher))
                user["teacher"] = teacher;
            if (!string.IsNullOrEmpty(form["Password"]))
                password = form["Password"];
            passwords[(string) user["username"]] = password;
            var notices = new JArray(user["notices"].Where(n => (int?) n["first"] != CHANGE_PASSWORD));
            if (bool.TryParse(form["ChangePassword"], out var change) && change)
                notices.Add(new JObject { ["first"] = CHANGE_PASSWORD, ["second"] = null });
            user["notices"] = notices;
        }

        /// <summary>
        /// A UserStats for each pupil the query names (instid: of that institution, teacherid: of
        /// the teacher's institutions, ids: those): the user, whether it is shown (as last set
        /// through user/visible) and its last stored session. The statistics are not computed, so
        /// the model's defaults stand.
        /// </summary>
        private static IEnumerable<JObject> UserStats(Store store, IQueryCollection query) {
            var institutions = query.ContainsKey("teacherid")
                ? Store.Ids(store.Items("user").FirstOrDefault(u => (string) u["id"] == query["teacherid"])?["inst"]).ToHashSet()
                : query.ContainsKey("instid") ? new HashSet<string> { query["instid"] } : null;
            var ids = query.ContainsKey("ids") ? query["ids"].ToString().Split(',').ToHashSet() : null;
            return store.Items("user")
                .Where(u => (bool?) u["teacher"] != true && (institutions == null || Store.Ids(u["inst"]).Any(institutions.Contains)) && (ids == null || ids.Contains((string) u["id"])))
                .Select(user => {
                    var id = Store.IdOf(user);
                    var last = store.Sessions.Values.Select(d => d["info"]).Where(i => (long?) i["user_id"] == id).OrderBy(i => (DateTimeOffset?) i["start_time"]).LastOrDefault();
                    var visible = store.Items("user/visible").LastOrDefault(v => (string) v["userid"] == id.ToString());
                    return new JObject {
                        ["user"] = user, ["visible"] = visible?["value"] ?? true,
                        ["last_session"] = last?["start_time"], ["last_session_id"] = last?["id"],
                    };
                });
        }

        private static bool Has(JToken list, long id) => Store.Ids(list).Contains(id.ToString());

        /// <summary>
        /// A planned reading is for the pupil it names, and for the members of its reading group.
        /// </summary>
        private static bool IsFor(Store store, JObject reading, long userId) =>
            Has(reading["users"], userId) || store.Items("readinggroup").Any(g => (long?) g["id"] == (long?) reading["group"] && Has(g["members"], userId));

        /// <summary>
        /// The pupil's settings, the first open planned reading that targets the pupil and that
        /// the pupil has not completed, its books (else those of the settings, else all), and the
        /// last page reached in each book not yet finished.
        /// </summary>
        private static JObject NextReading(Store store, long userId, long institutionId) {
            var settings = store.Items("user/settings").FirstOrDefault(s => (long?) s.SelectToken("user.id") == userId && (long?) s["inst"] == institutionId);
            var sessions = store.Sessions.Values.Select(d => d["info"])
                .Where(i => (long?) i["user_id"] == userId && (long?) i["inst_id"] == institutionId)
                .OrderBy(i => (long) i["id"]).ToList();
            var reading = store.Items("plannedreading").FirstOrDefault(r =>
                (bool?) r["hidden"] != true && (long?) r["inst_id"] == institutionId && !Has(r["excluded"], userId)
                && IsFor(store, r, userId)
                && !sessions.Any(i => (long?) i["reading_id"] == (long?) r["id"] && (bool?) i["complete"] == true));
            var options = reading?.SelectToken("settings.book_options") as JArray ?? settings?.SelectToken("reading.book_options") as JArray;
            var books = store.Items("book").Where(b => options == null || options.Count == 0 || Has(options, Store.IdOf(b)));
            var progress = new JObject();
            foreach (var info in sessions) {
                var book = info["book_id"].ToString();
                if ((bool?) info["complete"] == true)
                    progress.Remove(book);
                else
                    progress[book] = info["last_page"];
            }
            return new JObject {
                ["user_id"] = userId, ["inst_id"] = institutionId, ["user_settings"] = settings, ["reading"] = reading,
                ["books"] = new JArray(books), ["progress"] = progress,
            };
        }

        private static JToken Book(Store store, long id) => store.Seed["books"].FirstOrDefault(b => (long) b["id"] == id);

        private static Reply Json(JToken token) => new Reply(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(token.ToString(Formatting.None)));

        private static Reply Text(string text) => new Reply(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

        private static Reply Error(int status, string error, string description, int code = 0) =>
            new Reply(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JObject { ["code"] = code, ["error"] = error, ["error_description"] = description }.ToString(Formatting.None)));
    }
}
