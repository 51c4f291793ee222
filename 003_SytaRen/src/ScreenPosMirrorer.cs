using SytaRen.Extensions;
using UnityEngine;

// Copies the position and size of a target object onto this object.
public abstract class ScreenPosMirrorer : MonoBehaviour {

	private bool isStarted = false;

	protected abstract RectTransform GetPositionTarget();
	protected abstract void OnStart();

	protected virtual void Awake() { }

	/// <summary>
	/// Subclasses may call this before Unity does, and the guard makes the body run once.
	/// </summary>
	protected void Start() {
		if (!isStarted) {
			// Execute our own Awake here;
			Awake();

			var targetRT = GetPositionTarget();
			Rect guiPos = targetRT.GetGUIPosition();
			RectTransform rt = GetComponent<RectTransform>();
			rt.position = AccountForPivots(rt, targetRT);
			rt.sizeDelta = guiPos.size;

			OnStart();
			isStarted = true;
		}
	}

	void Update() {

	}

	private Vector3 AccountForPivots(RectTransform fromRT, RectTransform toRT) {
		// The target position is shifted by size × pivot difference. For a target 100 wide with
		// pivot 0.5 and own pivot 0, x moves by -50 onto the target's left edge.
		return toRT.position - Vector3.Scale(toRT.rect.size, toRT.pivot - fromRT.pivot);
	}

}
