using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.TransferModel.Customer;
using SytaRen.Utilities;
using Newtonsoft.Json;
using SharpConfig;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SytaRen.Services
{
	/// <summary>
	/// Configuration values for the Application.
	/// </summary>
	public class Configuration
	{
		/// <summary>
		/// Loaded once on first use. If the file is missing, the defaults object itself becomes the
		/// live configuration, so later SetSetting calls also change what TryGetSetting falls back
		/// to.
		/// </summary>
		private SharpConfig.Configuration LazyCon => con ?? (con = GetConfiguration());
		private Dictionary<string, string> LazyInternalSafe
		{
			get
			{
				// A missing resource returns null, so the cache stays empty and the load is tried
				// again on each access.
				if (internalSafe == null)
				{
					string keysOnlyResource = "InternalSafeConfig";
					internalSafe = GetInternalConfiguration(keysOnlyResource, keysOnlyResource);
				}
				return internalSafe;
			}
		}

		public JsonSerializerSettings JSON_SETTINGS { get; } = new JsonSerializerSettings() {TypeNameHandling = TypeNameHandling.Auto};

		/// <summary>
		/// The layout version of screens/buttons/widgets that is compatible with this build
		/// </summary>
		public short LAYOUT_VERSION => 11;

		/// <summary>
		/// The target FPS we try to maintain in-game with vsync turned off.
		/// </summary>
		public int TARGET_FPS => 60;

		/// <summary>
		/// The number of calibration points used in-game. Used for validation when recieving calibrations from the DRASATOR-Server.
		/// </summary>
		public int CALIBRATION_POINTS => 9;

		/// <summary>
		/// The fraction of the screen from each side warning gets triggered
		/// </summary>
		public Rect HEADBOX_WARNING => MakeRect(15);

		/// <summary>
		/// 25 percent from each side gives Rect(0.25, 0.25, 0.5, 0.5).
		/// </summary>
		public Rect HEADBOX_ACCEPTABLE => MakeRect(25);
		
		public float HEADBOX_WARNING_DISTANCE => 0.15f;
		public float HEADBOX_WARNING_TIME => 1f;
		public float HEADBOX_RESTORE_TIME => 0.5f;

		public float HEADBOX_COOLDOWN_TIME => 10f;

		/// <summary>
		/// Number of seconds replay continued past last fixation before ending.
		/// </summary>
		public float REPLAY_TAIL => 2;

		public float SCANPATH_CLUSTER_SIZE => 2;

		public float TEACHER_ATTENTION_DURATION => 1;


		/**************************************************
		 * DRASATOR Configuration file / InternalSafe Configuration
		 **************************************************/

		/// <summary>
		/// Application version
		/// </summary>
		public VersionNumber VERSION => new VersionNumber(LazyInternalSafe["version"]);

		/// <summary>
		/// The target resolution of the game, if fullscreen.
		/// Make sure it lines up with the aspect ratio the game is designed for.
		/// </summary>
		public long[] RESOLUTION => PrimitiveUtils.StringToLongArray(LazyInternalSafe["resolution"], ',');

		/// <summary>
		/// The DRASATOR-Server instance that should be used when running the game.
		/// </summary>
		public string SERVER_ADDRESS_API => LazyInternalSafe["server.address"];
		
		/// <summary>
		/// URL to twirp-microservice endpoint for word control. 
		/// </summary>
		public string SERVER_ADDRESS_WORDS => LazyInternalSafe["server.address.words"];

		/// <summary>
		/// The DRASATOR-Server instance that authentication API should be used when running the game.
		/// </summary>
		public string SERVER_AUTH_ADDRESS => LazyInternalSafe["server.auth.address"];

		/// <summary>
		/// The client ID associated with the authentication API instance
		/// </summary>
		public string SERVER_AUTH_CLIENT_ID => LazyInternalSafe["server.auth.client_id"];

		/// <summary>
		/// The client secret associated with the authentication API instance
		/// </summary>
		public string SERVER_AUTH_CLIENT_SECRET => LazyInternalSafe["server.auth.client_secret"];

		/// <summary>
		/// The ID of the server/client combination associated with the authentication API instance
		/// </summary>
		public string SERVER_AUTH_SCOPE => LazyInternalSafe["server.auth.scope"];


		/// <summary>
		/// Whether or not the launcher console should be opened.
		/// </summary>
		public bool DEBUG => bool.Parse(LazyInternalSafe["console.debug"]);

		/// <summary>
		/// Local player-prefs key to distinguish SytaRen caching from other user-prefs (doesn't really matter)
		/// </summary>
		public string CACHE_KEY => LazyInternalSafe["cache.key"];

		public string UNILOGIN_URL => LazyInternalSafe["unilogin.url"];
		public string UNILOGIN_ID => LazyInternalSafe["unilogin.id"];
		public string UNILOGIN_RETURN_URL => LazyInternalSafe["unilogin.returnurl"];

		/// <summary>
		/// DRASATOR-specific launcher-versions URL that fetches a list of launcher versions
		/// </summary>
		public string LAUNCHER_VERSIONS_URL => LazyInternalSafe["launcher.versions"];
		/// <summary>
		/// See LAUNCHER_VERSIONS_URL
		/// </summary>
		public string LAUNCHER_PATCHES_URL => LazyInternalSafe["launcher.patches"];
		/// <summary>
		/// See LAUNCHER_VERSIONS_URL
		/// </summary>
		public string LAUNCHER_BUILDS_URL => LazyInternalSafe["launcher.builds"];

		/// <summary>
		/// Raygun API Key
		/// </summary>
		public string RAYGUN_API_KEY => LazyInternalSafe["Raygun.apiKey"];

		/// <summary>
		/// A short version of the language-culture code.
		/// Can be both just a language OR extended with a specific country as well (seperated by a dash as in ISO-639-1)
		/// </summary>
		public virtual string LANGUAGE => TryGetSetting<string>(SECTION_GENERAL, CONFIG_LANGUAGE);

		public virtual DataSource LOGIN_METHOD {
			get => ParseEnumConfig<DataSource>(SECTION_GENERAL, CONFIG_LOGIN);
			set => SetSetting(SECTION_GENERAL, CONFIG_LOGIN, value);
		}

		public EyeTrackerType TRACKER => ParseEnumConfig<EyeTrackerType>(SECTION_GENERAL, CONFIG_TRACKER);

		/// <summary>
		/// Cached after the first call; a LANGUAGE change later in the session is not picked up.
		/// </summary>
		public virtual CultureInfo LANGUAGE_CULTURE => GetCultureInfo();

		public float[] TRACKER_POSITION
		{
			get
			{
				var result = TryGetSettingArray<float>(SECTION_CALIBRATION, CONFIG_TRACKER_POSITION);
				// A four-element array is read as two numbers split at their decimal point.
				// {0,33,0,67} becomes 0.33 and 0.67. A pair that fails to parse falls back to its
				// default. Any other length is returned as stored.
				if (result != null && result.Length == 4) {
					var positionStr = TryGetSettingArray<string>(SECTION_CALIBRATION, CONFIG_TRACKER_POSITION);
					var resultFloat = new[] {
						ParseFloatDefault(positionStr[0] + "." + positionStr[1], TOBII_POSITION_DEFAULT_HORIZONTAL),
						ParseFloatDefault(positionStr[2] + "." + positionStr[3], TOBII_POSITION_DEFAULT_VERTICAL)
					};
					return resultFloat;
				}
				return result;
			}
			set {
				Debug.Log("Set Tracker: " + (value != null ? value.Length.ToString() : "NULL!"));
				SetSettingArray(SECTION_CALIBRATION, CONFIG_TRACKER_POSITION, value);
			}
		}

		/// <summary>
		/// Invariant culture, so "." is the decimal separator whatever the system locale.
		/// </summary>
		static float ParseFloatDefault(string floatString, float defaultValue)
		{
			float result;
			bool success = float.TryParse(floatString, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
			return success ? result : defaultValue;
		}

		public byte[] TOBII_APPLICATION_KEY {
			get {
				const string resourcePath = "TobiiApplicationKey";
				byte[] resourceContent = Resources.Load<TextAsset>(resourcePath).DecryptBytes(resourcePath);
				return resourceContent;
			}
		}


		private CultureInfo GetCultureInfo() {
			if (cultureInfo == null) {
				CultureInfo culture = new CultureInfo(LANGUAGE);
				
				// A neutral code such as "da" becomes its specific culture, such as "da-DK", so
				// culture-specific formatting is available.
				if (culture.IsNeutralCulture) { // if culture code contained no country, automatically base on the language neutral culture
					culture = CultureInfo.CreateSpecificCulture(culture.TwoLetterISOLanguageName);
					Debug.LogWarningFormat("Automatically guessed culture of language => {0}", culture.Name);
				}

				cultureInfo = culture;
			}
			return cultureInfo;
		}

		/// <summary>
		/// A missing file is written out from the defaults before they are returned. Other load
		/// errors propagate.
		/// </summary>
		private SharpConfig.Configuration GetConfiguration() {
			try {
				return SharpConfig.Configuration.LoadFromFile(GetPath());
			}
			catch (FileNotFoundException) {
				Debug.LogWarningFormat("No configuration file found. Creating it by default config.");
				defaultCon.SaveToFile(GetPath());
				return defaultCon;
			}
		}

		/// <summary>
		/// Every set rewrites the whole file immediately.
		/// </summary>
		private void SetSetting<T>(string section, string setting, T value) {
			LazyCon[section][setting].SetValue(value);
			LazyCon.SaveToFile(GetPath());
		}

		private void SetSettingArray<T>(string section, string setting, T[] value) {
			LazyCon[section][setting].SetValue(value);
			LazyCon.SaveToFile(GetPath());
		}

		/// <summary>
		/// A missing section, a missing setting or an unconvertible value all fall back to the
		/// built-in defaults. Only the cast failure is logged.
		/// </summary>
		private T TryGetSetting<T>(string section, string setting) {
			T value;
			if (LazyCon.Contains(section)) {
				if (LazyCon[section].Contains(setting)) {
					try {
						value = LazyCon[section][setting].GetValue<T>();
						return value;
					}
					catch (SettingValueCastException) { // invalid value assigned to config file
						Debug.LogWarningFormat("Configuration requested but not found: {0} -> {1}", section, setting);
					}
				}
			}

			value = defaultCon[section][setting].GetValue<T>();
			return value;
		}

		private T[] TryGetSettingArray<T>(string section, string setting) {
			T[] value;
			if (LazyCon.Contains(section)) {
				if (LazyCon[section].Contains(setting)) {
					try {
						value = LazyCon[section][setting].GetValueArray<T>();
						return value;
					}
					catch (SettingValueCastException) { // invalid value assigned to config file
						Debug.LogWarningFormat("Configuration requested but not found: {0} -> {1}", section, setting);
					}
				}
			}

			value = defaultCon[section][setting].GetValueArray<T>();
			return value;
		}

		private Dictionary<string, string> GetInternalConfiguration(string resource, string key = null) {
			var obj = Resources.Load<TextAsset>(resource);
			if (obj == null) {
				Debug.LogWarning($"\"{resource}.txt\" not found in Resources. Required for connecting to the DRASATOR Server.");
				return null;
			}
			return key != null ? obj.ToConfigDict(key) : obj.ToConfigDict();
		}

		/// <summary>
		/// An unparsable value falls back to the enum member with the lowest underlying value, and
		/// a warning is logged.
		/// </summary>
		private T ParseEnumConfig<T>(string section, string setting) where T : struct, IConvertible {
			string tracker = TryGetSetting<string>(section, setting);
			var result = BasicUtils.ParseEnum<T>(tracker);
			if (result.HasValue)
				return result.Value;

			T defaultResult = (T)Enum.GetValues(typeof(T)).GetValue(0);
			Debug.LogWarningFormat("Configuration for {0} not parsed from value \"{1}\" using default {2}",
				setting,
				tracker,
				defaultResult
				);

			return defaultResult;
		}

		/// <summary>
		/// Plain concatenation, so the root folder string must end with its own separator.
		/// </summary>
		public string GetPath() {
			return FileUtils.GetRootFolder() + "config.cfg";
		}

		const string SECTION_GENERAL = "General";
		const string CONFIG_LANGUAGE = "Language";
		const string CONFIG_LOGIN = "Login";
		const string CONFIG_TRACKER = "Tracker";

		const string SECTION_CALIBRATION = "Calibration";
		const string CONFIG_TRACKER_POSITION = "TrackerPosition";
		const float TOBII_POSITION_DEFAULT_HORIZONTAL = 0.33f;
		const float TOBII_POSITION_DEFAULT_VERTICAL = 0.67f;
		/// <summary>
		/// Percent must stay below 50, otherwise width and height turn negative. 15 gives
		/// Rect(0.15, 0.15, 0.7, 0.7).
		/// </summary>
		private Rect MakeRect(int percent) {
			float frac = percent / (float) 100;
			return new Rect(frac, frac, 1 - 2 * frac, 1 - 2 * frac);
		}

		public enum CloseTETRule
		{
			Always,
			Started,
			Never
		}

		private static SharpConfig.Configuration CreateDefaultConfigurations() {
			var configuration = new SharpConfig.Configuration();

			configuration[SECTION_GENERAL][CONFIG_LANGUAGE].StringValue = "da-DK";
			configuration[SECTION_GENERAL][CONFIG_LANGUAGE].Comment = new Comment("Only \"da-DK\" and \"en-GB\" is valid at the moment");
			configuration[SECTION_GENERAL][CONFIG_LOGIN].StringValue = DataSource.Local.ToString();
			configuration[SECTION_GENERAL][CONFIG_LOGIN].Comment = new Comment("Only \"local\" and \"unilogin\" is valid at the moment");
			configuration[SECTION_GENERAL][CONFIG_TRACKER].StringValue = EyeTrackerType.Tobii.ToString();
			configuration[SECTION_GENERAL][CONFIG_TRACKER].Comment = new Comment($"Can currently only be \"{EyeTrackerType.Tobii}\"");

			return configuration;
		}

		private SharpConfig.Configuration defaultCon = CreateDefaultConfigurations();
		private SharpConfig.Configuration con = null;
		private Dictionary<string, string> internalSafe = null;
		private CultureInfo cultureInfo = null;
	}
}
