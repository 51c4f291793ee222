/*
 * Moves keyboard focus between UI selectables on Tab, Return or keypad Enter, going backwards when
 * Shift is held. It may also click the button it lands on.
 */
using SytaRen.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class NavigationHelper : MonoBehaviour {

    [SerializeField] private bool clickNextButton = true;

    private void Update() {
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
            bool forward = !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift);
            GameObject currentlySelected = EventSystem.current.currentSelectedGameObject;
            // Nothing happens without a selected object, or when that object has no Selectable.
            if (currentlySelected == null) return;
            Selectable currentSelectable = currentlySelected.GetComponent<Selectable>();
            if (IgnoresNavigation(currentSelectable)) {
                return;
            }
            Selectable nextSelectable = FindNextSelectable( currentSelectable, forward );

            if (nextSelectable == null) {
                return;
            }

            nextSelectable.Select();
            // The target button is clicked only when the source uses explicit navigation; for
            // example, Enter in a field wired explicitly to a submit button presses it.
            if (currentSelectable.navigation.mode == Navigation.Mode.Explicit && clickNextButton && nextSelectable.GetComponent<Button>() != null) {
                nextSelectable.GetComponent<Button>().onClick.Invoke();
            }
        }
    }

    private Selectable FindNextSelectable( Selectable sel, bool forward ) {
        // Forward tries right, then down; backward tries left, then up.
        Selectable nextSelectable = forward ? sel.FindSelectableOnRight() : sel.FindSelectableOnLeft();
        if (nextSelectable == null) {
            nextSelectable = forward ? sel.FindSelectableOnDown() : sel.FindSelectableOnUp();
        }
        return nextSelectable;
    }

    private bool IgnoresNavigation( Selectable sel) {
        if (sel == null) return true;
        TMP_InputField inputField = sel.GetComponent<TMP_InputField>();
        if (inputField != null) {
            // Multi-line input fields keep these keys, so focus never leaves them this way.
            return inputField.multiLine;
        }
        return false;
    }
}
