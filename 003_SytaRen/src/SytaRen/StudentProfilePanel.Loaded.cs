using System.Collections.Generic;
using SytaRen.Loading;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.User;

namespace SytaRen {

    public partial class StudentProfilePanel {

        /// <summary>
        /// Shows the default reading settings once the institution's books and the user's settings
        /// have arrived. Missing settings are filled in from the books first.
        /// </summary>
        private void StudentProfileLoaded(LoadingCarry carry, bool success) {
            // Nothing is shown when the books could not be loaded, or when the panel was destroyed
            // while loading.
            if(!success || this == null) {
                return;
            }

            books = carry.GetValue<List<BookInfo>>("books");
            settings = carry.GetValue<UserSettings>("settings");

            SecureSettingsValid(books);
            SetReadingSettings(settings.DefaultReading, books, OnReadingSettingsClicked);
        }
    }
}
