/*
 * Captures UI content as images. PlaceInCanvas lays a RectTransform into the container and
 * CleanCanvas empties it. GrabToPNG calls GrabToPNGBytes, which calls GrabToTexture2D to render
 * the camera into a temporary render texture and read a pixel rectangle back. The serialized
 * camera, container and canvas must be assigned before any of these run.
 */
using UnityEngine;
using System.IO;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;

public class CanvasExporter : MonoBehaviour
{
    [SerializeField]
    private Camera renderCamera = null;
    [SerializeField]
    private RectTransform area = null;
    [SerializeField]
    private Canvas canvas = null;

    private void Start()
    {
    }

    private void Update()
    {
    }

    public RectTransform GetContainer()
    {
        return area;
    }

    public void CleanCanvas()
    {
        foreach (Transform go in area.transform.GetChildren())
        {
            // The container's own object and the camera's object are spared. Unity defers Destroy
            // to the end of the frame, so the children stay in place until then.
            if (go.gameObject != area.gameObject && go.gameObject != renderCamera.gameObject)
            {
                Destroy(go.gameObject);
            }
        }
    }

    public void PlaceInCanvas(RectTransform rt, Rect rect)
    {
        // Each Canvas among the descendants takes the container's layer, since a camera picks what
        // it draws by layer through its culling mask.
        rt.GetDescendants()
        .Select(t => t.GetComponent<Canvas>())
        .Where(c => c != null)
        .ForEach((c) =>
        {
            c.gameObject.layer = GetContainer().gameObject.layer;
        });

        rt.SetParent(GetContainer().transform, false);
        // With both anchors and the pivot at the top-left corner, sizeDelta is the full size, so a
        // 300x200 rect makes a 300x200 element.
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.localPosition = Vector2.zero;
        rt.sizeDelta = rect.size;
    }

    public Rect GetFullscreen()
    {
        return canvas.pixelRect;
    }

    public void GrabToPNG(Rect subset, string path)
    {
        var bytes = GrabToPNGBytes(subset);
        File.WriteAllBytes(path, bytes);
        Debug.LogFormat("Screenshot ({0},{1}) saved to: {2}", subset.size.x, subset.size.y, path);
    }

    public byte[] GrabToPNGBytes(Rect subset)
    {
        var tex = GrabToTexture2D(subset);
        return tex.EncodeToPNG();
    }

    public Texture2D GrabToTexture2D(Rect subset)
    {
        // The temporary target matches the camera's pixel size and has a 24-bit depth buffer.
        RenderTexture tempTexture = new RenderTexture(renderCamera.pixelWidth, renderCamera.pixelHeight, 24, RenderTextureFormat.ARGB32);
        renderCamera.targetTexture = tempTexture;
        renderCamera.Render();

        renderCamera.targetTexture = null;
        // ReadPixels copies from the active render texture, so subset is given in that texture's
        // pixel coordinates.
        RenderTexture.active = tempTexture;

        // Fractional sizes are truncated, so a 100.7 by 50.2 subset yields a 100 by 50 texture.
        Texture2D tex = new Texture2D((int)subset.size.x, (int)subset.size.y, TextureFormat.ARGB32, false);
        tex.ReadPixels(subset, 0, 0);

        RenderTexture.active = null;
        Destroy(tempTexture);

        // The caller owns the returned texture.
        return tex;
    }
}
