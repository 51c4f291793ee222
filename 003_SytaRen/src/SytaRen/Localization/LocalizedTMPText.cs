/*
 * Keeps a TextMeshPro text showing the localized value of key. It applies the current language at
 * Start, follows later language changes, and stops following them when destroyed.
 */
using SytaRen.Extensions;
using SmartLocalization;
using TMPro;
using UnityEngine;

namespace SytaRen.Localization
{
  [RequireComponent(typeof(TMP_Text))]
  public class LocalizedTMPText : MonoBehaviour
  {
    [SerializeField] string key = "";

    TMP_Text textObject;

    void Start()
    {
      textObject = GetComponent<TMP_Text>();

      var lm = LanguageManager.Instance;
      lm.OnChangeLanguage += OnChangeLanguage;
      // Called directly so the text is set for the current language without waiting for a change.
      OnChangeLanguage(lm);
    }


    void OnDestroy()
    {
      // Unsubscribes only while a manager still exists, rather than going through Instance
      // unconditionally.
      if (LanguageManager.HasInstance)
        LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
    }


    void OnChangeLanguage(LanguageManager languageManager)
    {
      textObject.text = LanguageManager.Instance.GetTextValue(key);
    }
  }
}
