/*
 * Unity panel that lets the user page through notes written by several users, one note at a time.
 * SetUsers must run before SetNotes, because SetNotes and GoToNoteIndex read curUser.Id. SetNotes
 * puts the current user's note at index 0, adding an empty one if needed. Only that note can be
 * edited, and edits are written back to notes[0]. GoToUserNext stores a user id that the next
 * SetNotes opens; otherwise SetNotes opens the first note that has text.
 */
using SytaRen;
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.User;
using SytaRen.Unity;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UserNoteArea : MonoBehaviour {
    
    [SerializeField]
    private TMP_InputField inputText = null;

    [SerializeField]
    private TMP_Text labelUser = null;

    [SerializeField]
    private Button btnLeft = null, btnRight = null;

    private IEnumerable<User> users;
    private User curUser = null;

    private int index = 0;
    private List<JsonTuple<long, string>> notes;

    private string curUserHeader = null;

    private static readonly float NOTE_AUTOSAVE_TIME = 4f;

    private void Start() {
        btnLeft.onClick.AddListener(new UnityEngine.Events.UnityAction(PreviousNote));
        btnRight.onClick.AddListener(new UnityEngine.Events.UnityAction(NextNote));

        // Writing to notes[0] is enough, because the field is interactable only while index 0, the
        // current user's note, is shown.
        this.inputText.onEndEdit.AddListener((string s) => notes[0].Second = s);
        // SecureComponent returns the InputDebounce on the input field; SubmitEvent below reads
        // the same component.
        this.inputText.SecureComponent<InputDebounce>().Delay = NOTE_AUTOSAVE_TIME;
    }

    private void Update() { }

    // ##########################################################################

    public TMP_InputField.SelectionEvent OnSelect {
        get { return inputText.onSelect; }
    }

    public InputDebounce.OnDebounceEvent SubmitEvent {
        get { return this.inputText.SecureComponent<InputDebounce>().OnDebounce; }
    }

    public void SetLocalization(string curUserHeader, string inputFieldPlaceholder) {
        this.curUserHeader = curUserHeader;
        inputText.SetPlaceholder(inputFieldPlaceholder);
    }

    public void SetUsers(User currentUser, IEnumerable<User> users) {
        this.curUser = currentUser;
        this.users = users;
        // Clears the field; the notes shown are replaced by the next SetNotes call.
        inputText.SetText(string.Empty);
    }

    public void SetNotes(Dictionary<long, string> userNotes) {
        notes = userNotes
            .Select(kv => new JsonTuple<long, string>(kv.Key, kv.Value))
            .OrderBy(t => t.First != curUser.Id)
            .ToList();

        if(!notes.Any(t => t.First == curUser.Id)) {
            notes.Insert(0, new JsonTuple<long, string>(curUser.Id, string.Empty));
        }

        // Example: after GoToUserNext(3), this SetNotes opens user 3's note and clears the pending
        // id so later calls fall back to the first note with text.
        if(userId.HasValue) {
            GoToUser(userId.Value);
            userId = null;
        } else {
            GoToNoteIndex(FirstIndexWithText());
        }
    }

    public void Show() {
        gameObject.SetActive(true);
    }

    public void Hide() {
        gameObject.SetActive(false);
    }

    public bool IsSelected() {
        return inputText.gameObject.IsSelected();
    }

    private long? userId = null;
    public void GoToUserNext(long userId) {
        this.userId = userId;
    }

    public void GoToUser(long userId) {
        // A negative index means no note belongs to that user; the error is logged and the current
        // view stays as it is.
        int noteIndex = notes.IndexOf(t => t.First == userId);

        UnityDebug.LogMethod(userId, noteIndex);

        if (noteIndex >= 0) {
            GoToNoteIndex(noteIndex);
        } else {
            Debug.LogErrorFormat("Unable to go to user (id = {0}) attention note.", userId);
        }
    }

    //*********************************************************************

    private int FirstIndexWithText() {
        for(int i = 0; i < notes.Count; i++) {
            if(!string.IsNullOrEmpty(GetNote(i).Second)) {
                return i;
            }
        }

        // If no note has text, the current user's note at index 0 is shown.
        return 0;
    }

    private void PreviousNote() {
        if (CanGoToPrevious()) {
            GoToNoteIndex(index - 1);
        }
    }

    private void NextNote() {
        if(CanGoToNext()) {
            GoToNoteIndex(index + 1);
        }
    }

    private void GoToNoteIndex(int index) {
        this.index = index;

        btnLeft.gameObject.SetActive(CanGoToPrevious());
        btnRight.gameObject.SetActive(CanGoToNext());

        // For another user's note, users.First throws InvalidOperationException if that user's id
        // is not in the list given to SetUsers.
        if (GetNote(index).First == curUser.Id) {
            labelUser.SetText(curUserHeader);
        } else {
            long userId = GetNote(index).First;
            string name = users.First(u => u.Id == userId).FullName;
            labelUser.SetText(name);
        }

        this.inputText.SetText(GetNote(index).Second);
        // Example: for notes [current user: "", user 3: "hi"], index 1 shows "hi" read-only, with
        // the left button visible and the right one hidden.
        this.inputText.interactable = index == 0;
    }

    private bool CanGoToPrevious() {
        return index > 0;
    }

    private bool CanGoToNext() {
        return index < notes.Count - 1;
    }

    private JsonTuple<long, string> GetNote(int index) {
        return notes[index];
    }
}
