// Stands in for the part of the Tobii Stream Engine C# binding (Tobii.StreamEngine) that the
// vendored 003_SytaRen/src/Tobii/StreamEngine/TobiiStreamEngine.cs lacks: the error and validity
// codes, the gaze, user-position-guide, time-sync and mounting structs, and the callbacks. Nothing
// crosses to native code here, so they are plain types.
using System;

namespace Tobii.StreamEngine
{
    public enum tobii_error_t
    {
        TOBII_ERROR_NO_ERROR,
        TOBII_ERROR_INTERNAL,
        TOBII_ERROR_INSUFFICIENT_LICENSE,
        TOBII_ERROR_INVALID_PARAMETER,
        TOBII_ERROR_CONNECTION_FAILED,
        TOBII_ERROR_OPERATION_FAILED,
        TOBII_ERROR_ALREADY_SUBSCRIBED,
        TOBII_ERROR_CALLBACK_IN_PROGRESS,
        TOBII_ERROR_FIRMWARE_UPGRADE_IN_PROGRESS,
    }

    public enum tobii_validity_t
    {
        TOBII_VALIDITY_INVALID,
        TOBII_VALIDITY_VALID,
    }

    /// <summary>
    /// The callers name no result; no device is created here to fill the list.
    /// </summary>
    public enum tobii_license_validation_result_t
    {
    }

    public struct tobii_gaze_data_eye_t
    {
        public tobii_validity_t gaze_point_validity;
        public TobiiVector2 gaze_point_on_display_normalized_xy;
        public tobii_validity_t pupil_validity;
        public float pupil_diameter_mm;
    }

    public struct tobii_gaze_data_t
    {
        public long timestamp_tracker_us;
        public tobii_gaze_data_eye_t left;
        public tobii_gaze_data_eye_t right;
    }

    public struct tobii_user_position_guide_t
    {
        public long timestamp_us;
        public tobii_validity_t left_position_validity;
        public TobiiVector3 left_position_normalized_xyz;
        public tobii_validity_t right_position_validity;
        public TobiiVector3 right_position_normalized_xyz;
    }

    public struct tobii_timesync_data_t
    {
        public long system_start_us;
        public long system_end_us;
        public long tracker_us;
    }

    /// <summary>
    /// Only passed from one call to the next; the callers read none of it.
    /// </summary>
    public struct tobii_geometry_mounting_t
    {
    }

    /// <summary>
    /// Named by the vendored tobii_calibration_stimulus_points_t; the callers read none of it.
    /// </summary>
    public struct tobii_calibration_stimulus_point_data_t
    {
    }

    public delegate void tobii_gaze_data_callback_t(ref tobii_gaze_data_t gaze_data, IntPtr user_data);

    public delegate void tobii_user_position_guide_callback_t(ref tobii_user_position_guide_t data, IntPtr user_data);

    public delegate void tobii_output_frequency_receiver_t(float output_frequency, IntPtr user_data);
}
