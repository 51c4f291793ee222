// Stands in for the program's back end: the data the plain in-memory server holds. It starts from
// seed.json, keeps what the program sends by path, and answers from what it kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SytaRen.ServerStandIn {
    public class Store {
        /// <summary>
        /// Dates stay strings, so stored documents go back out exactly as they came in.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public JObject Seed { get; }

        /// <summary>
        /// Objects kept by path (lower case, without "api/v1/").
        /// </summary>
        public Dictionary<string, List<JObject>> Paths { get; } = new Dictionary<string, List<JObject>>();

        /// <summary>
        /// Uploaded sessions (the whole session data document) by id.
        /// </summary>
        public Dictionary<long, JObject> Sessions { get; } = new Dictionary<long, JObject>();

        /// <summary>
        /// Uploaded session audio (WAV bytes) by session id.
        /// </summary>
        public Dictionary<long, byte[]> Audio { get; } = new Dictionary<long, byte[]>();

        private long nextId = 1000;

        public Store(string seedFile) {
            Seed = (JObject) JsonConvert.DeserializeObject<JToken>(File.ReadAllText(seedFile), JsonSettings);
            foreach (var property in ((JObject) Seed["store"]).Properties())
                Paths[property.Name] = property.Value.Children<JObject>().ToList();
        }

        public long NewId() => nextId++;

        public List<JObject> Items(string path) {
            if (!Paths.TryGetValue(path, out var items))
                Paths[path] = items = new List<JObject>();
            return items;
        }

        /// <summary>
        /// Objects whose id the client leaves out of the JSON carry it in "info" or "user".
        /// </summary>
        public static JObject IdHolder(JObject item) {
            if (item["id"] != null)
                return item;
            if (item["info"] is JObject info)
                return info;
            if (item["user"] is JObject user && user["id"] != null)
                return user;
            return item;
        }

        public static long IdOf(JObject item) => (long?) IdHolder(item)["id"] ?? 0;

        /// <summary>
        /// An id of 0 or less gets a new one; an object with a known id replaces the one stored.
        /// </summary>
        public long Save(string path, JObject item) {
            var id = IdOf(item);
            if (id <= 0)
                IdHolder(item)["id"] = id = NewId();
            var items = Items(path);
            var index = items.FindIndex(i => IdOf(i) == id);
            if (index >= 0)
                items[index] = item;
            else
                items.Add(item);
            return id;
        }

        /// <summary>
        /// Keeps the objects that match every id parameter of the query ("ids", "userid",
        /// "institutionids", ...). A parameter whose fields an object lacks does not filter it.
        /// </summary>
        public IEnumerable<JObject> Query(IEnumerable<JObject> items, IQueryCollection query) {
            var filters = query
                .Where(q => q.Key.EndsWith("id", StringComparison.OrdinalIgnoreCase) || q.Key.EndsWith("ids", StringComparison.OrdinalIgnoreCase))
                .Select(q => (Key: q.Key.ToLowerInvariant(), Values: q.Value.ToString().Split(',').ToHashSet()))
                .ToList();
            return items.Where(item => filters.All(f => Matches(item, f.Key, f.Values)));
        }

        private static bool Matches(JObject item, string key, HashSet<string> values) {
            var name = key.EndsWith("ids") ? key[..^3] : key[..^2];
            var fields = name.Length == 0
                ? new[] { "id" }
                : new[] { name + "_id", name, name + "s" }.Concat(name == "institution" ? new[] { "inst_id", "inst" } : new string[0]);
            var present = fields.Select(f => item[f]).Where(t => t != null && t.Type != JTokenType.Null).ToList();
            if (name.Length == 0 && present.Count == 0)
                present.Add(IdHolder(item)["id"]);
            return present.Count == 0 || present.Any(t => Ids(t).Any(values.Contains));
        }

        /// <summary>
        /// The ids a field holds: a value, an object's id, or those of an array's items.
        /// </summary>
        public static IEnumerable<string> Ids(JToken token) {
            switch (token) {
                case JArray array:
                    return array.SelectMany(Ids);
                case JObject item:
                    return item["id"] == null ? Enumerable.Empty<string>() : Ids(item["id"]);
                case null:
                    return Enumerable.Empty<string>();
                default:
                    return token.Type == JTokenType.Null ? Enumerable.Empty<string>() : new[] { token.ToString() };
            }
        }
    }
}
