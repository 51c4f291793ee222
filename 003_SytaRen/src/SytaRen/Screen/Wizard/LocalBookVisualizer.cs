/*
 * Runs a standalone scene that browses book files from the local root folder through its own
 * wizard. Start subscribes to the back event, hides the book view and initializes the wizard with
 * this component's config. OnWizardConfigured wires up the path hint, the reload button and the
 * book selector, then loads the books at once. Choosing a book opens it in guiBook in browse mode,
 * back hides it again, and the complete button quits the application. The books field holds the
 * most recent scan, and every selection is looked up in it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRen.Books;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen.Wizard {
public class LocalBookVisualizer : MonoBehaviour, IWizardController {
    /// <summary>
    /// Injected by Zenject; Start uses it, so injection has to be finished before Start runs.
    /// </summary>
    [Inject] public EventManager EventManager {private get; set; }
    
    [SerializeField] private GuiWizard wizard = null;
    [SerializeField] private GuiBook guiBook = null;

    private IEnumerable<Book> books = null;
    private GuiWizBookSelector bs = null;

    private void Awake() {
        Application.targetFrameRate = 60;
    }

    void Start() {
        EventManager.SubscribeTo(global::EventManager.Event.OnBack, OnBookBackClicked);
        guiBook.Hide(true);
        wizard.Initialize(GetWizardConfig());
    }

    
    private void Update() {
        
    }

    public GuiWizard.Config GetWizardConfig(){
        var cfg = new GuiWizard.Config(this);
        
        cfg.CompleteButtonText = "Quit";
        cfg.HeaderText = "Local Book Visualizer";

        var t = cfg.AddTab("BookPicker");
        t.AddComponent("path", GuiWizard.WizComponentType.Hint);
        t.AddComponent("reset", GuiWizard.WizComponentType.Button);
        t.AddComponent("books", GuiWizard.WizComponentType.BookSelector);
        
        return cfg;
    }

    public void OnWizardConfigured(GuiWizard wizard) {
        wizard.GetWizardComponent<TMP_Text>("path").SetText(FileUtils.GetRootFolder());

        var reset = wizard.GetWizardComponent<Button>("reset");
        reset.onClick.AddListener(OnResetClicked);
        reset.GetComponentInChildren<TMP_Text>().SetText("Reload book files");
        
        bs = wizard.GetWizardComponent<GuiWizBookSelector>("books");
        // Loads the books immediately so the selector is filled before the reload button is ever
        // pressed.
        OnResetClicked();
    }

    public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard) {
        return null;
    }

    public bool OnWizardCompleted(GuiWizard wizard) {
        Application.Quit();
        return true;
    }

    private void OnResetClicked() {
        // Each reload rescans the disk and replaces books, so later selections resolve against the
        // newest scan.
        books = GetBooks();
        bs.SetBooks(books.Select(b => b.Info), null, OnBookSelected);
    }
    
    private List<Book> GetBooks() {
        List<Book> ret = new List<Book>();
        
        var root = FileUtils.GetRootFolder();
        // Only top-level files in the root whose extension ends with .ejrbook or .zip are loaded,
        // and each file is read fully into memory.
        var fPaths = Directory.GetFiles(root).Where(p => Path.GetExtension(p).EndsWithAny(".ejrbook", ".zip"));
        ret.AddRange(fPaths.Select(p => new DrasatorBook(File.ReadAllBytes(p), null, true)));
     
        // A subfolder counts as an unpacked book only if it directly contains meta.json; folders
        // nested deeper are not searched.
        ret.AddRange(from dPath in Directory.GetDirectories(root) 
			where File.Exists(Path.Combine(dPath, "meta.json")) 
			select new DrasatorFolderBook(dPath, null));
        
        return ret;
    }

    private void OnBookSelected(BookInfo bookInfo) {
        // Books are matched by title, so when two share a title the first in load order opens;
        // First throws if no loaded book has that title.
        var book = books.First(b => b.Title == bookInfo.Metadata.Title);
        
        // Opens at page 0 in browse mode with no layout and no planned reading, and the book
        // itself resolves its images.
        var args = new GuiBook.BookStartArgs {
            BookInfo = bookInfo,
            BookLayout = null,
            Book = book,
            ImageResolver = book,
            DisplayMode = GuiBook.DisplayMode.Browse,
            PlannedReadingId = null,
            StartPage = 0,
        };

        // Allows only font and text-format help, starts at page 0 and sets no end rule.
        args.ReadingSettings = new TransferModel.Planning.ReadingSettings {
            AllowedHelp = new HashSet<TransferModel.Planning.ReadingHelpType> { 
                TransferModel.Planning.ReadingHelpType.Font, TransferModel.Planning.ReadingHelpType.TextFormat,  
            },
            Font = "Quicksand",
            EndRule = TransferModel.Planning.ReadingSettings.TerminationRule.None,
            EndValue = null,
            StartRule = TransferModel.Planning.ReadingSettings.FromRule.Page,
            StartValue = 0,
        };
        
        guiBook.Initialize(args);
        guiBook.Show(true, true);
    }

    private void OnBookBackClicked() {
        guiBook.Hide(true);
    }
}

}
