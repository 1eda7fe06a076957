/*
 * Enums for battery, element, remote key and power source states. Each value carries its protobuf
 * wire name through OriginalName.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Grpc.Core;

namespace PelvaNor.Ubidium
{
    /// <summary>
    ///  Battery state.
    /// </summary>
    public enum BatteryState
    {
        /// <summary>
        /// Zero is the protobuf enum default, so an unset battery field reads as Unspecified.
        /// </summary>
        [OriginalName("BATTERY_STATE_UNSPECIFIED")] Unspecified = 0,
        [OriginalName("BATTERY_STATE_DISCHARGING")] Discharging = 1,
        [OriginalName("BATTERY_STATE_CHARGING")] Charging = 2,
        [OriginalName("BATTERY_STATE_IDLE")] Idle = 3,
    }

    /// <summary>
    /// Status of an element.
    /// </summary>
    public enum ElementStatus
    {
        /// <summary>
        /// In this enum the zero value is Unknown rather than Unspecified, so a missing status
        /// reads as Unknown.
        /// </summary>
        [OriginalName("ELEMENT_STATUS_UNKNOWN")] Unknown = 0,
        [OriginalName("ELEMENT_STATUS_OK")] Ok = 1,
        [OriginalName("ELEMENT_STATUS_BAD")] Bad = 2,
        [OriginalName("ELEMENT_STATUS_MUTE")] Mute = 3,
        [OriginalName("ELEMENT_STATUS_UNAVAILABLE")] Unavailable = 4,
    }

    /// <summary>
    /// A key pressed as button on the remote control.
    /// </summary>
    public enum Key
    {
        [OriginalName("KEY_UNSPECIFIED")] Unspecified = 0,
        /// <summary>
        /// Key values skip numbers and are not in declaration order: Ok is 28, while Back, declared
        /// after it, is 14. Code must not assume a contiguous range.
        /// </summary>
        [OriginalName("KEY_OK")] Ok = 28,
        [OriginalName("KEY_BACK")] Back = 14,
        [OriginalName("KEY_UP")] Up = 103,
        [OriginalName("KEY_DOWN")] Down = 108,
        [OriginalName("KEY_LEFT")] Left = 105,
        [OriginalName("KEY_RIGHT")] Right = 106,
        [OriginalName("KEY_SCREEN_1")] Screen1 = 59,
        [OriginalName("KEY_SCREEN_2")] Screen2 = 60,
        [OriginalName("KEY_SCREEN_3")] Screen3 = 61,
        [OriginalName("KEY_SCREEN_4")] Screen4 = 62,
        [OriginalName("KEY_START")] Start = 88,
    }

    /// <summary>
    ///  The type of power source.
    /// </summary>
    public enum PowerSource
    {
        /// <summary>
        /// Unspecified (0) is what an unset field reads as. It is distinct from None (1), which is
        /// an explicit value.
        /// </summary>
        [OriginalName("POWER_SOURCE_UNSPECIFIED")] Unspecified = 0,
        [OriginalName("POWER_SOURCE_NONE")] None = 1,
        [OriginalName("POWER_SOURCE_AC")] Ac = 2,
        [OriginalName("POWER_SOURCE_DC")] Dc = 3,
        [OriginalName("POWER_SOURCE_USBPD")] Usbpd = 4,
        [OriginalName("POWER_SOURCE_POE")] Poe = 5,
    }
}
