using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DG.Tweening;
using SytaRen;
using SytaRen.Audio;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Utilities.Text;
using SytaRen.Web;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Zenject;

using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace SytaRen
{
	/// <summary>
  /// The GUI that overlays reading help on words
  /// </summary>
	public class GuiBookHelp : MonoBehaviour
	{
		[Inject]
		public EventManager EventManager { private get; set; }
		[Inject]
		public IAudioClipLibrary AudioClipLibrary { private get; set; }
		[Inject]
		public IServerAPI Server { private get; set; }
		[Inject]
		public IErrorLogger ExceptionLogger { private get; set; }
		[Inject]
		public Word.Factory WordFactory { private get; set; }

		#region Private Fields
		[SerializeField]
		private AudioClipController audioClipController = null; 
		[SerializeField]
		private Image background = null;
		[SerializeField]
		private LayoutGroup helpSelector = null;
		[SerializeField]
		private ImageToggle imageTogglePrefab = null;
		[SerializeField]
		private Image centerCircle = null;
		[SerializeField]
		private LayoutGroup invisibleHelpIcons = null;
		[SerializeField]
		private VideoPlayer videoPlayer = null;
		[SerializeField]
		private RawImage videoImage = null;
		private RenderTexture videoPlayerRenderTexture;

		private Button bgButton;
		// The word instance of this GUI
		private Word word;
		// The original word that this help is attached to
		private Word originalWord;
		// The help type that is currently applied
		private ReadingHelpType curHelpType = ReadingHelpType.None;
		// All available reading help methods for the current plan and participant
		public IEnumerable<ReadingHelp> allHelpOptions { get; private set; }
		private ReadingHelp[] visibleHelpOptions;
		// The toggle objects associated with each help type
		private Dictionary<ReadingHelpType, ImageToggle> helpOptionsToggles;
		// State variables
		private bool started = false;
		private bool isShowing = false;
		private bool isInteractive = false;
		private bool isPlayingAudio = false;
		private bool isHoveringWord = false;
		// Animation
		private readonly static float TARGET_FONT_SIZE = 100;
		private readonly static float ENABLE_TIME = 0.25f;
		private readonly static float TRANSITION_TIME = 0.25f;
		private readonly static float DISABLE_TIME = 0.25f;
		// Character coloring
		private readonly static Color UNKNOWN_CHAR_COLOR = DRASATORConstants.COLOR_GRAY_SYLLABLE;
		private readonly static string UNKNOWN_CHAR_FORMAT = "<color={1}>{0}</color>";
		private int lastHoverWord = -1;
		private Sequence wordAnimation = null;
		private Vector2 originalWordLocalPos;
		#endregion

		private void Awake()
		{
			bgButton = GetComponent<Button>();
			// Awake is called again from Start, so this subscription is made a second time.
			EventManager.SubscribeTo(EventManager.Event.OnWordHover, OnAnyWordHovered);
		}
		private void Start()
		{
			if (started)
				return;
			Awake();
			bgButton.onClick.AddListener(BackgroundClicked);
			videoPlayer.prepareCompleted += VideoPlayer_prepareCompleted; ;
			started = true;
		}

		private void Update()
		{
			// While letter sounds play, hover coloring and space cycling are paused so they do not
			// overwrite the playback highlight.
			if (isInteractive && !isPlayingAudio)
				if (GetCenterWord().enabled)
				{
					#region Character Coloring for Hover
					if (isHoveringWord)
					{
						var labelText = GetLabel();
						var wordIndex = TMP_TextUtilities.FindNearestWord(labelText, Input.mousePosition,
							null);
						// The event fires only when the nearest word changes, not every frame.
						if (wordIndex != lastHoverWord)
						{
							var wordInfo = labelText.textInfo.wordInfo[wordIndex];
							ColorOnlyCharacters(wordInfo.firstCharacterIndex.Range(wordInfo.lastCharacterIndex));
							lastHoverWord = wordIndex;
							// report the character under cursor
							var wordValue = new HelpCharacterEventValue(GetWordIndex(), wordInfo.firstCharacterIndex.Range(wordInfo.lastCharacterIndex));
							EventManager.TriggerEvent(EventManager.Event.OnHelpCharacter, this, wordValue);
						}
					}
					else if (lastHoverWord >= 0)
					{
						ClearColoring();
						lastHoverWord = -1;
						// clear word hover
						var wordValue = new HelpCharacterEventValue(-1, null);
						EventManager.TriggerEvent(EventManager.Event.OnHelpCharacter, this, wordValue);
					}
					#endregion
        	// switch to next help on space
					if (Input.GetKeyUp(KeyCode.Space)
						&& curHelpType != ReadingHelpType.None)
					{
						// If the current type is not among the visible options, FindIndex gives -1
						// and the cycle restarts at index 0; with a single option it stays on that
						// option.
						var index = Array.FindIndex(visibleHelpOptions, h => h.GetHelpType() == curHelpType);
						var nextIndex = (index + 1) % visibleHelpOptions.Length;
						var next = visibleHelpOptions[nextIndex].GetHelpType();
						// change help
						var helpValue = new HelpSelectedEventValue(GetWordIndex(), next);
						// The help is not switched here; only the event is raised, and the
						// listener decides whether to apply it.
						EventManager.TriggerEvent(EventManager.Event.OnSelectHelp, this, helpValue);
					}
				}
		}

		private void OnEnable()
		{
			if (curHelpType != ReadingHelpType.None)
				TriggerIntroAnimation();

		}
		private void OnDisable()
		{
			if (isPlayingAudio)
			{
				AudioSource.StopPlaying();
				isPlayingAudio = false;
			}
			// The render texture is created per clip size and released on disable, so it is
			// rebuilt after the next prepare.
			if (videoPlayerRenderTexture != null)
			{
				Destroy(videoPlayerRenderTexture);
				videoPlayer.targetTexture = null;
				videoPlayerRenderTexture = null;
				videoImage.texture = null;
			}
		}

		// For speaking help

		public AudioClipController AudioSource { get { return audioClipController; } }

		#region Public API

		public void Show(Word original, ReadingHelpType helpType, bool isInteractive)
		{
			Show(original, helpType, null, isInteractive);
		}

		/// <summary>
		/// Show the specified reading help for the specified word
		/// </summary>
		/// <param name="original"></param>
		public void Show(Word original, ReadingHelpType helpType, string formatted, bool isInteractive)
		{
			// Requests for a help type that is not a visual option are ignored, leaving the GUI in
			// its current state.
			if (!visibleHelpOptions.Any(h => h.GetHelpType() == helpType))
			{
				return;
			}

			EventSystem.current.SetSelectedGameObject(gameObject);

			SetHelpToggles(helpType);

			// Restores the previous word's visibility before taking the new one, so consecutive
			// Show calls never leave a page word invisible.
			ResetOriginalWord();
			originalWord = original;
			// reset in case multiple dialogs are created consecutively, which initializes the help to the new one
			// before it was reset once
			curHelpType = ReadingHelpType.None;
			GetCenterWord().Font = originalWord.Font;
			SelectReadingHelp(helpType, formatted);

			// Activation runs OnEnable, which starts the intro animation only because
			// SelectReadingHelp has set a non-Plain curHelpType; a Plain help would show without
			// animation.
			gameObject.SetActive(true);
			// Adjust for the appropriate word size
			isShowing = true;
			this.isInteractive = isInteractive;

			// The sign-language toggle and video show only for words carrying SignLanguageHelp
			// meta, whatever the plan allows.
			if (originalWord.GetMeta(typeof(SignLanguageHelp)) != null)
			{
				videoPlayer.gameObject.SetActive(true);
				if (helpOptionsToggles.TryGetValue(ReadingHelpType.SignLanguage, out var toggle))
				{
					toggle.gameObject.SetActive(true);
				}
			}
			else
			{
				videoPlayer.gameObject.SetActive(false);
				if (helpOptionsToggles.TryGetValue(ReadingHelpType.SignLanguage, out var toggle))
				{
					toggle.gameObject.SetActive(false);
				}
			}
		}

		private void VideoPlayer_prepareCompleted(VideoPlayer source)
		{
			// A render texture is reused only when the new clip has the same pixel size; otherwise
			// it is destroyed and rebuilt at the clip's size.
			if (videoPlayerRenderTexture != null)
			{
				if (videoPlayerRenderTexture.width == source.width && videoPlayerRenderTexture.height == source.height)
				{
					source.Play();
					return;
				}
				else
				{
					Destroy(videoPlayerRenderTexture);
					videoPlayer.targetTexture = null;
					videoImage.texture = null;
					videoPlayerRenderTexture = null;
				}
			}

			videoPlayerRenderTexture = new RenderTexture((int)source.width, (int)source.height, 0, UnityEngine.Experimental.Rendering.DefaultFormat.HDR);
			videoPlayer.targetTexture = videoPlayerRenderTexture;
			videoImage.texture = videoPlayerRenderTexture;
		}

		/// <summary>
		/// Listeners are removed before setting isOn so the programmatic state change does not
		/// raise help-selection events, then added again.
		/// </summary>
		private void SetHelpToggles(ReadingHelpType curHelpType)
		{
			// Removing every listener also drops any added elsewhere on these toggles.
			helpOptionsToggles.Values.ForEach(t => t.onValueChanged.RemoveAllListeners());
			helpOptionsToggles.ForEach(kv => kv.Value.GetToggle().isOn = kv.Key == curHelpType);
			AddHelpOptionsToggleListeners();
		}

		private void AddHelpOptionsToggleListeners()
		{
			foreach (var helpItem in helpOptionsToggles)
			{
				helpItem.Value.onValueChanged.AddListener(b => HelpButtonClicked(b, helpItem.Key));
			}
		}

		/// <summary>
		/// Hide this GUI and play animation
		/// </summary>
		/// <param name="immediately"></param>
		public void Hide(bool immediately = false)
		{
			// Only an active GUI closing with animation raises the Plain selection event; an
			// immediate hide raises no event.
			if (gameObject.activeInHierarchy && !immediately)
			{
				var curIndex = originalWord == null ? (int?)null : originalWord.GetIndex();
				// trigger hide event
				EventManager.TriggerEvent(EventManager.Event.OnSelectHelp, this,
					new HelpSelectedEventValue(curIndex, ReadingHelpType.None));

				TriggerExitAnimation();
			}
			else
			{
				HideComplete();
			}
			// State is reset right away, even though the exit animation is still running, so
			// IsShowing reports the GUI as closing at once.
			curHelpType = ReadingHelpType.None;
			isShowing = false;
			if (word != null)
			{
				word.enabled = false;
			}
		}

		/// <summary>
		/// Returns if the GUI is currently shown
		/// </summary>
		/// <returns></returns>
		public bool IsShowing()
		{
			// Also counts as showing while the center word is still enabled, e.g. during the exit
			// animation.
			return isShowing || GetCenterWord()?.isActiveAndEnabled == true;
		}

		/// <summary>
		/// Returns true if currently animating
		/// </summary>
		/// <returns></returns>
		public bool IsAnimating()
		{
			return wordAnimation != null;
		}

		/// <summary>
		/// Returns the word index if shown or -1 otherwise
		/// </summary>
		/// <returns></returns>
		public int GetWordIndex()
		{
			if (IsShowing())
				return originalWord.GetIndex();
			return -1;
		}

		/// <summary>
		/// Returns the currently selected or "Plain" if assistance is turned of
		/// </summary>
		/// <returns></returns>
		public ReadingHelpType GetHelpType()
		{
			if (IsShowing())
				return curHelpType;
			return ReadingHelpType.None;
		}

		/// <summary>
		/// Set the help options currently available to show
		/// </summary>
		/// <param name="allowedHelp"></param>
		/// <param name="isInteractive">Is this GUI interactive or is it read-only</param>
		public void SetAllowedReadingHelp(IEnumerable<ReadingHelp> allowedHelp, bool isInteractive)
		{
			this.isInteractive = isInteractive;
			
			// Rebuilding clears old toggles and icons; selector toggles are created only with more
			// than one visible option, so with one option helpOptionsToggles stays empty.
			helpSelector.transform.Clear();
			allHelpOptions = allowedHelp.ToList();
			foreach (var ra in allHelpOptions)
			{
				ra.isInteractive = isInteractive;
			}
			visibleHelpOptions = allHelpOptions.Where(h => h.IsVisual()).ToArray();

			SetInvisibleIcons(allHelpOptions);
			helpOptionsToggles = new Dictionary<ReadingHelpType, ImageToggle>();
			var toggleGroup = this.SecureComponent<ToggleGroup>();
			toggleGroup.SetToggleLimit(1);
			// setup options only if more than one visible option is present
			if (visibleHelpOptions.Length > 1)
			{
				for (var i = 0; i < visibleHelpOptions.Length; i++)
				{
					var helpOption = visibleHelpOptions[i];
					// ControlledScale counts as visible but gets no toggle of its own.
					if (helpOption.GetHelpType() == ReadingHelpType.Enhance)
						continue;

					var helpToggle = Instantiate(imageTogglePrefab);
					helpToggle.SetIconSprites(helpOption.GetSprite(), helpOption.GetSpriteDisabled());
					helpToggle.GetToggle().isOn = false;
					helpToggle.GetToggle().interactable = this.isInteractive;
					var toggleLayout = helpToggle.SecureComponent<LayoutElement>();
					toggleLayout.preferredWidth = 52.0F;
					toggleLayout.preferredHeight = 52.0F;

					helpOptionsToggles.Add(helpOption.GetHelpType(), helpToggle);
					helpToggle.transform.SetParent(helpSelector.transform, false);
					// Use toggle group
					toggleGroup.AddSlaveToggle(helpToggle.GetToggle());
				}

				AddHelpOptionsToggleListeners();
			}
		}

		/// <summary>
		/// Get a collection of all help options that are provided by the current plan
		/// </summary>
		/// <returns></returns>
		public IEnumerable<ReadingHelp> GetAllowedReadingHelp()
		{
			return allHelpOptions;
		}

		/// <summary>
		/// Returns the word in the center of this GUI
		/// </summary>
		/// <returns></returns>
		public Word GetCenterWord()
		{
			if (word == null)
			{
				// create dummy word
				CloneWord();
			}
			return word;
		}

		/// <summary>
		/// Returns the position of the word when the GUI is fully shown
		/// </summary>
		/// <returns></returns>
		public Rect GetFinalWordPosition()
		{
			var thisRT = GetComponent<RectTransform>();
			// width and height
			var parentCenter = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2;
			// character width/height at target size
			var oldSize = GetLabel().fontSize;
			GetLabel().fontSize = TARGET_FONT_SIZE;
			var textSprite = GetCenterWord().Label.MeasureTextWidth(GetLabel().text);
			var charSize = textSprite.LineDimensions();
			GetLabel().fontSize = oldSize;
			// actual needed space
			var rect = new Rect(parentCenter.x - charSize.x / 2, parentCenter.y - charSize.y / 2,
				charSize.x, charSize.y);
			return rect;
		}

		/// <summary>
		/// Toggle character colors
		/// </summary>
		/// <param name="characterIndices">The character indices in the currently centered word which should be colored.<para>
		/// If null, all characters will be colored. If empty, no character will be colored. Otherwise, all other indices will not be colored at all.</para></param>
		public void ColorOnlyCharacters(int[] characterIndices)
		{
			// Indices here are TMP printed character indices, which line up with ChangeTextColor
			// parts only while each colored character is wrapped in its own span.
			var infos = GetLabel().textInfo.characterInfo;
			var changes = new List<Tuple<int, Color>>();
			for (var charInd = 0; charInd < GetLabel().textInfo.characterCount; charInd++)
			{
				var ch = infos[charInd].character;
				// Only vowels and consonants are recolored; other characters keep the gray set by
				// ColorUnknownCharactersInString.
				if (ch.IsVowel() || ch.IsConsonant())
				{
					// clear color
					if (characterIndices != null && characterIndices.Contains(charInd))
					{
						changes.Add(new Tuple<int, Color>(charInd, GetLetterColor(ch)));
					}
					else
					{
						changes.Add(new Tuple<int, Color>(charInd, GetLabel().color));
					}
				}
			}
			GetLabel().text = ChangeTextColor(GetLabel().text, changes.ToArray());
		}

		/// <summary>
		/// clear the character coloring
		/// </summary>
		public void ClearColoring()
		{
			var changes = new List<Tuple<int, Color>>();
			for (var i = 0; i < GetLabel().textInfo.characterInfo.Length; i++)
			{
				var ch = GetLabel().textInfo.characterInfo[i].character;
				if (ch.IsVowel() || ch.IsConsonant())
				{
					changes.Add(new Tuple<int, Color>(i, GetLabel().color));
				}
			}
			GetLabel().text = ChangeTextColor(GetLabel().text, changes.ToArray());
		}
		#endregion

		#region Animation
		/// <summary>
		/// Play an animation to blow up the window
		/// </summary>
		private void TriggerIntroAnimation()
		{
			// the word will be shown as fake help, disable the original instance
			GetCenterWord().enabled = false;

			// positions
			var wordCenter = originalWord.GetWordPageAreaPosition().center;
			// The start point is offset by 10% of the screen from the word's page-area center,
			// then made relative to screen center, since the GUI is laid out around its middle.
			var wordEndPos = wordCenter + new Vector2(UnityEngine.Screen.width * 0.1f, UnityEngine.Screen.height * 0.1f);
			var guiPos = this.GetGUIPosition();
			// now all relative to GUI top left corner
			originalWordLocalPos = new Vector2(wordEndPos.x - UnityEngine.Screen.width * 0.5f, wordEndPos.y - UnityEngine.Screen.height * 0.5f);
			GetLabel().GetComponent<RectTransform>().localPosition = originalWordLocalPos;
			centerCircle.rectTransform.localPosition = originalWordLocalPos;
			videoPlayer.GetComponent<RectTransform>().localPosition = originalWordLocalPos;
			videoPlayer.GetComponent<RectTransform>().localScale = Vector3.zero;

			// set property equal to avoid having to account for them while animating
			GetCenterWord().FontSize = originalWord.FontSize;
			// remove original word
			originalWord.GetComponent<TMP_Text>().SetColorAlpha(0);
			// start background at 0
			background.color = DRASATORConstants.COLOR_BACKGROUND_HELP.WithAlpha(0f);
			GetLayoutedChildren(helpSelector).ForEach(lg => lg.localScale = Vector3.zero);
			// animations
			wordAnimation = GetNewTweenSequence();
			// HelpSelector children appear after each other
			bool isFirst = false;
			foreach (var ch in GetLayoutedChildren(helpSelector))
			{
				var appear = ch.DOScale(1f, ENABLE_TIME).SetEase(Ease.OutBounce);
				if (isFirst)
					wordAnimation.Join(appear);
				else
				    wordAnimation.Append(appear);
				isFirst = true;
			}
			// appear while help selector cascades
			wordAnimation.Join(background.DOColorAlpha(1f, ENABLE_TIME + TRANSITION_TIME, Ease.Linear));

			// Center Word Animation
			Vector3 wordOffset;
			// Words with a sign-language video shift the label down by 170 units to leave room for
			// the video above.
			if (originalWord.GetMeta(typeof(SignLanguageHelp)) == null)
				wordOffset = Vector3.zero;
			else
				wordOffset = new Vector3(0, -170);
			wordAnimation.Append(GetLabel().transform.DOLocalMove(wordOffset, TRANSITION_TIME));
			wordAnimation.Join(GetLabel().DOFontSize(TARGET_FONT_SIZE, TRANSITION_TIME));
			wordAnimation.Join(centerCircle.transform.DOScale(1f, TRANSITION_TIME));
			wordAnimation.Join(centerCircle.transform.DOLocalMove(Vector3.zero, TRANSITION_TIME));
			wordAnimation.Join(videoPlayer.transform.DOScale(1f, TRANSITION_TIME));
			wordAnimation.Join(videoPlayer.transform.DOLocalMove(new Vector3(0,58,0), TRANSITION_TIME));
			wordAnimation.OnComplete(ShowComplete);
			// IsAnimating depends on this reset: wordAnimation is non-null exactly while a
			// sequence is alive.
			wordAnimation.OnKill(() => wordAnimation = null);
			wordAnimation.Play();
		}

		private void ShowComplete()
		{
			GetCenterWord().enabled = true;
			// Multiple words can be stacked on top of each other, hovering does not matter when it has ended
			CheckHover();
		}

		/// <summary>
		/// Check if the mouse hovers over current hovering word and trigger an event if so
		/// </summary>
		private void CheckHover()
		{
			if (!isInteractive)
				return;
			// Catches a pointer already over the word when it appears, since no hover-enter event
			// would fire then.
			if (GetCenterWord().GetGUIPosition().Contains(Input.mousePosition))
			{
				lastHoverWord = -1;
				OnWordHover(true);
			}
		}

		/// <summary>
		/// Play an animation to close the window
		/// </summary>
		private void TriggerExitAnimation()
		{
		  // With no word shown there is nothing to animate back to, so the GUI hides at once.
		  if (originalWord == null)
			{
				HideComplete();
				return;
			}
			// animations
			wordAnimation = GetNewTweenSequence();
			// center word returns to its normal place
			wordAnimation.Append(GetLabel().transform.DOLocalMove(originalWordLocalPos, DISABLE_TIME / 2));
			wordAnimation.Join(centerCircle.transform.DOLocalMove(originalWordLocalPos, DISABLE_TIME / 2));
			wordAnimation.Join(GetLabel().DOFontSize(originalWord.GetComponent<TMP_Text>().fontSize, DISABLE_TIME));
			// help selector dissolve
			GetLayoutedChildren(helpSelector).ForEach(
			rt => wordAnimation.Join(rt.DOScale(0, DISABLE_TIME)));
		// circle dissolves
		wordAnimation.Join(centerCircle.transform.DOScale(0f, DISABLE_TIME));
		// video dissolves
		wordAnimation.Join(videoPlayer.transform.DOScale(0f, DISABLE_TIME));
		wordAnimation.Join(videoPlayer.transform.DOLocalMove(originalWordLocalPos, DISABLE_TIME / 2));
			// background fades away
			wordAnimation.Join(background.DOColorAlpha(0f, DISABLE_TIME, Ease.Linear));
			wordAnimation.OnComplete(HideComplete);
			wordAnimation.OnKill(() => wordAnimation = null);
			wordAnimation.Play();
		}

		/// <summary>
		/// Kill current animation and return a new animation to use
		/// </summary>
		/// <returns></returns>
		private Sequence GetNewTweenSequence()
		{
			// Locks on the center word; GetCenterWord creates it first if needed.
			lock (GetCenterWord())
			{
				// kill existing
				if (wordAnimation != null)
				{
					// Word animation may still be playing from before
					wordAnimation.Kill();
					wordAnimation = null;
				}
				// set new animation
				return DOTween.Sequence();
			}
		}

		/// <summary>
		/// Animation triggers this after animating off the window
		/// </summary>
		private void HideComplete()
		{
			ResetOriginalWord();
			gameObject.SetActive(false);
		}

		/// <summary>
		/// Reset the original word to make it visible again.
		/// </summary>
		private void ResetOriginalWord()
		{
			if (originalWord != null)
			{
				originalWord.GetComponent<TMP_Text>().SetColorAlpha(1);
				originalWord = null;
			}
		}

		/// <summary>
		/// Event callback for hovering over this text
		/// </summary>
		/// <param name="isHover"></param>
		private void OnWordHover(bool isHover)
		{
			isHoveringWord = isHover;
		}

		/// <summary>
		/// Event callback for hovering over ANY word text
		/// </summary>
		/// <param name="source"></param>
		/// <param name="payload"></param>
		private void OnAnyWordHovered(MonoBehaviour source, object payload)
		{
			// The hover event fires for every word in the book; only events from this GUI's own
			// center word change the hover state.
			if (source == GetCenterWord())
			{
				OnWordHover((bool)payload);
			}
		}

		private void SetInvisibleIcons(IEnumerable<ReadingHelp> help)
		{
			invisibleHelpIcons.transform.Clear();
			var invisibleHelp = help.Where(h => !h.IsVisual());
			foreach (var option in invisibleHelp)
			{
				var gameObject = new GameObject("InvisibleHelpIcon");
				var image = gameObject.AddComponent<Image>();
				image.SetSprite(option.GetSprite(), true);
				var layout = gameObject.AddComponent<LayoutElement>();
				// Matches the size of the toggle prefab icons so both icon rows line up.
				layout.preferredWidth = 45; // ImageTogglePrefab.asset
				layout.preferredHeight = 45; // ImageTogglePrefab.asset
				gameObject.transform.SetParent(invisibleHelpIcons.transform, false);
			}
		}
		#endregion

		#region Font Size measuring
		/// <summary>
		/// Start is called here because Show can run before Unity calls Start; the started flag
		/// keeps setup from running twice.
		/// </summary>
		private void SelectReadingHelp(ReadingHelpType helpType, string formatted)
		{
			Start();
			if (helpType == ReadingHelpType.None || curHelpType == helpType)
			{
				Debug.Log("Selecting current help mode. Nothing to do.");
			}
			else
			{
				curHelpType = helpType;
				// Select the help
				var helpOption = visibleHelpOptions.FirstOrDefault(r => r.GetHelpType() == curHelpType);
				// A preformatted string bypasses the help transform; otherwise the colored
				// original text is shown first so the label keeps its size until the asynchronous
				// TransformWord result arrives via SetWord.
				if (formatted != null)
					SetWord(formatted);
				else if (helpOption != null)
				{
					// Set text initially to keep old size
					var colored = ColorUnknownCharactersInString(originalWord.GetText());
					GetLabel().SetText(colored);

					helpOption.TransformWord(originalWord.GetText(), GetWordLanguage(), SetWord);
				}
				else
				{
					Debug.LogWarningFormat("Reading help with ID={0} not found.", curHelpType);
					// An unknown help type closes the GUI without animation and restores the page
					// word.
					HideComplete();
				}
			}
		}
		#endregion

		#region Words and Text
		private void PlayLetterSound(int index, KeyValuePair<string, WordLetterSounds.LetterMap> sound, Action onComplete = null)
		{
			var letterSoundPath = AudioClipLibrary.GetLetterSoundPath(sound.Key);
			var soundClip = AudioClipLibrary.GetSoundClip(letterSoundPath);
			AudioSource.PlayClip(soundClip, onComplete: onComplete);

			EventManager.TriggerEvent(EventManager.Event.OnAudioPlayed, this, letterSoundPath);
		}
		#endregion

		#region Event Callbacks
		/// <summary>
		/// Event callback from <seealso cref="ImageToggle"/> to trigger a change of help types
		/// </summary>
		/// <param name="isOn"></param>
		/// <param name="helpType"></param>
		private void HelpButtonClicked(bool isOn, ReadingHelpType helpType)
		{
			if(isInteractive)
			{
				var curIndex = originalWord.GetIndex();
				// toggle off
				if (!isOn && visibleHelpOptions != null && visibleHelpOptions.Any(rh => rh.GetHelpType() == ReadingHelpType.Enhance))
				{
					Debug.Log("Toggle Off");
					// trigger hide event
					EventManager.TriggerEvent(EventManager.Event.OnSelectHelp, this,
						new HelpSelectedEventValue(curIndex, ReadingHelpType.Enhance));

					StopAudio();
				}
				else if (isOn)
				{
					EventManager.TriggerEvent(EventManager.Event.OnSelectHelp, this,
							new HelpSelectedEventValue(curIndex, helpType));

					StopAudio();
				}

				if (helpType == ReadingHelpType.SignLanguage &&
					helpOptionsToggles.TryGetValue(ReadingHelpType.SignLanguage, out var signLanguageHelp))
				{
					// The sign-language toggle is forced back on one frame later, without
					// notification, so it stays selected after the toggle group changes it.
					StartCoroutine(SetSignLanguageToggle(signLanguageHelp));
					signLanguageHelp.gameObject.SetActive(true);
				}
			}
		}

		private IEnumerator SetSignLanguageToggle(ImageToggle toggle)
		{
			yield return null;
			toggle.GetToggle().SetIsOnWithoutNotify(true);
			toggle.SetIsOnWithoutNotify();
		}

		private void StopAudio()
		{
			if (isPlayingAudio)
			{
				AudioSource.StopPlaying();
				isPlayingAudio = false;
			}
		}

		// CHaracter Coloring

		/// <summary>
		/// Change the color of some of the characters in this string
		/// </summary>
		/// <param name="str"></param>
		/// <param name="changes"></param>
		/// <returns></returns>
		private string ChangeTextColor(string str, params Tuple<int, Color>[] changes)
		{
			// split into letters or with colors
			var parts = SplitStringIntoEnclosings(str).ToList();
			// Change colors of specified parts
			char ch;
			// Changes whose index is past the last part are skipped; indices count parts, where a
			// whole color-tagged span counts as one part, not raw string characters.
			foreach (var change in changes.Where(t => t.Item1 < parts.Count))
			{
				// Takes character inside color tags
				if (parts[change.Item1].Length > 1)
				{
					ch = GetEnclosedChar(parts[change.Item1]);
				}
				else
					// or normal char
				{
					ch = parts[change.Item1][0];
				}
				// wrap into color enclosing and set
				parts[change.Item1] = BuildColorCharString(ch, change.Item2);
			}
			return parts.BuildString();
		}

		private string BuildColorCharString(char c, Color color)
		{
			return string.Format(UNKNOWN_CHAR_FORMAT, c, color.ToHex());
		}

		/// <summary>
		/// Gets the character from between the color enclosing tags.
		/// </summary>
		/// <returns>The enclosed char.</returns>
		/// <param name="str">String.</param>
		private char GetEnclosedChar(string str)
		{
			// Assumes a color span wraps exactly one character right after the first '>', as
			// BuildColorCharString produces.
			var ind = str.IndexOf('>') + 1;
			return str[ind];
		}
		
		/// <summary>
		/// Split the string into single characters and color enclosed parts.
		/// </summary>
		/// <returns>The parts of the string.</returns>
		/// <param name="str">String.</param>
		private IEnumerable<string> SplitStringIntoEnclosings(string str)
		{
			// split at colors
			var regex = new Regex("<color.+?>.*?<\\/color>");
			List<Match> matches = new List<Match>();
			foreach (Match m in regex.Matches(str))
			{
				matches.Add(m);
			}

			// Walks the string once, emitting each color span as a single part and every other
			// character alone; matches are consumed in order, so the first remaining match is
			// always the next one.
			for (var i = 0; i < str.Length;)
			{
				var nextMatch = matches.FirstOrDefault();
				if (nextMatch != null && i == nextMatch.Index)
				{
					// color enclosed content
					yield return nextMatch.Value;
					i += nextMatch.Length;
					matches.RemoveAt(0);
				}
				else
				{
					// single character
					yield return str.Substring(i, 1);
					i++;
				}
			}
		}

		/// <summary>
		/// Color all non-letter characters with the unknown color
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private string ColorUnknownCharactersInString(string str)
		{
			// indices of characters that are neither letters nor digits
			var indeces = str.IndexesOf(c => !Char.IsLetterOrDigit(c));
			var coloredStr = ChangeTextColor(str, indeces.Select(i => new Tuple<int, Color>(i, UNKNOWN_CHAR_COLOR)).ToArray());
			return coloredStr;
		}

		/// <summary>
		/// Set the word to a new reading help
		/// </summary>
		/// <param name="cleanedWord"></param>
		private void SetWord(string cleanedWord)
		{
			// TransformWord may call back after the GUI was hidden; with no original word the
			// result is dropped.
			if (originalWord == null)
				return;
			// handle unconcentrated parts: numbers, symbols, etc.
			cleanedWord = ColorUnknownCharactersInString(cleanedWord);
			// set word and resize object
			var newWord = GetCenterWord();
			newWord.Initialize(cleanedWord, originalWord.GetLanguage(), -1, -1);
			// Avoid lost mouse tracks and be safe for oversize words.
			CheckHover();
			var labelButton = GetLabel().SecureComponent<Button>();
			labelButton.onClick.RemoveAllListeners();
			labelButton.onClick.AddListener(WordClicked);

			// Use min size, growth on resize
			var finalSize = GetFinalWordPosition().size;
			// The circle is square, based on the text width plus 100; e.g. a 300-wide word gives a
			// 400x400 circle.
			var circleSize = new Vector2(finalSize.x + 100, finalSize.x + 100);
			var signLanguageHelp = originalWord.GetMeta(typeof(SignLanguageHelp));
			if(signLanguageHelp != null)
			{
				// Sign-language words need room for the video: circles below 550 grow to 650,
				// larger ones get another 100 each way.
				if (circleSize.x < 550)
				{
					circleSize.x = 650;
					circleSize.y = 650;
				}
				else
				{
					circleSize.x += 100;
					circleSize.y += 100;
				}
				
				videoPlayer.url = signLanguageHelp;
				
				if(!videoPlayer.isPlaying)
					videoPlayer.Play();
			}
			// verify that no animation applys now, otherwise just set it (should never happen though)
			if (gameObject.activeInHierarchy)
				centerCircle.rectTransform.DOSizeDelta(circleSize, ENABLE_TIME);
			else
			{
				centerCircle.rectTransform.localScale = Vector2.zero;
				centerCircle.rectTransform.sizeDelta = circleSize;
			}

			EventManager.TriggerEvent(EventManager.Event.OnHelpSelected, this, 
				new HelpSelectedEventValue(originalWord.GetIndex(), curHelpType));
		}
		#endregion

		#region Helpers
		private IEnumerable<RectTransform> GetLayoutedChildren(LayoutGroup lg)
		{
			return helpSelector.GetChildren<RectTransform>()
				.Where(r => r.GetComponent<LayoutElement>() == null || !r.GetComponent<LayoutElement>().ignoreLayout);
		}

		private TMP_Text GetLabel()
		{
			return GetCenterWord().Label;
		}

		/// <summary>
		/// Create a copy of a the instance prototype word
		/// </summary>
		private void CloneWord()
		{
			var newWord = WordFactory.Create();
			newWord.Label.fontSize = TARGET_FONT_SIZE;
			newWord.GetComponent<RectTransform>().SetAnchorPoint(0.5f, 0.5f);
			var contentFitter = newWord.SecureComponent<ContentSizeFitter>();
			contentFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			// Always use same parent as original, helps when using spare GUIs from NeedHelp BG
			newWord.transform.SetParent(centerCircle.transform.parent, false);
			newWord.gameObject.SetActive(true);
			word = newWord;
		}
		#endregion

		#region VoiceHelp
		public void WordClicked()
		{
			if (!isInteractive)
				return;
			if (PRAllowsVoiceHelp())
			{
				// get clicked character
				var word = GetLabel();
				// The clicked index is taken from the mouse position at click time and carried
				// through the asynchronous server call.
				var charIndex = TMP_TextUtilities.FindNearestCharacter(word, Input.mousePosition, null, true);
				var ch = GetLabel().textInfo.characterInfo[charIndex].character;
				// if vow/con, get sound mapping then start talking
				if (ch.IsVowel() || ch.IsConsonant())
				{
					// Both the success and the error callback continue into OnWordSoundsReceived;
					// the error path passes a null response so the default-sounds fallback takes
					// over.
					Server.GetWordLetterSounds(originalWord.GetText(), GetWordLanguage(),
						(r, s) => OnWordSoundsReceived(charIndex, r, s),
						(e, s) => OnWordSoundsReceived(charIndex, null, s)
					);
				}
			}
			// play sign language  help
			var signLanguageHelp = originalWord.GetMeta(typeof(SignLanguageHelp));
			if(signLanguageHelp != null)
			{
				videoPlayer.url = signLanguageHelp;
				
				if(!videoPlayer.isPlaying)
					videoPlayer.Play();
			}
		}

		private string GetWordLanguage()
		{
			// = language codes (from helps)
			return GetCenterWord().GetLanguage();
		}

		private void OnWordSoundsReceived(int charIndex, WordLetterSounds response, HttpStatusCode status)
		{
			// Always uses default sounds when failing
			if (originalWord != null && (status != HttpStatusCode.OK || response == null || response.Count == 0))
			{
				var word = originalWord.GetText();
				response = word.GetDefaultWordSounds();
				ExceptionLogger.LogError("WordSoundMappingNotFound",
					$"Couldn't retrieve word sound mapping for \"{word}\" ({GetWordLanguage()}), using {response} instead.",
					LogType.Warning);
			}
			// stop other readings
			EventManager.TriggerEvent(EventManager.Event.OnSelectHelp, this,
				new HelpSelectedEventValue(GetWordIndex(), ReadingHelpType.Audio, charIndex));
			// speak clicked char
			OnCharacterClicked(charIndex, GetLabel(), response);
		}

		private bool PRAllowsVoiceHelp()
		{
			return GetAllowedReadingHelp().Any(h => h.GetHelpType() == ReadingHelpType.Audio);
		}

		private bool PRAllowsSignLanguageHelp()
		{
			return GetAllowedReadingHelp().Any(h => h.GetHelpType() == ReadingHelpType.SignLanguage);
		}

		/// <summary>
		/// Event callback for clicking the background GUI,
		// will close itself or do nothing depending on PR settings
		/// </summary>
		private void BackgroundClicked()
		{
			if (!isInteractive)
			{
				return;
			}
			Hide();
		}

		/// <summary>
		/// Triggers sound playback for a clicked letter
		/// </summary>
		/// <param name="word">Word text element</param>
		private void OnCharacterClicked(int charIndex, TMP_Text word, WordLetterSounds sounds)
		{
			isPlayingAudio = true;
			// clear 
			ClearColoring();
			// find which words the character is in
			var words = word.textInfo.wordInfo
				.Where(wi => wi.firstCharacterIndex <= charIndex && wi.lastCharacterIndex >= charIndex)
				.ToArray();
			// clicked string part
			if (words.Length > 0)
			{
				// Only the first word containing the clicked character is used, and playback runs
				// from the clicked letter to the end of that word, not from the word's start.
				var rawEndOfPrintedWord = words[0].lastCharacterIndex;
				var rawEndOfClickedWord = PrintedToRawCharIndex(rawEndOfPrintedWord, word);
				var startSoundIndex = sounds.GetSoundIndex(PrintedToRawCharIndex(charIndex, word));
				var endSoundIndex = sounds.GetSoundIndex(rawEndOfClickedWord);
				// play sounds
				PlayNextLetterSound(startSoundIndex, endSoundIndex, word, sounds);
			}
			// clicked a color tag apparently
			else
			{
				// No word contains the index, so nothing is played and the audio flag is released
				// right away; otherwise Update would stay blocked.
				AudioSource.StopPlaying();
				isPlayingAudio = false;
			}
		}

		/// <summary>
		/// Converts a printed TMP character index to a count of letters before it, the index space
		/// WordLetterSounds uses; e.g. for printed "a-b" the printed index 2 ('b') maps to raw
		/// index 1 because the '-' is skipped.
		/// </summary>
		private int PrintedToRawCharIndex(int printedCharIndex, TMP_Text text)
		{
			return text.textInfo.characterInfo.Take(printedCharIndex).Count(ci => ci.character.IsLetter());
		}

		/// <summary>
		/// Inverse of PrintedToRawCharIndex: returns the printed index of the rawCharIndex-th
		/// letter, or -1 when the text has fewer letters than that.
		/// </summary>
		private int RawToPrintedCharIndex(int rawCharIndex, TMP_Text text)
		{
			for (var i = 0; i < text.textInfo.characterCount; i++)
			{
				if (text.textInfo.characterInfo[i].character.IsLetter())
				{
					if (rawCharIndex == 0)
						return i;
					rawCharIndex--;
				}
			}
			return -1;
		}

		/// <summary>
		/// Sequentially play letter sounds for clicked word
		/// </summary>
		/// <param name="index"></param>
		/// <param name="sent"></param>
		private void PlayNextLetterSound(int index, int lastIndex, TMP_Text text, WordLetterSounds sounds)
		{
			// Index 0 is the first sound of a run and ClearColoring has just been called by
			// OnCharacterClicked, so clearing again is only needed from the second sound on.
			if (index > 0)
			{
				ClearColoring();
			}
			// if letter end not reached, play sound then next
			if (index <= lastIndex)
			{
				// Each sound's completion callback calls this method with index + 1, so sounds
				// play strictly one after another until lastIndex is passed.
				var sound = sounds.GetSoundSequence()[index];
				var rawCharInds = sounds.GetCharIndexes(index);
				var printedCharInds = rawCharInds.Select(i => RawToPrintedCharIndex(i, text)).ToArray();
				// color current 
				ColorOnlyCharacters(printedCharInds);
				// used for "hear syllable" sentence collection
				EventManager.TriggerEvent(EventManager.Event.OnHelpCharacter, this, 
						new HelpCharacterEventValue(GetWordIndex(), index));

				PlayLetterSound(index, sound,
					() => PlayNextLetterSound(index + 1, lastIndex, text, sounds));
			}
			// done
			else
			{
				// clear text selector
				EventManager.TriggerEvent(EventManager.Event.OnHelpCharacter, this, new HelpCharacterEventValue(-1, null));
				// Clearing the flag lets Update resume hover coloring; resetting lastHoverWord
				// below makes the next Update repaint the hovered word even if the pointer has not
				// moved.
				isPlayingAudio = false;
				// clear color
				if (isHoveringWord)
				{
					lastHoverWord = -1;
				}
			}
		}
		#endregion

		#region Character Coloring
		/// <summary>
		/// Get the colors of the vowels and consonants
		/// </summary>
		/// <param name="character"></param>
		/// <returns></returns>
		private Color GetLetterColor(char character)
		{
			// get color by character type
			if (character.IsVowel())
			{
				return DRASATORConstants.COLOR_LETTER_VOWEL;
			}
			else if (character.IsConsonant())
			{
				return DRASATORConstants.COLOR_LETTER_CONSONANT;
			}
			Debug.LogWarningFormat("Character '{0}' is not vowel or consonant!", character);
			return Color.white;
		}
		#endregion
	}
}
