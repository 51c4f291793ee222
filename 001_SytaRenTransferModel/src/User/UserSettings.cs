/*
 * Holds one user's settings at an institution: default reading options, consent answers and the
 * note-sharing level, with the whole User embedded. Its Id is not serialized; it reads and writes
 * the embedded user's Id, so identity and equality follow that user.
 */
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Planning;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.User
{
    public class UserSettings : IIdentity
    {
        /// <summary>
        /// Delegates to User, so setting Id here also changes the embedded user's Id; if User is
        /// set to null, both get and set throw.
        /// </summary>
        [JsonIgnore]
        public long Id
        {
            get
            {
                return User.Id;
            }

            set
            {
                User.Id = value;
            }
        }

        [JsonProperty(PropertyName = "inst")]
        public long InstitutionId { get; set; }

        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "reading")]
        public ReadingSettings DefaultReading { get; set; }

        [JsonProperty(PropertyName = "consent")]
        public List<ConsentOption> ConsentOptions { get; set; }

        [JsonProperty(PropertyName = "share_notes")]
        public SharingLevel SharingNotes { get; set; }

        public UserSettings()
        {
            // Created first so Id works on a new instance; its Id starts at -1 from the User
            // constructor.
            User = new User();

            InstitutionId = -1;

            // Default reading starts with the free start rule, no allowed help and no book
            // options, with the sets created so callers can add to them.
            DefaultReading = new ReadingSettings();
            DefaultReading.StartRule = ReadingSettings.FromRule.Free;
            DefaultReading.AllowedHelp = new HashSet<ReadingHelpType>();
            DefaultReading.BookOptions = new HashSet<long>();

            ConsentOptions = new List<ConsentOption>();
        }

        public class ConsentOption
        {
            [JsonProperty(PropertyName = "key")]
            public string ConsentKey { get; set; }

            [JsonProperty(PropertyName = "pos")]
            public bool IsPositive { get; set; }

            [JsonProperty(PropertyName = "text")]
            public string PresentedText { get; set; }
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            // Only the embedded users' ids are compared, so settings for one user at two
            // institutions are equal; the type check above means the cast cannot yield null.
            return Id == (obj as IIdentity).Id;
        }

        public override int GetHashCode()
        {
            // Hashes the full long Id, so any Id value yields a hash.
            return Id.GetHashCode();
        }
    }
}
