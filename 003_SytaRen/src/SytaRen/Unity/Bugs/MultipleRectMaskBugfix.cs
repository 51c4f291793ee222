/*
 * Adds a MonoBehaviour whose Start method has an empty body, so it does no work.
 */
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Extensions;

namespace SytaRen.Unity.Bugs
{
	public class MultipleRectMaskBugfix : MonoBehaviour
	{
		void Start ()
		{
		}
	}
}
