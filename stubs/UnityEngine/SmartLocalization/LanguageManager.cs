// Stands in for LanguageManager of SmartLocalization (the rest of the product is vendored in
// 003_SytaRen/src/SmartLocalization). It reads the text resources through Resources:
//   AvailableCultures  - one culture code per line, e.g. "da-DK"
//   Language.<culture> - .resx-style XML: <root><data name="key"><value>text</value></data></root>
// The loaded language is shared by all managers. A key the current language does not hold is
// answered with the key itself.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace SmartLocalization
{
    public class LanguageManager : MonoBehaviour
    {
        private static LanguageManager instance;

        // Shared by every manager, so one made by the container answers like Instance does.
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        public event ChangeLanguageEventHandler OnChangeLanguage;

        /// <summary>
        /// The first manager created; asking for it when there is none creates one on a new
        /// GameObject.
        /// </summary>
        public static LanguageManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("LanguageManager").AddComponent<LanguageManager>();
                }
                return instance;
            }
        }

        public static bool HasInstance
        {
            get { return instance != null; }
        }

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public bool IsCultureSupported(string languageCode)
        {
            return GetAvailableCultures().Contains(languageCode);
        }

        /// <summary>
        /// Loads Language.&lt;languageCode&gt; and tells the listeners; a language without its
        /// resource is refused with an error and the current texts stay.
        /// </summary>
        public void ChangeLanguage(string languageCode)
        {
            TextAsset resource = Resources.Load<TextAsset>("Language." + languageCode);
            if (resource == null)
            {
                Debug.LogError("LanguageManager: no text resource \"Language." + languageCode + "\"");
                return;
            }
            texts = XDocument.Parse(resource.text).Root.Elements("data")
                .ToDictionary(data => (string)data.Attribute("name"), data => (string)data.Element("value") ?? string.Empty);
            OnChangeLanguage?.Invoke(this);
        }

        public string GetTextValue(string key)
        {
            string value;
            return texts.TryGetValue(key, out value) ? value : key;
        }

        public bool HasKey(string key)
        {
            return texts.ContainsKey(key);
        }

        private static List<string> GetAvailableCultures()
        {
            List<string> cultures = new List<string>();
            TextAsset resource = Resources.Load<TextAsset>("AvailableCultures");
            if (resource != null)
            {
                StringReader reader = new StringReader(resource.text);
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    if (line.Trim().Length > 0)
                    {
                        cultures.Add(line.Trim());
                    }
                }
            }
            return cultures;
        }
    }
}
