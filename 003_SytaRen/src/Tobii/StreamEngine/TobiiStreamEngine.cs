using System;
using System.Runtime.InteropServices;

namespace Tobii.StreamEngine
{
    /// <summary>
    /// Sequential layout mirrors the native struct field for field. Two 4-byte floats make this
    /// struct 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TobiiVector2
    {
        public float x;
        public float y;
    }

    /// <summary>
    /// Three 4-byte floats make this struct 12 bytes. Reordering or adding fields breaks every
    /// struct that embeds it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TobiiVector3
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// This lays out as 8 + 4 + 8 + 4 + 8 = 32 bytes, with each status enum marshaled as a 4-byte
    /// int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tobii_calibration_point_data_t
    {
        public TobiiVector2 point_xy;
        public tobii_calibration_point_status_t left_status;
        public TobiiVector2 left_mapping_xy;
        public tobii_calibration_point_status_t right_status;
        public TobiiVector2 right_mapping_xy;
    }

    public enum tobii_calibration_point_status_t
    {
        TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID = 0,
        TOBII_CALIBRATION_POINT_STATUS_VALID_BUT_NOT_USED_IN_CALIBRATION = 1,
        TOBII_CALIBRATION_POINT_STATUS_VALID_AND_USED_IN_CALIBRATION = 2,
    }

    public enum tobii_calibration_stimulus_point_status_t
    {
        TOBII_CALIBRATION_STIMULUS_POINT_STATUS_FAILED_OR_INVALID = 0, // The point could not be shown on the display, thus failed (or was invalid).
        TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_NOT_USED = 1, // The point could be shown on the display, yet was not used in the calibration.
        TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_USED = 2, // The point could be shown on the display, and was used in the calibration.
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tobii_calibration_stimulus_points_t
    {

        public int stimulus_point_count;

        /// <summary>
        /// This always marshals as exactly 32 inline elements, whatever stimulus_point_count holds.
        /// The length must match the native array, or the struct size no longer matches.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public tobii_calibration_stimulus_point_data_t[] stimulus_points;
    }

    /// <summary>
    /// Only the integer crosses the native boundary, so each value must stay equal to its native
    /// counterpart.
    /// </summary>
    public enum tobii_capability_t
    {
        TOBII_CAPABILITY_DISPLAY_AREA_WRITABLE = 0, // Bit 0: Display area is currently writable. Currently, this capability is only supported for eye trackers that uses a wall mount (i.e. does not have a serial number starting with "TX" or "TT")
        TOBII_CAPABILITY_CALIBRATION_2D = 1, // Bit 1: Runs 2D calibration
        TOBII_CAPABILITY_CALIBRATION_3D = 2, // Bit 2: Runs 3D calibration
        TOBII_CAPABILITY_PERSISTENT_STORAGE = 3, // Bit 3: If there's persistent storage available
        TOBII_CAPABILITY_CALIBRATION_PER_EYE = 4, // Bit 4: Per eye calibration available
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_3D_GAZE_COMBINED = 5, // Bit 5: Compound data stream wearable 3d gaze combined
        TOBII_CAPABILITY_FACE_TYPE = 6, // Bit 6: Two capability bits are used to indicate face type.
        // 1 0 N/A
        // ---- ----------
        // 0 0 Unknown
        // 0 1 Not visible
        // 1 0 Partial
        // 1 1 Full
        // The N/A (not applicable) combination always implies Unknown.
        TOBII_CAPABILITY_COMPOUND_STREAM_USER_POSITION_GUIDE_XY = 7, // Bit 8: Compound data stream user position guide xy
        TOBII_CAPABILITY_COMPOUND_STREAM_USER_POSITION_GUIDE_Z = 8, // Bit 9: Compound data stream user position guide z
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_LIMITED_IMAGE = 9, // Bit 10: Compound data stream wearable limited iamge
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_PUPIL_DIAMETER = 10, // Bit 11: Compound data stream wearable pupil diameter
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_PUPIL_POSITION = 11, // Bit 12: Compound data stream wearable pupil position
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_EYE_OPENNESS = 12, // Bit 13: Compound data stream wearable eye openness
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_3D_GAZE_PER_EYE = 13, // Bit 14: Compound data stream wearable 3d gaze per eye
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_USER_POSITION_GUIDE_XY = 14, // Bit 15: Compound data stream wearable user position guide xy
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_TRACKING_IMPROVEMENTS = 15, // Bit 16: Compound data stream wearable tracking improvements
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_CONVERGENCE_DISTANCE = 16, // Bit 17: Compound data stream wearable convergence distance
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_IMPROVE_USER_POSITION_HMD = 17, // Bit 18: Compound data stream wearable improve user position HMD
        TOBII_CAPABILITY_COMPOUND_STREAM_WEARABLE_INCREASE_EYE_RELIEF = 18, // Bit 19: Compound data stream wearable increase eye relief
    }

