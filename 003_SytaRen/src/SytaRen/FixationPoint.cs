/*
 * Exposes a circle image, a label and a MarkdownTrigger on the same GameObject; the trigger is
 * looked up on first request and cached.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SytaRen
{
	public class FixationPoint : MonoBehaviour
	{

		[SerializeField]
		private Image circle = null;
		[SerializeField]
		private TMP_Text label = null;

		private MarkdownTrigger markdown = null;
		
		void Awake () {
			
		}

		// Use this for initialization
		void Start () {
			
		}
		
		// Update is called once per frame
		void Update () {
			
		}

		public MarkdownTrigger GetMarkdownTrigger()
		{
			// Looks again while none has been found, so a trigger added later is picked up.
			if (this.markdown == null)
			{
				this.markdown = GetComponent<MarkdownTrigger>();
			}

			return this.markdown;
		}

		public Image GetCircle()
		{
			return this.circle;
		}

		public TMP_Text GetLabel()
		{
			return this.label;
		}
	}
}
