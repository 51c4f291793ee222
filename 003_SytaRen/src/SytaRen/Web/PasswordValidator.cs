/*
 * Checks a password against configurable length and character-class rules and returns every rule
 * it breaks, or a single OK when none fail. The two-argument Validate runs the one-argument check
 * first, then adds a match failure at the front of that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.Web
{
    public class PasswordValidator
    {
        public bool RequireDigit { get; set; }
        public int MinimumLength { get; set; }
        public int MaximumLength { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        public bool RequireNonAlphanumeric { get; set; }

        /// <summary>
        /// These codes are collected in a list, and OK appears only when no other code would be
        /// present.
        /// </summary>
        public enum ValidationResult
        {
            OK = 0,
            RequireDigit = 1,
            MinimumLength = 2,
            MaximumLength = 3,
            RequireLowercase = 4,
            RequireUppercase = 5,
            RequireNonAlphanumeric = 6,
            RequireMatch = 7
        }

        /// <summary>
        /// By default only the 6 to 100 length bounds apply, and every character-class check is
        /// off.
        /// </summary>
        public static PasswordValidator GetDefault()
        {
            return new PasswordValidator()
            {
                RequireDigit = false,
                MinimumLength = 6,
                MaximumLength = 100,
                RequireLowercase = false,
                RequireUppercase = false,
                RequireNonAlphanumeric = false
            };
        }

        public List<ValidationResult> Validate(string password, string repeatPassword)
        {
            List<ValidationResult> results = Validate(password);
            // On a mismatch, RequireMatch goes first and OK is dropped, so with defaults "abcdef"
            // against "abcdeg" yields just [RequireMatch].
            if (password != repeatPassword)
            {
                results.Insert(0, ValidationResult.RequireMatch);
                results.Remove(ValidationResult.OK);
            }

            return results;
        }

        public List<ValidationResult> Validate(string password)
        {
            List<ValidationResult> results = new List<ValidationResult>();
            // A null password reports only MinimumLength and skips every other check.
            if (password == null)
            {
                results.Add(ValidationResult.MinimumLength);
                return results;
            }

            if (password.Length < MinimumLength) results.Add(ValidationResult.MinimumLength);

            if (password.Length > MaximumLength) results.Add(ValidationResult.MaximumLength);

            if (RequireDigit && !password.Any(Char.IsDigit)) results.Add(ValidationResult.RequireDigit);

            if (RequireLowercase && !password.Any(Char.IsLower)) results.Add(ValidationResult.RequireLowercase);

            if (RequireUppercase && !password.Any(Char.IsUpper)) results.Add(ValidationResult.RequireUppercase);

            // An empty string fails this check when it is enabled, because All is true when there
            // are no characters.
            if (RequireNonAlphanumeric && password.All(Char.IsLetterOrDigit))
                results.Add(ValidationResult.RequireNonAlphanumeric);

            // OK is added only when no rule failed.
            if (results.Count == 0) results.Add(ValidationResult.OK);

            return results;
        }
    }
}
