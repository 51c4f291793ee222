// Stands in for the Interop class of the Tobii Stream Engine C# binding (Tobii.StreamEngine), the
// calls into the native Stream Engine library. That library and a tracker can't be had, so the calls
// answer as on a machine with no tracker connected: an API context is created, the local device
// list is empty, and creating or using a device fails with TOBII_ERROR_CONNECTION_FAILED.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Tobii.StreamEngine
{
    public static class Interop
    {
        public enum tobii_field_of_use_t
        {
            /// <summary>
            /// Stream Engine also defines an interactive field of use; only this value exists here.
            /// </summary>
            TOBII_FIELD_OF_USE_STORE_OR_TRANSFER_TRUE,
        }

        private static long lastApi;

        public static tobii_error_t tobii_api_create(out IntPtr api)
        {
            // Unlike Stream Engine, no native context is made: the handle is only a process-wide
            // counter, so each call gets a value distinct from earlier ones.
            api = new IntPtr(Interlocked.Increment(ref lastApi));
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        public static tobii_error_t tobii_api_destroy(IntPtr api)
        {
            // The handle is ignored and nothing is freed.
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        public static tobii_error_t tobii_enumerate_local_device_urls(IntPtr api, out List<string> device_urls)
        {
            // Stream Engine lists the trackers attached to this machine; here the list is always
            // empty, so callers find no device to create.
            device_urls = new List<string>();
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        /// <summary>
        /// Microseconds of the machine's monotonic clock.
        /// </summary>
        public static tobii_error_t tobii_system_clock(IntPtr api, out long timestamp_us)
        {
            timestamp_us = Stopwatch.GetElapsedTime(0).Ticks / 10;
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        /// <summary>
        /// Calibration data only comes from a device, so there is none this could read.
        /// </summary>
        public static tobii_error_t tobii_calibration_parse(IntPtr api, byte[] calibration, out List<tobii_calibration_point_data_t> point_data_items)
        {
            point_data_items = new List<tobii_calibration_point_data_t>();
            // Stream Engine parses stored calibration data into points; here any input gives an
            // empty list and an invalid-parameter error.
            return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
        }

        public static tobii_error_t tobii_device_create_ex(IntPtr api, string url, tobii_field_of_use_t field_of_use, string[] license_keys, List<tobii_license_validation_result_t> license_results, out IntPtr device)
        {
            device = IntPtr.Zero;
            return NoDevice;
        }

        // Every call below needs a device, and none can be created.

        private const tobii_error_t NoDevice = tobii_error_t.TOBII_ERROR_CONNECTION_FAILED;

        public static tobii_error_t tobii_device_destroy(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_device_reconnect(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_wait_for_callbacks(IntPtr[] devices)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_device_process_callbacks(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_get_device_info(IntPtr device, out tobii_device_info_t device_info)
        {
            device_info = default;
            return NoDevice;
        }

        public static tobii_error_t tobii_license_key_store(IntPtr device, byte[] data)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_enumerate_output_frequencies(IntPtr device, tobii_output_frequency_receiver_t receiver)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_set_output_frequency(IntPtr device, float output_frequency)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_update_timesync(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_timesync(IntPtr device, out tobii_timesync_data_t timesync)
        {
            timesync = default;
            return NoDevice;
        }

        public static tobii_error_t tobii_gaze_data_subscribe(IntPtr device, tobii_gaze_data_callback_t callback)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_gaze_data_unsubscribe(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_user_position_guide_subscribe(IntPtr device, tobii_user_position_guide_callback_t callback)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_user_position_guide_unsubscribe(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_get_display_area(IntPtr device, out tobii_display_area_t display_area)
        {
            display_area = default;
            return NoDevice;
        }

        public static tobii_error_t tobii_set_display_area(IntPtr device, ref tobii_display_area_t display_area)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_get_geometry_mounting(IntPtr device, out tobii_geometry_mounting_t geometry)
        {
            geometry = default;
            return NoDevice;
        }

        public static tobii_error_t tobii_calculate_display_area_basic(IntPtr device, float width_mm, float height_mm, float offset_x_mm, ref tobii_geometry_mounting_t geometry_mounting, out tobii_display_area_t display_area)
        {
            display_area = default;
            return NoDevice;
        }

        public static tobii_error_t tobii_calibration_start(IntPtr device, tobii_enabled_eye_t enabled_eye)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_calibration_stop(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_calibration_collect_data_2d(IntPtr device, float x, float y)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_calibration_discard_data_2d(IntPtr device, float x, float y)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_calibration_compute_and_apply(IntPtr device)
        {
            return NoDevice;
        }

        public static tobii_error_t tobii_calibration_retrieve(IntPtr device, out byte[] calibration)
        {
            calibration = null;
            return NoDevice;
        }
    }
}
