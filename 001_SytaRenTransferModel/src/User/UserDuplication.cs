/*
 * Records a user duplicated into a new user id, with a map of session ids tied to that
 * duplication.
 */
using System.Collections.Generic;

namespace SytaRen.TransferModel.User
{
    public class UserDuplication
    {
        public long OriginalUserId { get; set; }

        public long DuplicatedUserId { get; set; }

        public Dictionary<long, long> DuplicatedSessions { get; set; }
    }
}
