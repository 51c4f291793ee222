/*
 * Shows one Markdown image token as a UI element. SetURL pulls the URL out of the token, and Start
 * then loads it in one of two ways: as an animated GIF through AnimatedGifPlayer on a RawImage, or
 * as a sprite downloaded over HTTP into an Image. In both paths the nested InVerticalAspectKeeper
 * receives the image's pixel size and sets a LayoutElement so the picture spans the parent's width
 * and keeps its aspect ratio. SetURL must run before Start.
 */
using SytaRen;
using SytaRen.Extensions;
using SytaRen.Web;
using OldMoatGames;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class MarkdownImage : MonoBehaviour {

    #region DI
    [Inject] public HttpConnection.Factory HttpFactory { private get; set; }
    #endregion

    private string url;

    public void SetURL(string rawImageToken) {
        url = ExtractURL(rawImageToken);
    }

    private void Start() {
        // Only the extension decides the path, and it is compared without case, so ".GIF" also
        // plays as an animation.
        if (string.Equals(Path.GetExtension(url), ".gif", System.StringComparison.OrdinalIgnoreCase)) {
            AnimatedGifPlayer gif = this.SecureComponent<AnimatedGifPlayer>();
            gif.OnReady += () => OnGifReady(gif);
            gif.TargetComponent = this.SecureComponent<RawImage>();
            gif.FileName = url;
            gif.Init();
        }
        else {
            LoadSpriteURL(url, (s) => {
                // The download completes later; this Unity null check stops work on a component
                // destroyed in the meantime.
                if (this == null) {
                    return;
                }
                Image image = this.SecureComponent<Image>();
                image.preserveAspect = true;
                image.SetSprite(s);
                image.SecureComponent<InVerticalAspectKeeper>().SetTarget(s.textureRect.size);
            });
        }
    }

    private void LoadSpriteURL(string url, System.Action<Sprite> onResult) {
        HttpFactory.Create(url).Send(new HttpBuilder(), (w) => onResult.Invoke(DRASATORUtils.SpriteFromBytes(w.GetBodyBytes(), Path.GetFileName(url))));
    }

    private void OnGifReady(AnimatedGifPlayer gif) {
        gif.Play();
        gif.SecureComponent<InVerticalAspectKeeper>().SetTarget(new Vector2(gif.Width, gif.Height));
    }

    private string ExtractURL(string rawImageToken) {
        // Greedy match from the first '(' to the last ')'. The first space-separated part is the
        // URL, which drops an optional title: (pic.png "t") gives pic.png.
        Match match = Regex.Match(rawImageToken, @"\(.+\)");
        string target = match.Value;
        string[] split = target.Split(' ');
        string url = split[0].Trim('(', ')');
        return url;
    }

    private class InVerticalAspectKeeper : MonoBehaviour {

        private Vector2 vector = Vector2.zero;

        private void Update() {
            // Recomputes the layout sizes whenever this RectTransform's hasChanged flag is set.
            bool sizeChanged = transform.GetComponent<RectTransform>().hasChanged;
            if (sizeChanged) {
                UpdatePreferredHeight(vector);
            }
        }

        public void SetTarget(Vector2 vector) {
            this.vector = vector;
            UpdatePreferredHeight(this.vector);
        }

        private void UpdatePreferredHeight(Vector2 spriteSize) {
            UpdatePreferredHeight(spriteSize.x, spriteSize.y);
        }

        private void UpdatePreferredHeight(float spriteW, float spriteH) {
            Vector2 parentSize = transform.parent.gameObject.GetComponent<RectTransform>().Size();
            float aspectRatio = spriteH / spriteW;
            // Fits the width to the parent and never scales above natural height. A 200x100 image
            // in a 300-wide parent gives min(100, 150) = 100; in a 100-wide parent it gives 50.
            float height = Mathf.Min(spriteH, parentSize.x * aspectRatio);
            LayoutElement le = this.SecureComponent<LayoutElement>();
            le.minWidth = 0;
            le.preferredWidth = parentSize.x;
            le.minHeight = 0;
            le.preferredHeight = height;
        }
    }
}
