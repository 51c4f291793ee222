/*
 * Declares an internal loader that returns a Unity object of type T for an asset key and a
 * language code.
 */
using UnityEngine;
namespace SmartLocalization
{
	internal interface ILocalizedAssetLoader
	{
		T LoadAsset<T>(string assetKey, string languageCode) where T : UnityEngine.Object;
	}
}
