/*
 * Helpers for Vectrosity lines: one empties and redraws a line, the other draws a rectangle
 * outline into an existing line or a new one.
 */
using UnityEngine;
using System.Collections.Generic;
using SytaRen.Utilities.Extensions;
using Vectrosity;

public static class VectrosityUtils {
	public static void Clear(VectorLine line) {
		if (line != null) {
			line.points2.Clear();
			line.Draw();
		}
	}

	public static void DrawRect(ref VectorLine line, Rect rect, Color color, int width = 3) {
		var values = new List<Vector2>();
		values.Add(new Vector2(rect.x, rect.y));
		values.Add(new Vector2(rect.x + rect.width, rect.y));
		values.Add(new Vector2(rect.x + rect.width, rect.y + rect.height));
		values.Add(new Vector2(rect.x, rect.y + rect.height));
		// Repeats the first corner so the continuous line closes the rectangle.
		values.Add(new Vector2(rect.x, rect.y));

		// Reuses an existing line, keeping its width; the width argument applies only when a new
		// line is created.
		if (line != null) {
			line.points2.Clear();
			line.points2.AddRange(values);
			line.color = color;
		} else {
			line = new VectorLine("Rectangle", values, width, LineType.Continuous, Joins.Fill);
			line.color = color;
		}
		line.Draw();
	}
}
