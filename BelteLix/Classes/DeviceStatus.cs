/*
 * Carries a device's status values, mostly as strings, with signal and antenna as integers; it has
 * no table attributes.
 */
using System;

namespace BelteLix.Classes
{
    public class DeviceStatus
    {
        public String Voltage { get; set; }
        public int Signal { get; set; }
        public String Firmware { get; set; }
        public int Antenna { get; set; }
        public String OnlineStatus { get; set; }
        public String Airtime { get; set; }
        public String AirtimeLastUpdated { get; set; }
        public String IOstates { get; set; }
        public String IODirections { get; set; }
        public String Number { get; set; }
    }
}
