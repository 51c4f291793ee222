/*
 * Builds a wizard form automatically from a model object's public properties that have both a
 * getter and a setter, and moves values between those properties and the form's components by
 * reflection. GetWizardConfig picks a component kind for each property type and builds a key from
 * the model's type name and the property name. OnWizardConfigured and OnWizardCompleted walk that
 * same stored config and find each property again from the last segment of its key.
 * GetWizardConfig must run before the other two, because they read the config field it fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SytaRen.Extensions;
using JetBrains.Annotations;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Screen.Wizard
{
	public class ReflectionWizardController : IWizardController
	{
		/// <summary>
		/// Lookup is by exact Type, so a property of type int? or IList&lt;...&gt; matches no entry
		/// and gets no component.
		/// </summary>
		private static readonly IDictionary<Type, GuiWizard.WizComponentType> typeMappings = GetTypeMappings();
		private object model;

		/// <summary>
		/// Filled by GetWizardConfig and reused by both later callbacks, so they see exactly the
		/// keys that were generated.
		/// </summary>
		private GuiWizard.Config config = null;
		
		/// <summary>
		/// IgnoreCase lets the lower-cased key segment find the property again, e.g. "showhints"
		/// resolves to ShowHints.
		/// </summary>
		private static BindingFlags PropertyBindingFlags = BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance;

		/// <summary>
		/// A simple wizard controller for simple single layer dialogs
		/// All discovered properties with a wizard supported type are container in a tab
		/// All UI components are discovered via reflection as well (CompKey is wizard.[typename].[propertyname]
		/// Only one tab supported, only automatically discoverd properties supported
		/// </summary>
		/// <param name="model"></param>
		public ReflectionWizardController(object model)
		{
			this.model = model;
		}

		public object GetModel()
		{
			return model;
		}

		public GuiWizard.Config GetWizardConfig()
		{
			config = new GuiWizard.Config(this);
            
			GuiWizard.WizardTab wizardTab = NewTab(config);

			var properties = model.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite);
			foreach (var propertyInfo in properties)
			{
				// Enums are checked before the dictionary because one Type entry cannot cover
				// every enum type; a property matching neither rule stays null and is skipped.
				GuiWizard.WizComponentType? componentType = null;
				if (propertyInfo.PropertyType.IsEnum)
				{
					componentType = GuiWizard.WizComponentType.Dropdown;
				}
				else if(typeMappings.ContainsKey(propertyInfo.PropertyType))
				{
					componentType = typeMappings[propertyInfo.PropertyType];
				}

				if (componentType.HasValue)
				{
					// For a model class Settings with property ShowHints this gives
					// "wizard.settings.showhints" and the label key
					// "wizard.settings.showhints.label"; each property adds a Header followed by
					// its editor.
					var compKey = $"wizard.{model.GetType().Name.ToLower()}.{propertyInfo.Name.ToLower()}";
					var compLabelKey = $"{compKey}.label";
					wizardTab.AddComponent(compLabelKey, GuiWizard.WizComponentType.Header);
					wizardTab.AddComponent(compKey, componentType.Value);
				}
			}

			return config;
		}

		private GuiWizard.WizardTab NewTab(GuiWizard.Config config)
		{
			// The tab key is numbered by the tabs already present, so the first tab of an empty
			// config is "tab0".
			return config.AddTab($"tab{config.Tabs.Count}");
		}

		public void OnWizardConfigured(GuiWizard wizard)
		{
			var comps = config.Tabs.SelectMany(t => t.Components.SelectMany(l => l));
			foreach (GuiWizard.SimpleComponent comp in comps)
			{
				switch (comp.Type)
				{
					case GuiWizard.WizComponentType.Header:
						// The label key serves as both the component key and the text key.
						wizard.SetComponentText(comp.Key, comp.Key);
						break;
					case GuiWizard.WizComponentType.Toggle:
						// GetPropertyValue casts the boxed value exactly, which matches because
						// typeMappings gave Toggle only to bool, Spinner only to int, and so on.
						wizard.GetWizardComponent<Toggle>(comp.Key).isOn =
							GetPropertyValue<bool>(comp.Key);
						break;
					case GuiWizard.WizComponentType.Spinner:
						wizard.GetWizardComponent<Spinner>(comp.Key).Value = GetPropertyValue<int>(comp.Key);
						break;
					case GuiWizard.WizComponentType.Input:
						wizard.GetWizardComponent<TMPro.TMP_InputField>(comp.Key)
							.SetText(GetPropertyValue<string>(comp.Key));
						break;
					case GuiWizard.WizComponentType.BookSelector:
						wizard.GetWizardComponent<GuiWizBookSelector>(comp.Key)
							.SetBooks(GetPropertyValue<List<TransferModel.Book.BookInfo>>(comp.Key));
						break;
					case GuiWizard.WizComponentType.DateSelector:
						wizard.GetWizardComponent<DateSelector>(comp.Key)
							.SetDate(GetPropertyValue<DateTime>(comp.Key));
						break;
					case GuiWizard.WizComponentType.Dropdown:
						throw new NotImplementedException("Enum types Dropdown not implemented in ReflectionWizardController");
					default:
						Debug.LogWarningFormat(
							"Unable to set value by reflection for WizardComponent {0}", comp.Type);
						break;
				}
			}
		}

		[CanBeNull]
		public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard)
		{
			return null;
		}

		[CanBeNull]
		public bool OnWizardCompleted(GuiWizard wizard)
		{
			var comps = config.Tabs.SelectMany(t => t.Components.SelectMany(l => l));
			foreach (GuiWizard.SimpleComponent comp in comps)
			{
				switch (comp.Type)
				{
					case GuiWizard.WizComponentType.Header:
						break;
					case GuiWizard.WizComponentType.Toggle:
						SetPropertyValue(comp.Key, wizard.GetWizardComponent<Toggle>(comp.Key).isOn);
						break;
					case GuiWizard.WizComponentType.Spinner:
						SetPropertyValue(comp.Key, wizard.GetWizardComponent<Spinner>(comp.Key).Value);
						break;
					case GuiWizard.WizComponentType.Input:
						SetPropertyValue(comp.Key, wizard.GetWizardInputText(comp.Key));
						break;
					case GuiWizard.WizComponentType.BookSelector:
						SetPropertyValue(comp.Key, wizard.GetWizardComponent<GuiWizBookSelector>(comp.Key).GetToggledBooks());
						break;
					case GuiWizard.WizComponentType.DateSelector:
						SetPropertyValue(comp.Key, wizard.GetWizardComponent<DateSelector>(comp.Key).GetDate());
						break;
					default:
						Debug.LogWarningFormat(
							"Unable to get value from Component by reflection for WizardComponent {0}", comp.Type);
						// An unsupported kind stops the loop with false, but properties written
						// for earlier components have already been changed on the model.
						return false;
				}
			}

			return true;
		}

		private static IDictionary<Type, GuiWizard.WizComponentType> GetTypeMappings()
		{
			var dict = new Dictionary<Type, GuiWizard.WizComponentType>();
			dict.Add(typeof(bool), GuiWizard.WizComponentType.Toggle);
			dict.Add(typeof(int), GuiWizard.WizComponentType.Spinner);
			dict.Add(typeof(string), GuiWizard.WizComponentType.Input);
			dict.Add(typeof(List<TransferModel.Book.BookInfo>), GuiWizard.WizComponentType.BookSelector);
			dict.Add(typeof(DateTime), GuiWizard.WizComponentType.DateSelector);
			return dict;
		}

		[CanBeNull]
		private PropertyInfo GetPropertyInfo(string compKey)
		{
			// Takes the segment after the last dot, e.g. "wizard.settings.showhints" yields
			// "showhints"; a label key would yield "label", so Header components never come
			// through here.
			var propertyName = compKey.Split('.').Last();

			PropertyInfo p = model.GetType().GetProperty(propertyName, PropertyBindingFlags);
			if (p == null)
			{
				Debug.LogWarningFormat("Unable to find Property in {0} for ComponentKey = \"{1}\". Expected PropertyName = \"{2}\"", model.GetType().FullName, compKey, propertyName);
			}

			return p;
		}
		
		private T GetPropertyValue<T>(string compKey)
		{
			PropertyInfo propInfo = GetPropertyInfo(compKey);
			if (propInfo != null)
			{
				var val = propInfo.GetValue(model, null);
				return (T)val;
			}

			// If no property matched, a warning has been logged and the default of T, such as
			// false, 0 or null, is returned.
			return default(T);
		}

		private void SetPropertyValue<T>(string compKey, T value)
		{
			var propertyInfo = GetPropertyInfo(compKey);
			propertyInfo.SetValue(model, value, null);
		}
	}
}
