/*
 * Holds a report's header fields and the basis it is built from. The basis is either a reading
 * group (group id, title, reading ids) or a user set over a date span (user ids, start and end
 * day). Each parameterised constructor fills one basis and leaves the other null. The object also
 * carries optional template id, title, description and a list of included users, and it compares
 * by identity with a hash taken from Id.
 */
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.User;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Report
{
    public class ReportInfo : IIdentity
    {
        /// <summary>
        /// ReadingIds starts empty, so the group constructor can AddRange into it directly.
        /// </summary>
        public class ReadingGroupBasis
        {
            [JsonProperty(PropertyName = "group_id")]
            public long ReadingGroupId { get; set; }
            [JsonProperty(PropertyName = "group_title")]
            public string ReadingGroupTitle { get; set; }
            [JsonProperty(PropertyName = "reading_ids")]
            public List<long> ReadingIds { get; set; }

            public ReadingGroupBasis()
            {
                ReadingIds = new List<long>();
            }
        }

        public class UsersBasis
        {
            [JsonProperty(PropertyName = "user_ids")]
            public List<long> UserIds { get; set; }
            [JsonProperty(PropertyName = "date_start")]
            public DateTimeOffset DateStart { get; set; }
            [JsonProperty(PropertyName = "date_end")]
            public DateTimeOffset DateEnd { get; set; }

            /// <summary>
            /// UserIds starts empty, so the span constructor can AddRange into it. The dates are
            /// left at their default values until set.
            /// </summary>
            public UsersBasis()
            {
                UserIds = new List<long>();
            }
        }

        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }
        [JsonProperty(PropertyName = "inst_id")]
        public long InstitutionId { get; set; }
        [JsonProperty(PropertyName = "creator_id")]
        public long CreatorId { get; set; }
        [JsonProperty(PropertyName = "creation_time")]
        public DateTimeOffset CreationTime { get; set; }
        [JsonProperty(PropertyName = "hidden")]
        public bool Hidden { get; set; }
        [JsonProperty(PropertyName = "basis_reading")]
        public ReadingGroupBasis BasisGroup { get; set; }
        [JsonProperty(PropertyName = "basis_timespan")]
        public UsersBasis BasisUsers { get; set; }
        [JsonProperty(PropertyName = "template_id")]
        public long? ReportTemplateId { get; set; }
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "desc")]
        public string Description { get; set; }
        [JsonProperty(PropertyName = "users")]
        public List<User.User> InclUsers { get; set; }

        /// <summary>
        /// Both bases start null, so an info made this way or read from JSON may have neither.
        /// Description starts as an empty string rather than null, while Title stays null.
        /// </summary>
        public ReportInfo()
        {
            BasisGroup =null;
            BasisUsers=null;
            InclUsers = new List<User.User>();
            Description = string.Empty;
        }

        public ReportInfo(long id, long groupId, params long[] plannedReadingIds) : this()
        {
            Id = id;
            BasisGroup = new ReadingGroupBasis
            {
                ReadingGroupId = groupId
            };
            // A params array is only null when a caller passes null explicitly; calling with no
            // ids gives an empty array. Example: ReportInfo(0, 12, 4, 9) leaves ReadingIds as [4,
            // 9].
            if( plannedReadingIds!=null)
                BasisGroup.ReadingIds.AddRange(plannedReadingIds);
        }

        public ReportInfo(long id, DateTimeOffset dateStart, DateTimeOffset dateEnd, params long[] userIds)
            : this()
        {
            Id = id;
            // DateTimeOffset.Date keeps only the calendar day at midnight and returns a DateTime
            // with no offset. Converting that back to DateTimeOffset applies the machine's local
            // offset, so an input of 17:45 at +02:00 becomes midnight of the same day at local
            // offset. DateEnd is cut the same way, which drops the time within the end day.
            BasisUsers = new UsersBasis
            {
                DateStart = dateStart.Date,
                DateEnd = dateEnd.Date
            };
            if( userIds!=null)
                BasisUsers.UserIds.AddRange(userIds);
        }

        public override bool Equals(object obj) => this.IdentityEquals(obj);

        /// <summary>
        /// Hashes the full long Id, so any Id value yields a hash.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
    }
}