    /// <summary>
    /// Native code keeps a pointer to this delegate, so the instance must stay referenced while it
    /// is registered, or the garbage collector may free it. size is pointer-sized, which fits both
    /// 32-bit and 64-bit builds.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tobii_data_receiver_t(IntPtr data, IntPtr size, IntPtr user_data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tobii_device_info_t
    {

        /// <summary>
        /// Each string is an inline Ansi char buffer whose SizeConst includes the terminator, so at
        /// most 255 characters come back here. The ten buffers total 2048 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string serial_number;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string generation;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string firmware_version;

        /// <summary>
        /// Buffer widths drop to 128 from here. Every SizeConst must match its native field, or all
        /// later fields shift.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string integration_id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string hw_calibration_version;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string hw_calibration_date;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string lot_id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string integration_type;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string runtime_build_version;
    }

    /// <summary>
    /// The same delegate lifetime rule as the data receiver applies. timestamp_us is a 64-bit
    /// value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tobii_device_list_change_callback_t(string url, tobii_device_list_change_type_t type, tobii_device_readiness_t readiness, long timestamp_us);

    public enum tobii_device_list_change_type_t
    {
        TOBII_DEVICE_LIST_CHANGE_TYPE_ADDED = 0, // New device added to list
        TOBII_DEVICE_LIST_CHANGE_TYPE_REMOVED = 1, // Existing device removed from list
        TOBII_DEVICE_LIST_CHANGE_TYPE_CHANGED = 2, // Existing device readiness changed
    }

    public enum tobii_device_readiness_t
    {
        TOBII_DEVICE_READINESS_WAITING_FOR_FIRMWARE_UPGRADE = 0, // Waiting for firmware upgrade before device is ready
        TOBII_DEVICE_READINESS_UPGRADING_FIRMWARE = 1, // Firmware upgrade is currently running
        TOBII_DEVICE_READINESS_WAITING_FOR_DISPLAY_AREA = 2, // Display area is required before device is ready
        TOBII_DEVICE_READINESS_WAITING_FOR_CALIBRATION = 3, // Device requires a calibration before it is ready
        TOBII_DEVICE_READINESS_CALIBRATING = 4, // Calibration is currently running
        TOBII_DEVICE_READINESS_READY = 5, // Device is ready for stream subscriptions
        TOBII_DEVICE_READINESS_PAUSED = 6, // Device is in suspended mode (applies to Tobii Pro Spark only)
        TOBII_DEVICE_READINESS_MALFUNCTIONING = 7, // Device is not operational
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tobii_device_url_receiver_t(string url, IntPtr user_data);

    /// <summary>
    /// Both timestamps are 64-bit and signal is an unsigned 32-bit value. The same delegate
    /// lifetime rule applies.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tobii_digital_syncport_callback_t(uint signal, long timestamp_tracker_us, long timestamp_system_us, IntPtr user_data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tobii_display_area_t
    {
        /// <summary>
        /// Each corner is 12 bytes, so the whole struct is 36 bytes.
        /// </summary>
        public TobiiVector3 top_left_mm_xyz;
        public TobiiVector3 top_right_mm_xyz;
        public TobiiVector3 bottom_left_mm_xyz;
    }

    public enum tobii_enabled_eye_t
    {
        TOBII_ENABLED_EYE_LEFT = 0,
        TOBII_ENABLED_EYE_RIGHT = 1,
        TOBII_ENABLED_EYE_BOTH = 2,
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tobii_enumerated_device_receiver_t(ref tobii_enumerated_device_t enumerated_device, IntPtr user_data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tobii_enumerated_device_t
    {

        /// <summary>
        /// These widths differ from those in tobii_device_info_t. Each struct must follow its own
        /// native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string url;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string serial_number;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string generation;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string firmware_version;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 120)]
        public string integration;

        /// <summary>
        /// readiness sits at offset 760, after 256 + 128 + 64 + 64 + 128 + 120 bytes of char
        /// buffers, which makes the struct 764 bytes.
        /// </summary>
        public tobii_device_readiness_t readiness;
    }
}
