// Stands in for TMP_TextUtilities of TextMesh Pro (TMPro): which character or word of a text lies
// nearest a screen position, from the boxes of the text's measured layout (an overlay canvas, so
// the camera is not used).
using UnityEngine;

namespace TMPro
{
    public static class TMP_TextUtilities
    {
        /// <summary>
        /// The index of the character whose box is nearest (0 distance inside it); -1 if there is
        /// none.
        /// </summary>
        public static int FindNearestCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
        {
            Vector3 local = text.rectTransform.InverseTransformPoint(position);
            TMP_TextInfo info = text.textInfo;
            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo character = info.characterInfo[i];
                if (visibleOnly && !character.isVisible)
                {
                    continue;
                }
                float distance = SquaredDistance(local, character.origin, character.descender, character.xAdvance, character.ascender);
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The index of the word whose box (first to last character) is nearest; -1 if there is
        /// none.
        /// </summary>
        public static int FindNearestWord(TMP_Text text, Vector3 position, Camera camera)
        {
            Vector3 local = text.rectTransform.InverseTransformPoint(position);
            TMP_TextInfo info = text.textInfo;
            int nearest = -1;
            float best = float.MaxValue;
            for (int w = 0; w < info.wordInfo.Length; w++)
            {
                TMP_CharacterInfo first = info.characterInfo[info.wordInfo[w].firstCharacterIndex];
                TMP_CharacterInfo last = info.characterInfo[info.wordInfo[w].lastCharacterIndex];
                float distance = SquaredDistance(local, first.origin, first.descender, last.xAdvance, first.ascender);
                if (distance < best)
                {
                    best = distance;
                    nearest = w;
                }
            }
            return nearest;
        }

        private static float SquaredDistance(Vector3 point, float xMin, float yMin, float xMax, float yMax)
        {
            float dx = System.Math.Max(System.Math.Max(xMin - point.x, 0), point.x - xMax);
            float dy = System.Math.Max(System.Math.Max(yMin - point.y, 0), point.y - yMax);
            return dx * dx + dy * dy;
        }
    }
}
