namespace SmartLocalization
{
	/// <summary>
	/// Defines possible types of objects in the LocalizedObject class.
	/// </summary>
	public enum LocalizedObjectType
	{
		/// <summary>
		///Abstraction for a string object.
		/// </summary>
		STRING = 0,
		/// <summary>
		/// Abstraction for a GameObject.
		/// </summary>
		GAME_OBJECT = 1,
		/// <summary>
		/// Abstraction for an Audioclip.
		/// </summary>
		AUDIO = 2,
		/// <summary>
		/// Abstraction for a Texture object.
		/// </summary>
		TEXTURE = 3,
		/// <summary>
		/// Abstraction for a TextAsset object.
		/// </summary>
		TEXT_ASSET = 4,
		/// <summary>
		/// Abstraction for a Font object.
		/// </summary> 
        FONT = 5,
		/// <summary>
		/// Internal object type.
		/// </summary>
		INVALID = 6
	}
	/// <summary>
	/// Handlers receive the LanguageManager that raised the change, so one handler can serve more
	/// than one manager.
	/// </summary>
	public delegate void ChangeLanguageEventHandler(LanguageManager thisLanguageManager);
}
