/*
 * Shows the logged-in user's name and institutions in a footer, and lets the user switch the
 * selected institution or ask to edit the user or the institution. OnEnable reads the current user
 * from the injected login manager each time the footer is enabled and refreshes the labels, so the
 * footer shows whoever is logged in when it appears. Start wires the two edit buttons and the
 * dropdown. A choice in the dropdown is written back to Login.SelectedInstitution through the
 * option's tag.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SytaRen.TransferModel.Customer;
using System.Linq;
using SytaRen.TransferModel.User;
using SytaRen.Services;
using Zenject;
using SytaRen.Extensions;

namespace SytaRen {

    public class GuiTeacherFooter : MonoBehaviour {
        [SerializeField] TMP_Text labelFooter = null;
        [SerializeField] TMP_Text labelFooterRight = null;
        [SerializeField] TMP_Dropdown ddInsts = null;
        [SerializeField] Button btnEditUser = null;
        [SerializeField] Button btnEditInst = null;

        [Inject]
        public EventManager EventManager { private get; set; }

        [Inject]
        public ILoginManager Login { private get; set; }

        private User user;

        // Use this for initialization
        void Start() {
            btnEditUser.onClick.AddListener(OnEditUserClicked);
            btnEditUser.GetComponentInChildren<TMP_Text>().SetTextSafe(string.Empty);

            btnEditInst.onClick.AddListener(OnEditInstClicked);
            btnEditInst.GetComponentInChildren<TMP_Text>().SetTextSafe(string.Empty);

            ddInsts.onValueChanged.AddListener(OnInstChanged);
        }

        // Update is called once per frame
        void Update() {
        }

        void OnEnable() {
            user = Login.CurrentUser;
            if (user != null) {
                labelFooter.text = user.FullName;
                UpdateUserInsts(user);
            }
            // Hidden when nobody is logged in or the user has no institutions, so the
            // edit-institution event can only be raised when institutions exist.
            btnEditInst.gameObject.SetActive(user != null && user.Institutions.Count > 0);
        }

        private void UpdateUserInsts(User user) {
            // Exactly one of the right label and the dropdown is visible: the label for 0 or 1
            // institutions, the dropdown for 2 or more (for example, 3 institutions fill the
            // dropdown sorted by name).
            labelFooterRight.gameObject.SetActive(user.Institutions.Count <= 1);
            ddInsts.gameObject.SetActive(user.Institutions.Count > 1);
            switch (user.Institutions.Count) {
                case 0:
                    labelFooterRight.text = string.Empty;
                    break;
                case 1:
                    labelFooterRight.text = user.Institutions.First().Name;
                    break;
                default:
                    ddInsts.SetOptions(user.Institutions.OrderBy(i => i.Name), i => i.Name);
                    // Preselects the option whose tag matches the login manager's selected
                    // institution, so the dropdown shows the current choice rather than the first
                    // option.
                    ddInsts.SetValueByTag(Login.SelectedInstitution);
                    break;
            }
        }

        private void OnInstChanged(int index) {
            // Each option carries its Institution as a tag set in UpdateUserInsts, so the chosen
            // option's tag becomes the login's selected institution.
            Login.SelectedInstitution = ddInsts.GetTag<Institution>();
        }

        private void OnEditUserClicked() {
            // Sends the user captured in OnEnable, not a fresh read from the login manager.
            EventManager.TriggerEvent(global::EventManager.Event.OnEditTeacher, this, user);
        }

        private void OnEditInstClicked() {
            EventManager.TriggerEvent(global::EventManager.Event.OnEditInstitution, this, Login.SelectedInstitution.Id);
        }
    }
}
