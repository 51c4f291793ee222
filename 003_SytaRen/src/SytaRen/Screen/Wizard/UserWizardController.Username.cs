namespace SytaRen.Screen.Wizard
{
    public partial class UserWizardController
    {
        /// <summary>
        /// Minimum username length the server accepts when registering (see RegisterModel.IsValid).
        /// </summary>
        private const int MIN_USERNAME_LENGTH = 3;

        /// <summary>
        /// A username is well-formed when it is long enough; only then is it worth asking the
        /// server whether it is free.
        /// </summary>
        private static bool IsUsernameWellformed(string username)
        {
            return username.Length >= MIN_USERNAME_LENGTH;
        }
    }
}
