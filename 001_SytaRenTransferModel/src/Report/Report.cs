/*
 * Stores a report as JSON: header info, a global block of components, a per-key map of further
 * component blocks, and a counter for component ids. The report's Id is read from and written to
 * Info.Id. New component ids come from GetNewComponentId, which bumps the counter. After
 * deserialization, a counter of zero is rebuilt from the largest global component id, so new ids
 * continue past existing ones.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Extensions;
using System.Runtime.Serialization;

namespace SytaRen.TransferModel.Report
{
    public class Report : IIdentity
    {
        public class DataContent
        {
            [JsonProperty(PropertyName = "components")]
            public List<ComponentData> Components { get; set; }

            /// <summary>
            /// JsonIgnore keeps this derived count out of the JSON. It reads Components directly,
            /// so Components must not be null.
            /// </summary>
            [JsonIgnore]
            public int Count => Components.Count;

            public DataContent()
            {
                Components = new List<ComponentData>();
            }
        }

        public class ComponentData
        {
            /// <summary>
            /// The JSON name is "global_index" and the values are handed out by
            /// Report.GetNewComponentId.
            /// </summary>
            [JsonProperty(PropertyName = "global_index")]
            public int Id { get; set; }
            [JsonProperty(PropertyName = "comp_type")]
            public ReportComponentType ComponentType { get; set; }
            [JsonProperty(PropertyName = "hidden")]
            public bool? Hidden { get; set; }
            /// <summary>
            /// It is typed as object, so with default Newtonsoft settings a deserialized config
            /// arrives as a JSON token rather than a specific config class.
            /// </summary>
            [JsonProperty(PropertyName = "component_config")]
            public object ComponentConfig { get; set; }
            [JsonProperty(PropertyName = "element_data")]
            public Dictionary<string, object> ElementData { get; set; }
            [JsonProperty(PropertyName = "element_hidden")]
            public Dictionary<string, bool> ElementHidden { get; set; }

            public ComponentData()
            {
                ElementData = new Dictionary<string, object>();
                ElementHidden = new Dictionary<string, bool>();
            }
        }

        /// <summary>
        /// Forwards to Info and is skipped in JSON because the "info" object already carries the
        /// id. Reading or writing it throws if Info is null.
        /// </summary>
        [JsonIgnore]
        public long Id
        {
            get => Info.Id;
            set => Info.Id = value;
        }
        [JsonProperty(PropertyName = "info")]
        public ReportInfo Info { get; set; }
        [JsonProperty(PropertyName = "global_data")]
        public DataContent GlobalData { get; set; }
        [JsonProperty(PropertyName = "user_data")]
        public Dictionary<long, DataContent> UserData { get; set; }
        [JsonProperty(PropertyName = "comp_id_count")]
        public int CompIdCount { get; set; }

        /// <summary>
        /// GlobalData is left null here. OnDeserialized and any other caller must allow for that.
        /// </summary>
        public Report()
        {
            Info = new ReportInfo();
            UserData = new Dictionary<long, DataContent>();
            CompIdCount = 0;
        }

        /// <summary>
        /// this() runs first, and then Info is replaced by one with id 0 and a reading-group basis.
        /// </summary>
        public Report(long groupId, params long[] plannedReadingIds) : this()
        {
            Info = new ReportInfo(0, groupId, plannedReadingIds);
        }

        /// <summary>
        /// Same pattern as the group constructor, but it builds a user and time-span basis instead.
        /// The dates are cut to midnight inside ReportInfo.
        /// </summary>
        public Report(DateTimeOffset dateStart, DateTimeOffset dateEnd, params long[] userIds)
            :this()
        {
            Info = new ReportInfo(0, dateStart, dateEnd, userIds);
        }

        /// <summary>
        /// Newtonsoft calls this after it fills the object. It only acts when the stored counter is
        /// 0, so a saved comp_id_count is kept. Example: global ids 3, 7, 5 with no counter give
        /// CompIdCount 7, so the next new id is 8. Components in UserData are not scanned.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            if(GlobalData != null && GlobalData.Count > 0 && CompIdCount == 0)
            {
                CompIdCount = GlobalData.Components.Max(c => c.Id);
            }
        }

        public bool HasId()
        {
            // Only a positive Id counts, so the 0 set by the constructors and negative values both
            // return false.
            return Id > 0;
        }

        public int GetNewComponentId()
        {
            // Pre-increments and stores the counter. From 7 it returns 8 and leaves 8 behind, so
            // ids start at 1 on a fresh report.
            int nextId = CompIdCount + 1;
            CompIdCount = nextId;
            return nextId;
        }

        public override bool Equals(object obj) => this.IdentityEquals(obj);

        /// <summary>
        /// Hashes the full long Id, so any Id value yields a hash.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
    }
}
