/*
 * Converts Tobii Stream Engine vectors and calibration data into Unity and transfer-model types.
 * ToAbstraction keeps one sample per calibration target and scores each valid target by
 * gaze-to-target error through AverageDistance and Distance. It marks success when enough targets
 * are valid, then recalculates the result's score.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Session;
using Newtonsoft.Json;
using Tobii.StreamEngine;
using UnityEngine;

namespace SytaRen.Extensions {
	public static class TobiiStreamEngineExtensions {
		public static Vector2 ToUnityVector( this TobiiVector2 value ) {
			return new Vector2( value.x, value.y );
		}

		public static bool IsValid( this tobii_validity_t value ) {
			return value == tobii_validity_t.TOBII_VALIDITY_VALID;
		}
		
		public static CalibrationResult ToAbstraction(this List<tobii_calibration_point_data_t> calibration_points, tobii_display_area_t displayArea, int stimuli, Vector2 screenSizeCM ) {
			// Display-area corners are in millimetres, so dividing by 10 below yields the reported
			// ScreenSize in centimetres.
			float screenSizeX = displayArea.top_right_mm_xyz.x - displayArea.top_left_mm_xyz.x;
			float screenSizeY = displayArea.top_right_mm_xyz.y - displayArea.bottom_left_mm_xyz.y;
			// Bools sort false before true, so descending order puts a valid sample first whenever
			// a target has one.
			IEnumerable<tobii_calibration_point_data_t> points = calibration_points
				.GroupBy( p => p.point_xy )
				.Select( g => g
					.OrderByDescending( p => p.IsValid() )
					.First() );

			// Invalid targets get float.MaxValue as their error, ranking them as the worst
			// possible accuracy.
			CalibrationResult.Point[] pointAccuracies = points
				.Select( p => new CalibrationResult.Point(
					new JsonVector2( p.point_xy.x, p.point_xy.y ),
					p.IsValid() ? AverageDistance( p, screenSizeCM ) : float.MaxValue ) )
				.ToArray();


			// WasSuccess needs at least stimuli valid distinct targets; with stimuli 5 and 4 valid
			// targets it is false.
			var res = new CalibrationResult {
				PointAccuracies = pointAccuracies,
				WasSuccess = stimuli <= points
					.Count( p => p.IsValid() ),
				ScreenSize = new JsonVector2( screenSizeX / 10f, screenSizeY / 10f )
			};
			res.RecalculateScore();
			return res;
		}
		
		/// <summary>
		/// A target is valid when either eye's status is not FAILED_OR_INVALID.
		/// </summary>
		private static bool IsValid( this tobii_calibration_point_data_t point ) {
			return point.left_status != tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID ||
			       point.right_status != tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID;
		}

		/// <summary>
		/// Both eyes are averaged when both are valid; otherwise the valid eye alone counts.
		/// </summary>
		private static float AverageDistance( tobii_calibration_point_data_t point, Vector2 screenSizeCM ) {
			bool left = point.left_status != tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID;
			bool right = point.right_status != tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID;
			if( left && right )
				return (Distance( point.left_mapping_xy, point.point_xy, screenSizeCM ) +
				       Distance( point.right_mapping_xy, point.point_xy, screenSizeCM ))/2;
			// Callers pass only valid targets, so here exactly one eye is valid.
			return left ? Distance( point.left_mapping_xy, point.point_xy, screenSizeCM )
			            : Distance( point.right_mapping_xy, point.point_xy, screenSizeCM );
		}

		/// <summary>
		/// Scales each axis difference by screenSizeCM, then takes the Euclidean length:
		/// differences (0.01, 0.02) on a 50×30 screen give sqrt(0.25+0.36)≈0.78.
		/// </summary>
		private static float Distance( TobiiVector2 first, TobiiVector2 second, Vector2 screenSizeCM ) {
			float x = (first.x-second.x) * screenSizeCM.x;
			float y = (first.y-second.y) * screenSizeCM.y;
			return Mathf.Sqrt(x * x + y * y);
		}
	}
}
