/*
 * Shows one resolved attention as an icon button, with an optional count badge and hide button.
 * SetAttention maps the attention's type id to a texture name through SessionUtils. SetTexture
 * then loads the default or disabled variant of that texture, depending on the active flag, and
 * sizes the RectTransform and LayoutElement to the sprite. Clicking the hide button raises
 * OnAttentionHide through the injected EventManager with this component and its attention.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Zenject;
using SytaRen.AttentionPatterns;
using SytaRen.Extensions;
using EventManagerClass = EventManager;

namespace SytaRen
{
	[ResourcePath("Instantiate/General/Attention")]
	public class GuiAttention : MonoBehaviour
	{

		[SerializeField]
		private Image icon = null;
		[SerializeField]
		private Button hideButton = null;
		[SerializeField]
		private TMP_Text countLabel = null;

		private Button button;
		private string textureName;
		private ResolvedAttention attention = null;

		private bool active = true, hidable = false;

		[Inject]
		public EventManagerClass EventManager { private get; set; }

		void Awake ()
		{
			button = GetComponent<Button>();
		}

		// Use this for initialization
		void Start ()
		{
			this.onHideClick.AddListener(() => this.EventManager.TriggerEvent(EventManagerClass.Event.OnAttentionHide, this, this.GetAttention()));
		}
		
		// Update is called once per frame
		void Update () {
		}

		/// <summary>
		/// Uses the Button cached in Awake, so this is null until Awake has run.
		/// </summary>
		public Button.ButtonClickedEvent onClick
		{
			get
			{
				return this.button.onClick;
			}
		}

		public void SetAttention(ResolvedAttention att)
		{
			this.attention = att;
			this.SetAttentionPattern(att.Attention.TypeId);
		}

		public void SetAttentionPattern(long pattern)
		{
			this.textureName = SessionUtils.GetAttentionIconKey(pattern);
			this.SetTexture();
		}

		public ResolvedAttention GetAttention()
		{
			return this.attention;
		}

		public void Show()
		{
			this.gameObject.SetActive(true);
		}

		public void Hide()
		{
			this.gameObject.SetActive(false);
		}

		public bool IsShowing()
		{
			return this.gameObject.activeSelf;
		}

		public void SetActive(bool active)
		{
			this.active = active;
			this.SetTexture();
		}

		public bool IsActive()
		{
			return active;
		}

		public void ToggleButton(bool enabled)
		{
			this.button.enabled = enabled;
		}

		public void SetPreferredSize(float width, float height)
		{
			var layoutElement = this.SecureComponent<LayoutElement>();
			layoutElement.preferredWidth = width;
			layoutElement.preferredHeight = height;
		}

		private Button.ButtonClickedEvent onHideClick
		{
			get
			{
				this.Awake();
				return this.hideButton.onClick;
			}
		}

		public void SetHidable(bool isHidable)
		{
			this.hidable = isHidable;
		}

		public void SetNumber(int number)
		{
			// The count text shows only above zero, but its parent badge is always activated; e.g.
			// 0 shows an empty badge.
			this.countLabel.gameObject.SetActive(number > 0);
			this.countLabel.transform.parent.gameObject.SetActive(true);
			this.countLabel.text = number.ToString();
		}

		public void OnHover(bool isHover)
		{
			// The hide button follows hover only after SetHidable(true); otherwise its state is
			// left as it is.
			if (this.hidable)
			{
				this.hideButton.gameObject.SetActive(isHover);
			}
		}

		private void SetTexture()
		{
			// E.g. an active attention with texture name T loads Sprites/T_small_default, an
			// inactive one Sprites/T_small_disabled.
			var key = (IsActive() ? "_small_default" : "_small_disabled");
			var path = "Sprites/" + textureName + key;
			var sprite = Resources.Load<Sprite>(path);

			if (sprite != null)
			{
				this.icon.SetSprite(sprite);

				var rect = this.GetComponent<RectTransform>();
				rect.sizeDelta = sprite.rect.size;
				this.SetPreferredSize(rect.sizeDelta.x, rect.sizeDelta.y);
			}
			else
			{
				// A missing sprite only logs a warning and keeps the previous sprite and size.
				Debug.LogWarningFormat("No sprite with name \"{0}\" for image={1}", path, icon.gameObject.name);
			}
		}
	}
}
