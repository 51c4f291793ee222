/*
 * Shows a student's reading profile for the selected institution: a summary of the default reading
 * settings, up to five shuffled book covers with a "+N" label for the rest, and an edit button.
 * SetUser only marks the panel dirty, and the next Update runs UpdateData. UpdateData clears the
 * panel and starts a loading task that fetches the institution's books and the user's settings,
 * then hands them to StudentProfileLoaded. Editing opens a reading-settings wizard. Its result is
 * shown at once, then the whole UserSettings object is saved.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Wizard;
using SytaRen.Services;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using TMPro;
using Zenject;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen {

    public partial class StudentProfilePanel : MonoBehaviour {

        [SerializeField] private TMP_Text labelHeader = null;
        [SerializeField] private TMP_Text labelDetails = null;
        [SerializeField] private Button btnEdit = null;
        [SerializeField] private TMP_Text labelEdit = null;
        [SerializeField] private TMP_Text labelExtra = null;

        [Inject] public EventManager    EventManager  { private get; set; }
        [Inject] public ILoginManager   Login         { private get; set; }
        [Inject] public IServerAPI      Server        { private get; set; }
        [Inject] public ReadingHelpFactory ReadingHelpFactory { private get; set; }
        [Inject] public LoadingTask.Factory TaskFactory { private get; set; }
        [Inject] public IToast Toast                  { private get; set; }

        private User                user        = null;
        private List<BookInfo>      books       = null;
        private UserSettings        settings    = null;
        /// <summary>
        /// Set by SetDirty and consumed in Update, so several SetUser or SetDirty calls in one
        /// frame cause only one reload.
        /// </summary>
        private bool                dirty       = false;

        private void Awake() {
          
        }

        private void Start() {
            labelHeader.SetText(LanguageManager.Instance.GetTextValue("student.sessions.profile"));
            labelEdit.SetText(LanguageManager.Instance.GetTextValue("main.edit"));
        }

        private void Update() {
            if(dirty) {
                dirty = false;
                UpdateData();
            }
        }
        #region PUBLIC_METHODS
        /// <summary>
        /// UpdateData and SetReadingSettings both call this first, so edit listeners and cover
        /// images don't pile up across rebuilds.
        /// </summary>
        public void Clear() {
            btnEdit.onClick.RemoveAllListeners();
            labelDetails.text = string.Empty;
            labelExtra.transform.ClearWhere((g) => g != labelExtra.gameObject);
            labelExtra.gameObject.SetActive(false);
            var siblings = labelExtra.transform.GetSiblings();
            siblings.ForEach(t => Destroy(t.gameObject));
        }

        public void SetUser(User user) {
            this.user = user;
            SetDirty();
        }

        public void SetDirty() {
            dirty = true;
        }
        #endregion
        #region PRIVATE_METHODS
        /// <summary>
        /// Requires books to be loaded, because Any throws on a null list.
        /// </summary>
        private bool IsUnknownBook(long id) => !books.Any(b => b.Id == id);
        private void UpdateData() {
            Clear();

            // A missing user is logged and nothing is fetched.
            if(user == null) {
                Debug.LogWarningFormat("No user set before fetching of data.");
                return;
            }

            // The institution is read once, so both jobs and their callbacks use the same id.
            var curInst = Login.SelectedInstitution;
            // Results are stored under the keys "books" and "settings". A failed settings request
            // is still marked as a success, with null settings, so the profile loads anyway. A
            // null settings object is the case SecureSettingsValid fills with defaults.
            var task = TaskFactory.Create("GuiStudent.ShowProfile")
                .AddJob(
                    "GetBookInfosForInstitutions",
                    t => t.Server.GetBookInfosForInstitutions(new long[] { curInst.Id },
                        (r, s) => t.MarkJobComplete("books", r, s),
                        (e, s) => t.MarkJobFailed())
                )
                .AddParallelJob(
                    "GetUserSettings",
                    (t, idx) => t.Server.GetUserSettings(user.Id, curInst.Id,
                        (r, s) => t.MarkJobComplete("settings", r, s, idx),
                        (e, s) => t.MarkJobSuccess<UserSettings>("settings", null, idx)
                    )
                )
                .SetOnComplete(StudentProfileLoaded);

            EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
        }

        /// <summary>
        /// Requires settings and books to be set. The wizard edits settings.DefaultReading for the
        /// institution's plan and reports to OnReadingSettingsCompleted or OnSettingsError.
        /// </summary>
        private void OnReadingSettingsClicked() {
            var plan = Login.SelectedInstitution.Plan;
            var readingSettingsController = new ReadingSettingsWizardController(
                plan,
                settings.DefaultReading,
                books,
                OnReadingSettingsCompleted,
                OnSettingsError
            );

            EventManager.TriggerEvent(EventManager.Event.OnShowWizard, this, readingSettingsController.GetWizardConfig());
        }

        private void OnSettingsError() {
            Toast.Show(LanguageManager.Instance.GetTextValue("error.reading.nobooks"));
        }

        /// <summary>
        /// The panel is rebuilt before saving, so the new summary and covers show even if the save
        /// then fails.
        /// </summary>
        private void OnReadingSettingsCompleted(ReadingSettings newReadingSettings) {
            settings.DefaultReading = newReadingSettings;
            SetReadingSettings(settings.DefaultReading, books, OnReadingSettingsClicked);
            OnUserSettingsCompleted(settings);
        }

        /// <summary>
        /// The parameter shadows the field. It is stored first because the save job reads
        /// this.settings when it runs.
        /// </summary>
        private void OnUserSettingsCompleted(UserSettings settings) {
            this.settings = settings;
            var task = TaskFactory.Create("GuiStudent.OnUserSettingsCompleted")
                .AddJob(
                    "SaveUserSettings",
                    t => t.Server.SaveUserSettings(this.settings,
                        (r, s) => t.MarkJobSuccess(),
                        (e, s) => t.MarkJobFailed()
                    )
                )
                .SetOnComplete((_, success) => {
                    // After a failed save the wizard stays open, so the settings can be saved again.
                    if (success) {
                        EventManager.TriggerEvent(EventManager.Event.OnBack);
                    }
                });

            EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
        }

        /// <summary>
        /// Fills the gaps so the panel can render. A missing settings object gets one for the
        /// current user, and a missing default reading is derived from a NextReadingBundle. A null
        /// or empty selection means all given books. Example: books 3 and 7 with an empty
        /// BookOptions give {3, 7}, and null books give an empty set.
        /// </summary>
        private void SecureSettingsValid(List<BookInfo> books) {
            if(settings == null) {
                settings = new UserSettings { User = this.user };
            }
            if(settings.DefaultReading == null) {
                settings.DefaultReading = new NextReadingBundle { UserId = this.user.Id, BookOptions = books }.GetReadingSettings();
            }
            if(settings.DefaultReading.BookOptions == null || settings.DefaultReading.BookOptions.IsEmpty()) {
                settings.DefaultReading.BookOptions = new HashSet<long>(books == null ? new List<long>() : books.Select(b => b.Id));
            }
        }

        private void SetReadingSettings(ReadingSettings settings, IEnumerable<BookInfo> books, System.Action onEditClicked) {
            Clear();

            btnEdit.onClick.AddListener(onEditClicked.Invoke);
            labelDetails.SetTextSafe(DRASATORUtils.GetReadingSettingsText(settings, books, ReadingHelpFactory.CreateAll()));

            var selectedBooks = LINQExtensions.Shuffle(books.Where(b => settings.BookOptions.Contains(b.Id))).ToList();

            // Exactly five selected books show five covers. Otherwise at most four are shown,
            // leaving room for the "+N" label. Example: 5 selected give 5 covers and no label, 7
            // give 4 covers and "+3", and 2 give 2 covers.
            int numBooks = (selectedBooks.Count == 5 ? 5 : Mathf.Min(selectedBooks.Count, 4));

            for(int i = 0; i < numBooks; ++i) {
                var cover = this.InstantiatePrefab<Image>("Instantiate/General/ImageShadow");
                // Covers sit next to labelExtra, where Clear finds them among its siblings and
                // destroys them.
                cover.transform.SetParent(labelExtra.transform.parent, false);

                Server.GetBookCover(selectedBooks[i].Id, (r, s) => OnCoverReceived(cover, r), null);
            }

            labelExtra.gameObject.SetActive(selectedBooks.Count > 5);

            if(selectedBooks.Count() > 5) {
                labelExtra.SetTextSafe(string.Format("+{0}", selectedBooks.Count - 4));
            }

            // Moved to the end after the covers are added, so the "+N" label follows them.
            labelExtra.transform.SetAsLastSibling();
        }

        /// <summary>
        /// A cover can be destroyed by a later Clear before its response arrives. The checks skip
        /// destroyed images and missing sprites; otherwise the sprite is set and faded in over
        /// 0.75.
        /// </summary>
        private void OnCoverReceived(Image img, Sprite spr) {
            if(img != null && !img.Equals(null) && spr != null) {
                img.SetSprite(spr);
                img.DOFadeImageIn(0.75f);
            }
        }
        #endregion
    }
}
