/*
 * Defines the device row stored by sqlite-net, the model codes and the antenna choice. Rows are
 * keyed by the auto-increment Id, while notifications and device lookups use DeviceId. The
 * constructor fills the status fields with placeholder text.
 */
using System;
using SQLite;

namespace BelteLix.Classes
{
    /// <summary>
    /// Codes run from 10 to 19; DeviceType below is a string, so none of the stored columns has
    /// this enum type.
    /// </summary>
    public enum DeviceTypes
    {
        QUANONOR_2G = 10,
        GSPEAK_ULTRA_2G = 11,
        QUANONOR_3G = 12,
        GSPEAK_ULTRA_3G = 13,
        QUANONOR_PENTA = 14,
        GSPEAK_ULTRA_PENTA = 15,
        QUANONOR_4G = 16,
        GSPEAK_ULTRA_4G = 17,
        QUANONOR_4GS = 18,
        GSPEAK_ULTRA_4GS = 19

    };

    public class Device
    {
        public Device()
        {
            DeviceVoltage = "Refresh Required";
            DeviceSignalStrength = 0;
            DeviceAirtime = "Refresh Required";
            DeviceAntennaSelection = AntennaSelection.ANTENNA_SELECTION_INTERNAL;
            DeviceFirmwareVersion = "Refresh Required";

        }

       /// <summary>
       /// SQLite sets this key on insert; the separate DeviceId is what
       /// GetDevices(DeviceIdOptional) and FK_DeviceId use.
       /// </summary>
       [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [MaxLength(20)]
        public String Imei { get; set; }

        [MaxLength(255)]
        public String DeviceName { get; set; }

        public String DeviceType { get; set; }

        public int DeviceId { get; set; }

        public String DeviceVoltage { get; set; }

        public int DeviceSignalStrength { get; set; }

        public String DeviceAirtime { get; set; }

        public enum AntennaSelection
        {
            ANTENNA_SELECTION_INTERNAL = 0,
            ANTENNA_SELECTION_EXTERNAL = 1
        }

        /// <summary>
        /// Persisted through the enum's number, 0 for internal and 1 for external.
        /// </summary>
        public AntennaSelection DeviceAntennaSelection { get; set; }

        public String DeviceFirmwareVersion { get; set; }

        public String DeviceIOStatusLastUpdated { get; set; }

        public String DeviceAirtimeLastUpdated { get; set; }

        public String DeviceConnectionStatus { get; set; }

        /// <summary>
        /// ProcessNotification sets this to true when it stores a new notification for the device.
        /// </summary>
        public bool NotificationsUnread { get; set; }

        public String NotificationTone { get; set; }

        public String DevicePhoneNumber { get; set; }

        /// <summary>
        /// Primary sort key of the unfiltered device list, with DeviceName breaking ties.
        /// </summary>
        public int DeviceListOrder { get; set; }

        public bool DeviceNameTextToSpeechEnabled { get; set; }

        public bool NotificationMessageTextToSpeechEnabled { get; set; }

        public int DeviceAdmin { get; set; }

        public int RefreshPermissionVersion { get; set; }



    }
}
