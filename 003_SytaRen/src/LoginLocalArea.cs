/*
 * A username and password login mode. It fills its labels from localization, and its button sends
 * the two field texts to ILoginManager.Login. OnSubmitPassword invokes the button's click, so
 * submitting from the password field and clicking take the same path.
 */
using SytaRen;
using SytaRen.Services;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class LoginLocalArea : MonoBehaviour, ILoginMode {

	[SerializeField]
	private DRASATORInputField inputUsername = null;
	[SerializeField]
	private DRASATORInputField inputPassword = null;
	[SerializeField]
	private Button buttonLogin = null;

	[Inject]
	public ILoginManager Login { private get; set; }

	void Start() {
		// The credentials are read at click time, not when Start runs.
		buttonLogin.onClick.AddListener(() => Login.Login(GetUsername(), GetPassword()));
		buttonLogin.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue("login.login");
		inputUsername.SetHeaderText(LanguageManager.Instance.GetTextValue("login.username"));
		inputPassword.SetHeaderText(LanguageManager.Instance.GetTextValue("login.password"));
	}

	void Update() {

	}

	public GameObject GameObject {
		get {
			return gameObject;
		}
	}

	public void Clear() {
		inputUsername.GetInputField().text = string.Empty;
		inputPassword.GetInputField().text = string.Empty;
	}

	public Selectable GetFirstSelectable() {
		return inputUsername.GetInputField();
	}

	public void OnSubmitPassword() {
		// Runs the listener added in Start. Before Start runs, nothing is registered and this does
		// nothing.
		buttonLogin.onClick.Invoke();
	}

	private string GetUsername() {
		return inputUsername.GetInputField().text;
	}

	private string GetPassword() {
		return inputPassword.GetInputField().text;
	}

}
