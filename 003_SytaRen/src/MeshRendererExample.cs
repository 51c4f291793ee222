/*
 * Rocks the object back and forth about Y at 50 degrees per second.
 */
using UnityEngine;

public class MeshRendererExample : MonoBehaviour {
	private float dir = 1;
	void Update() {
		transform.Rotate (new Vector3 (0, dir, 0) * 50f * Time.deltaTime);
		// rotation.y is a quaternion component, not an angle in degrees.
		if (transform.rotation.y > 0.8) {
			dir = -1f;
		}
		if (transform.rotation.y < 0.3) {
			dir = 1f;
		}
	}
}
