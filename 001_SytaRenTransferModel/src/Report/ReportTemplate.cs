/*
 * Describes a report template as JSON: id, optional creator and institution, title and title key,
 * a hidden flag, an ordered list of component types and default component content. There is no
 * constructor, so Components and DefaultContent stay null unless they are assigned or present in
 * the JSON.
 */
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Report
{
    public class ReportTemplate : IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }
        /// <summary>
        /// Both ids here are nullable, unlike on ReportInfo, so a template may have no creator or
        /// institution. Null values are written as JSON null.
        /// </summary>
        [JsonProperty(PropertyName = "creator_id")]
        public long? CreatorId { get; set; }
        [JsonProperty(PropertyName = "creation_time")]
        public DateTimeOffset CreationTime { get; set; }
        [JsonProperty(PropertyName = "inst_id")]
        public long? InstitutionId { get; set; }
        [JsonProperty(PropertyName = "title")]
        public String Title { get; set; }
        [JsonProperty(PropertyName = "title_key")]
        public String TitleKey { get; set; }
        [JsonProperty(PropertyName = "hidden")]
        public bool Hidden { get; set; }
        [JsonProperty(PropertyName = "components")]
        public List<ReportComponentType> Components { get; set; }
        /// <summary>
        /// It reuses Report's component container, so default content has the same shape as a
        /// report's global data.
        /// </summary>
        [JsonProperty(PropertyName ="default_content")]
        public Report.DataContent DefaultContent { get; set; }

        /// <summary>
        /// Equality goes through IdentityEquals, matching the other identity types.
        /// </summary>
        public override bool Equals(object obj) => this.IdentityEquals(obj);

        /// <summary>
        /// Identity-based, from the full long Id.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
    }
}
