using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace SytaRen
{
	/// <summary>
	/// A header text paired with an input field, which callers read directly.
	/// </summary>
	public class DRASATORInputField : MonoBehaviour
	{
		[SerializeField]
		private TMP_Text header = null;
		[SerializeField]
		private TMP_InputField inputField = null;

		// Use this for initialization
		void Start () {
			
		}
		
		// Update is called once per frame
		void Update () {
			
		}

		/// <summary>
		/// Sets only the header; the input field's own text stays as it is.
		/// </summary>
		public void SetHeaderText(string text)
		{
			this.header.text = text;
		}

		public TMP_InputField GetInputField()
		{
			return this.inputField;
		}
	}
}
