using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;

namespace SytaRen.Web
{
	/// <summary>
	/// Form data sent to register an account, serialized with Newtonsoft.Json.
	/// </summary>
	public class RegisterModel
	{
        /**
         * This property is used by teachers to create teacher accounts
         */
        public long? UserId { get; set; }

        /**
         * The username of the account
         */
		public string Username { get; set; }

        /**
         * The password of the account
         */
		public string Password { get; set; }

        /**
         * The full name of the account
         */
		public string FullName { get; set; }

        /**
         * The email of the account
         */
		public string Email { get; set; }

        /**
         * The institution of the account
         */
		public long InstitutionId { get; set; }

        /**
         * Is the account a teacher?
         */
        public bool IsTeacher { get; set; }

        /**
         * Is the account intended to be an admin?
         */
        public bool IsAdmin { get; set; }

        /**
         * Force the user to change their password
         */
        public bool ChangePassword { get; set; }

        /**
         * Returns whether the settings are valid for login and what not
         */
        public bool IsValid()
        {
            // Username needs at least 3 characters, Password at least 5 and FullName at least 1,
            // and InstitutionId must be 1 or more. A null string counts as empty and returns
            // false.
            return (Username?.Length ?? 0) >= 3 && (Password?.Length ?? 0) >= 5 && (FullName?.Length ?? 0) >= 1 && InstitutionId >= 1;
        }
	}
}
