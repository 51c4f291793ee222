using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Unity
{
    // Forces nested layers with overrideSorting = true, to not draw 'under' their parent layer.
    [RequireComponent(typeof(Canvas))]
    public class UnityCanvasLayerBug : MonoBehaviour
    {
        private void OnEnable()
        {
            StartCoroutine(Fix());
        }
        private void Update()
        {
            
        }
        private IEnumerator Fix()
        {
            // Waits one frame so the canvas hierarchy is built before sorting is reapplied.
            yield return 0;
            
            // Toggling overrideSorting off and on makes the canvas recompute its sort order
            // relative to its parent.
            GetComponent<Canvas>().overrideSorting = false;
            GetComponent<Canvas>().overrideSorting = true;
            
            yield return 0;
        }
    }
}
