/*
 * Holds the top cap, bottom cap and line images of a connector and lets callers swap or hide
 * either cap, resize the line and tint all three.
 */
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Extensions;

namespace SytaRen
{	
	public class ChainLine : MonoBehaviour
	{
		[SerializeField]
		private Image top = null, bottom = null, line = null;

		// Use this for initialization
		void Start () {
			
		}
		
		// Update is called once per frame
		void Update () {
			
		}

		public void SetTopImage(Sprite sprite)
		{
			this.top.SetSprite(sprite);
		}

		public void SetBottomImage(Sprite sprite)
		{
			this.bottom.SetSprite(sprite);
		}

		public void ToggleTopImage(bool isActive)
		{
			this.top.gameObject.SetActive(isActive);
		}

		public void ToggleBottomImage(bool isActive)
		{
			this.bottom.gameObject.SetActive(isActive);
		}

		/// <summary>
		/// Changes only the line's width; its current height is kept.
		/// </summary>
		public void SetLineWidth(int pixels)
		{
			this.line.rectTransform.sizeDelta = new Vector2
			(
				pixels,
				this.line.rectTransform.sizeDelta.y
			);
		}

		public void SetColor(Color color)
		{
			this.top.color = color;
			this.bottom.color = color;
			this.line.color = color;
		}

		
	}
}
