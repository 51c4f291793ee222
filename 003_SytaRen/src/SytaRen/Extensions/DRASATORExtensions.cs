using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using DG.Tweening;
using SytaRen.Books;
using SytaRen.Crypto;
using SytaRen.Loading;
using SytaRen.Plot;
using SytaRen.Screen;
using SytaRen.Table;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Extensions {
public static class DRASATORExtensions {
  #region UI

  /// <summary>
  /// Efficient destruction of all layouted child GameObjects.
  /// </summary>
  /// <param name="lg">layout group reference</param>
  /// <param name="immediately">destroy children immediately or wait until the end of the frame</param>
  public static void ClearLayouted(this LayoutGroup lg, bool immediately = false) {
    // A null group is ignored. Children with a LayoutElement whose ignoreLayout is set are kept.
    if (lg is null) return;
    lg.transform.ClearWhere(IsLayouted, immediately);
  }

  /// <summary>
  /// Checks if a GameObject "is layouted", i.e. if
  /// <ul>
  /// <li>it contains no LayoutElement or</li>
  /// <li>its LayoutElement does not have ignoreLayout set to true</li>
  /// </ul>.
  /// </summary>
  /// <param name="g">GameObject to check</param>
  /// <returns>true if _g_ is layouted, false otherwise</returns>
  public static bool IsLayouted(this GameObject g) {
    var layoutElement = g.GetComponent<LayoutElement>();
    // A child without LayoutElement counts as layouted.
    if (layoutElement != null)
      return !layoutElement.ignoreLayout;
    return true;
  }

  /// <summary>
  /// Checks if a Transform "is layouted". <br/>
  /// This method checks the Transform's parent GameObject <see cref="IsLayouted(UnityEngine.GameObject)"/>.
  /// </summary>
  /// <param name="t">transform to check</param>
  /// <returns>true if _t_'s parent GameObject is layouted, false otherwise</returns>
  public static bool IsLayouted(this Transform t) => t.gameObject.IsLayouted();

  #endregion

  #region Gui

  /// <returns>
  /// <see cref="LanguageManager.GetTextValue(string)"/> for the screen's name in the
  /// currently selected game language. 
  /// </returns>
  public static string GetLocalizedName(this IGuiScreen screen) =>
      LanguageManager.Instance.GetTextValue(screen.GetScreenNameKey());

  /// <summary>
  /// Last sibling is drawn last, so the screen renders above its siblings.
  /// </summary>
  public static void MoveToTop(this IGuiScreen screen) => screen.transform.SetAsLastSibling();

  /// <summary>
  /// Implements filtering of rows on screens with a table view and search field.
  /// </summary>
  /// <param name="table">TableView with items to search</param>
  /// <param name="searchField">The UI search input field</param>
  public static void ReflectSearch(this TableView table, SearchField searchField) =>
      searchField.onValueChanged.AddListener(s => table.SearchAndActivate(s));

  #endregion

  #region Screens
  /// <summary>
  /// Tweens the timer so that it reaches _targetSeconds_ in _tweenTime_ seconds.
  /// This method uses DOTween to create the respective tween.
  /// </summary>
  /// <param name="timer">is tweened</param>
  /// <param name="targetSeconds">target in seconds</param>
  /// <param name="tweenTime">tweenTime in seconds</param>
  /// <returns>reference to the created tweener</returns>
  public static Tweener DOSeconds(this RadialBarChart timer, int targetSeconds, float tweenTime) =>
      DOTween.To(() => timer.TotalSeconds, i => timer.TotalSeconds = i, targetSeconds, tweenTime);

  #endregion


  #region Game Elements

  /// <summary>
  /// Fades the CanvasGroup of this monobehaviour using DOTween.<br/>
  /// You are not allowed to modify the resulting Tweener afterwards, so you can't e.g. set the ease.
  /// <br/> If there's no CanvasGroup attached to the monobehaviour, a warning will be logged to the console.
  /// </summary>
  /// <param name="mono">MonoBehaviour with CanvasGroup to change the alpha value of</param>
  /// <param name="duration">Length of the tween in seconds</param>
  /// <returns>Tweener that performs the alpha animation or null if no CanvasGroup was found.</returns>
  public static Tweener DOFadeIn(this MonoBehaviour mono, float duration = 1f) {
    // The object is activated before fading, and alpha is forced to 0, so the fade always starts
    // fully transparent.
    mono.gameObject.SetActive(true);
    var cv = mono.SecureComponent<CanvasGroup>();
    Tweener tweener = null;
    if (cv != null) {
      cv.alpha = 0f;
      tweener = cv.DOFade(1, duration).SetEase(Ease.Linear);
    } else {
      Debug
          .LogWarningFormat(
              "Tried to perform DOFadeIn on a MonoBehaviour with no CanvasGroup attached.");
    }

    return tweener;
  }


  public static Tweener DOFadeImageIn(this Image img, float duration = 1f,
                                      Ease ease = Ease.Linear) {
    img.gameObject.SetActive(true);
    Tweener tweener = null;

    // Only alpha is reset; the RGB of the image color is kept.
    img.color = img.color.WithAlpha(0);
    tweener = img.DOFade(1, duration).SetEase(ease);

    return tweener;
  }

  /// <inheritdoc cref="DOFadeIn(MonoBehaviour, float)"/>
  public static Sequence DOFadeOut(this MonoBehaviour mono, float duration = 1f) {
    var cv = mono.SecureComponent<CanvasGroup>();
    // The object is deactivated only after the fade completes, via the sequence callback; killing
    // the sequence early leaves it active.
    if (cv != null) {
      return DOTween.Sequence()
                    .Append(cv.DOFade(0, duration).
                                   SetEase(Ease.Linear))
                    .AppendCallback(() => mono.gameObject.SetActive(false));
    }

    Debug
        .LogWarningFormat(
            "Tried to perform DOFadeOut on a MonoBehaviour with no CanvasGroup attached.");
    return null;
  }

  public static Sequence DOFadeImageOut(this Image img, float duration = 1f) =>
      DOTween.Sequence().Append(img.DOFade(0, duration).
                                    SetEase(Ease.Linear)).
              AppendCallback(() => img.gameObject.SetActive(false));

  /// <summary>
  /// Both X and Y are set on every tween step from one interpolated vector.
  /// </summary>
  public static Tweener DOMovePoint(this PlotPoint e, Vector2 target, float duration = 1) =>
      DOTween.To(() => new Vector2(e.X, e.Y), v => {
                   e.X = v.x;
                   e.Y = v.y;
                 }, target, duration);

  #endregion


  #region Language stuff

  /// <summary>
  /// Retrieves the localized version of this IWordType's <see cref="IWordType.Name"/> using
  /// <see cref="LanguageManager.GetTextValue(string)"/>.
  /// </summary>
  /// <returns>Localized name of this IWordType</returns>
  public static string GetLocalizedName(this IWordType wt) => LanguageManager.Instance.GetTextValue(wt.GetName());

  #endregion


  #region Planning

  /// <summary>
  /// Gets the title of _reading_, i.e. <see cref="GetBooksTitle(SytaRen.TransferModel.Planning.ReadingSettings, IEnumerable{PlannedReading}, IEnumerable{BookInfo})"/>
  /// on the <see cref="ReadingSettings"/> of _reading_ .
  /// </summary>
  public static string GetBooksTitle(this PlannedReading reading, IEnumerable<PlannedReading> readings,
                                     IEnumerable<BookInfo> bookInfos) =>
      GetBooksTitle(reading.Settings, readings, bookInfos);

  /// <summary>
  /// Titles of the books in reading's Book Options (if any), comma separated) <br/>
  /// Empty string if reading contains no BookId.
  /// </summary>
  public static string GetBooksTitle(this ReadingSettings settings, IEnumerable<PlannedReading> readings,
                                     IEnumerable<BookInfo> bookInfos) {
    // settings could be UI preview settings
    var bookIds = settings.BookOptions ?? new HashSet<long>();
    // Deferred query: it is re-evaluated by every Count() and Any() below, scanning bookInfos each
    // time.
    var bookOptions = bookIds.Select(i => bookInfos.FirstOrDefault(b => b.Id == i)).
                              Where(b => b != null);
    // Any id without a matching BookInfo aborts with an empty title instead of a partial list.
    // Duplicate ids in BookOptions are kept, since each maps to the same BookInfo.
    if (bookIds.Count() != bookOptions.Count()) {
      var missed = bookIds.Where(l => !bookOptions.Any(b => b.Id == l));
      Debug.LogWarningFormat("Some books (ids = {0}) in PlannedReading are not available", missed.BuildString(","));
      return string.Empty;
    }

    // Reached when BookOptions is null or empty, since the mismatch check above already returned
    // otherwise.
    if (bookOptions.Count() == 0) {
      Debug.LogWarningFormat("No books defined for PlannedReading");
      return string.Empty;
    }

    return DRASATORUtils.GetBooksTitle(bookOptions);
  }

  #endregion


  #region Planning Question stuff

  /// <summary>
  /// Retrieves the localized version of this ComponentType's <see cref="ComponentType.Name"/>
  /// using <see cref="LanguageManager.GetTextValue(string)"/>.
  /// </summary>
  /// <returns>Localized name of this ComponentType </returns>
  public static string GetLocalizedName(this ComponentType type) =>
      LanguageManager.Instance.GetTextValue(type.Name);

  #endregion

  #region General

  /// <summary>
  /// Checks if <see cref="ITokenLoader.GetOpenScopes"/> returns a collection
  /// containing <paramref name="scope"/>.
  /// </summary>
  /// <param name="tokenIndex">Index of the token to check</param>
  /// <param name="scope">Scope to test for</param>
  public static bool IsInScope(this ITokenLoader loader, int tokenIndex, string scope) =>
      loader.GetOpenScopes(tokenIndex).Contains(scope);

  #endregion

  #region Loading

  public static IEnumerator WaitWhileLoading(this ILoading Loading) {
    // just to make sure loading has started...
    yield return null;
    while (Loading.IsLoading()) {
      // just wait for the next frame
      yield return null;
    }
  }

  #endregion

  #region Localization

  /// <summary>
  /// Sets the current language of this LanguageManager to _language_
  /// if it is supported.
  /// </summary>
  /// <param name="language">Language string to be set</param>
  public static void SetLanguage(this LanguageManager lm, string language) {
    // Uses LanguageManager.Instance, not lm. An exact culture name is tried first; for "x-y" only
    // the part before the first '-' is tried next.
    if (LanguageManager.Instance.IsCultureSupported(language)) {
      LanguageManager.Instance.ChangeLanguage(language);
    } else {
      // if the language is not found, we test for the two digit language (i.e. x for the format x-y)
      var splits = language.Split('-');
      if (splits.Length > 1) {
        if (LanguageManager.Instance.IsCultureSupported(splits[0])) {
          LanguageManager.Instance.ChangeLanguage(splits[0]);
          Debug.LogFormat("Language \"{0}\" not directly supported. Using raw language \"{1}\".", language, splits[0]);
        } else {
          Debug.LogWarningFormat("Language \"{0}\" or \"{1}\" not supported. Fix your configuration.", language,
                                 splits[0]);
        }
      } else {
        Debug.LogWarningFormat("Language \"{0}\" not supported. Fix your configuration.", language);
      }
    }
  }

  #endregion

  #region Math

  /// <summary>
  /// Checks if the two floats are approximately the same.
  /// </summary>
  /// <param name="first">any float</param>
  /// <param name="second">any float</param>
  /// <returns>
  /// True if the floats are the same up to the precision of
  /// milliseconds, false otherwise.
  /// </returns>
  public static bool TimeApprox(this float first, float second) => Math.Abs(first - second) < 0.001;

  /// <summary>
  /// This is C#'s ToString() but cultures aware. Essentially, it uses
  /// the NumberFormatInfo of the provided culture to format _float_.
  /// </summary>
  public static string ToLocalString(this float @float, int decimalDigits, CultureInfo culture,
                                     bool trimZeros = false) =>
      trimZeros ?
          @float.ToString(decimalDigits, culture.NumberFormat) :
          @float.ToString("F" + decimalDigits, culture.NumberFormat);

  #endregion
  #region Config

  public static Dictionary<string, string> ToConfigDict(this TextAsset asset) {
    if (asset != null) {
      return SplitConfigString(asset.text);
    }

    return null;
  }
  /// <summary>
  /// Unlike the plain overload, a null asset here reaches SplitConfigString with null and throws.
  /// </summary>
  public static Dictionary<string, string> ToConfigDict(this TextAsset asset, string encryptionKey) =>
      SplitConfigString(asset.DecryptString(encryptionKey));

  public static string DecryptString(this TextAsset asset, string encryptionKey) {
    if (asset != null) {
      var decrypted = asset.DecryptBytes(encryptionKey);
      // The decrypted bytes are read as UTF-8 text.
      return Encoding.UTF8.GetString(decrypted);
    }

    return null;
  }

  public static byte[] DecryptBytes(this TextAsset asset, string encryptionKey) {
    if (asset != null) {
      return new FileEncryptor(encryptionKey).DecryptBytes(asset.bytes);
    }

    return null;
  }

  /// <summary>
  /// Each non-empty line is split at the first '=' only, so values may contain '='. A line without
  /// '=' has no arr[1] and throws; a repeated key makes ToDictionary throw. Keys and values are
  /// trimmed, so "a = b\r" gives "a" -&gt; "b".
  /// </summary>
  private static Dictionary<string, string> SplitConfigString(string str) =>
      str.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).
          Select(l => l.Split(new[] { '=' }, 2)).
          ToDictionary(arr => arr[0].Trim(), arr => arr[1].Trim());

  #endregion

  #region Question

  public static string ToDetailString(this Vector2 v) =>
      $"({v.x:0.000},{v.y:0.000})";

  public static string GetPasswordErrorText(this PasswordValidator.ValidationResult result) {
    switch (result) {
    case PasswordValidator.ValidationResult.RequireMatch:
      return "wizard.user.passwordmismatch";
    case PasswordValidator.ValidationResult.MinimumLength:
      return "wizard.user.passwordshort";
    case PasswordValidator.ValidationResult.MaximumLength:
      return "wizard.user.passwordlong";
    case PasswordValidator.ValidationResult.RequireDigit:
      return "wizard.user.passworddigit";
    case PasswordValidator.ValidationResult.RequireLowercase:
      return "wizard.user.passwordlower";
    case PasswordValidator.ValidationResult.RequireUppercase:
      return "wizard.user.passwordupper";
    case PasswordValidator.ValidationResult.RequireNonAlphanumeric:
      return "wizard.user.passwordspecialchar";
    case PasswordValidator.ValidationResult.OK:
      return "wizard.user.passwordvalid";
    // Unknown results yield null, not a text key.
    default:
      return null;
    }
  }

  #endregion

  #region Reflection

  /// <summary>
  /// Neat hack to allow a quick toString() output with this object's values. <br/>
  /// The name of the class istelf is used, followed by ':\n'.
  /// Afterwards, all public properties and fields will be iterated, adding
  /// <code>name = value.ToString()</code> for each of them (either in the lines with properties
  /// or with the public fields).<br/>
  /// Finally, the two sections are concated.
  /// </summary>
  public static string ToStringReflect(this object obj) {
    var toStringBuilder = new StringBuilder();

    toStringBuilder.Append(obj.GetType().ToString());
    toStringBuilder.Append(":\n");
    // Indexers are skipped because GetValue without index arguments would throw for them.
    toStringBuilder.Append(
        obj.GetType().GetProperties().
            Where(p => p.CanRead).
            Where(p => p.GetIndexParameters().Length == 0).
            Select(p => {
          var val = p.GetValue(obj, null);
          return $"{p.Name} = {(val == null ? "null" : ObjectToString(val))}";
        }).BuildString("\n"));
    // No newline is placed between the property and field blocks, so the last property and first
    // field share a line.
    toStringBuilder.Append(
        obj.GetType().GetFields().
            Where(f => f.IsPublic).
            Select(f => $"{f.Name} = {f.GetValue(obj)}").BuildString("\n"));

    return toStringBuilder.ToString();
  }

  private static string ObjectToString(object value) {
    // Collections are listed by their items, comma separated, instead of the type name ToString
    // would give. Only properties go through this; fields use plain ToString.
    if (value is ICollection) {
      var collection = (ICollection)value;
      return collection.GetEnumerator().ToEnumerable().Cast<object>().BuildString(",");
    }

    return value.ToString();
  }

  private static IEnumerable ToEnumerable(this IEnumerator iterator) {
    while (iterator.MoveNext()) {
      yield return iterator.Current;
    }
  }

  #endregion

  #region LayoutConfiguration

  /// <summary>
  /// A fixed 273 is taken off the first resolution entry, so 1920 gives 1647.
  /// </summary>
  public static float GetLayoutWidth(this BookLayout layout) => layout.Resoultion[0] - 273;


  /// <summary>
  /// A fixed 207 is taken off the second resolution entry, so 1080 gives 873.
  /// </summary>
  public static float GetLayoutHeight(this BookLayout layout) => layout.Resoultion[1] - 207;

  #endregion

  #region CallstackPrint

  public static string CallstackPrint(this MonoBehaviour obj) {
    // Unity's overloaded == also treats destroyed objects as null here.
    if (obj == null) {
      return "MonoBehaviour";
    }

    return $"{obj.GetType().Name}";
  }

  public static string CallstackPrint(this LoadingTask obj) {
    if (obj == null) {
      return "(Task)null";
    }

    var b = new StringBuilder();
    b.Append("(Task)");
    b.Append(obj.Id);
    b.Append("[");
    b.Append(obj.Number);
    b.Append("]");
    b.Append("(");
    // Child ids are joined with ", " inside parentheses, e.g. "(Task)7[2](3, 4)".
    if (obj.Count > 0) {
      b.Append(obj[0].Id);
      for (var i = 1; i < obj.Count; i++) {
        b.Append(", ");
        b.Append(obj[i].Id);
      }
    }

    b.Append(")");
    return b.ToString();
  }

  #endregion
}
}
