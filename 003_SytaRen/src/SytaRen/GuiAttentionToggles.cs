/*
 * Builds a list of attention-type filter toggles: a global "all" row, then one row per pattern,
 * registered with the ToggleGroup as its global and slave toggles. Any slave change reported by
 * the group triggers OnAttentionPatternChange on the injected EventManager unless a bulk change
 * has muted it. GetToggledPatterns reads which pattern rows are on. Awake is guarded and also
 * called from ClearAll, so SetAttentions works before Unity has woken the component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using EventManagerClass = EventManager;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;

namespace SytaRen
{
	
	public class GuiAttentionToggles : MonoBehaviour
	{
		[SerializeField]
		private GuiAttentionToggleRow togglePrefab = null;

		private Dictionary<long, GuiAttentionToggleRow> dict;
		private GuiAttentionToggleRow global;
		private ToggleGroup toggleGroup = null;

		private bool muteToggle = false, isAwake = false;

		[Inject]
		public EventManagerClass EventManager { private get; set; }

		[Inject]
		public MarkdownTrigger.Factory MarkdownFactory { private get; set; }

		void Awake()
		{
			if (!this.isAwake)
			{
				this.toggleGroup = this.SecureComponent<ToggleGroup>();
				// Maps the changed Toggle back to its row by matching GameObjects.
				this.toggleGroup.OnSlaveToggleChanged.AddListener((t, b) => this.OnAttentionToggled(this.dict.First(kv => kv.Value.gameObject == t.gameObject).Value, b));
				this.dict = new Dictionary<long, GuiAttentionToggleRow>();
				this.isAwake = true;
			}
		}
		
		// Update is called once per frame
		void Update () {
		}

		public void SetAttentions(IEnumerable<long> patterns)
		{
			this.ClearAll();

			this.global = GameObject.Instantiate(this.togglePrefab);
			this.global.transform.SetParent(this.transform, false);
			this.toggleGroup.SetGlobalToggle(this.global.GetComponent<Toggle>());

			this.global.SetText(LanguageManager.Instance.GetTextValue("main.all"));
			this.global.SetIcons("toggle_on", "toggle_off");

			foreach (var pattern in patterns)
			{
				GuiAttentionToggleRow att = GameObject.Instantiate(this.togglePrefab);
				att.transform.SetParent(this.transform, false);

				att.SetText(SessionUtils.GetAttentionTypeLocalizedName(pattern));
				att.SetIcons(SessionUtils.GetAttentionIconKey(pattern));

				// The help text key is per pattern, e.g. pattern 3 uses help.replay.attention3.
				this.MarkdownFactory.Create(att.gameObject).TextAssetKey = "help.replay.attention" + pattern;

				// Adding the same pattern twice throws, since Dictionary.Add rejects duplicate
				// keys.
				this.dict.Add(pattern, att);

				this.toggleGroup.AddSlaveToggle(att.GetComponent<Toggle>());
			}
		}

		public List<long> GetToggledPatterns()
		{
			// Only pattern rows count; the global row is never in dict.
			return this.dict.Where(kv => kv.Value.isOn).Select(kv => kv.Key).ToList();
		}

		public void ToggleAttention(long att, bool value)
		{
			// Throws when the pattern was not added by the last SetAttentions.
			this.dict.First(kv => kv.Key.Equals(att)).Value.isOn = value;
		}

		public void ToggleOnly(IEnumerable<long> atts)
		{
			// Muting lets every row change without each one reporting, and a single change event
			// follows.
			this.muteToggle = true;
			this.dict.ForEach(kv => kv.Value.isOn = atts.Any(o => kv.Key.Equals(o)));
			this.muteToggle = false;

			this.OnAttentionToggled(null, true);
		}


		public void ToggleAll(bool value)
		{
			this.global.isOn = value;
			this.OnAttentionToggled(null, true);
		}
		
		private void OnAttentionToggled(GuiAttentionToggleRow toggle, bool value)
		{
			if (!this.muteToggle)
			{
				this.EventManager.TriggerEvent(EventManagerClass.Event.OnAttentionPatternChange);
			}
		}

		private void ClearAll()
		{
			this.Awake();

			this.transform.Clear();
			this.dict.Clear();
			this.toggleGroup.ClearSlaveToggles();
		}
	}
}
