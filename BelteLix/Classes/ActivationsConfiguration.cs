/*
 * Plain data shapes for a device configuration, with no behaviour of their own. A RootObject holds
 * a list of DeviceConfig entries, and each DeviceConfig holds a list of IOCOnfig entries, one per
 * input or output.
 */
using System.Collections.Generic;

namespace BelteLix.Classes {
    public class ActivationsConfiguration {
        public ActivationsConfiguration () {
        }

        public class DeviceConfig {
            public string DeviceImei { get; set; }
            public string DeviceName { get; set; }
            public int DeviceId { get; set; }
            public int DeviceType { get; set; }
            public int DeviceAdmin { get; set; }
            public int ButtonCount { get; set; }
            public int IOCount { get; set; }
            private List<IOCOnfig> _ioConfigs = new List<IOCOnfig>();
            /// <summary>
            /// the list is created with the object and has no setter, so it is never null and
            /// callers add entries to this same list rather than replacing it.
            /// </summary>
            public List<IOCOnfig> IOConfigs {
                get { return _ioConfigs; }
            }
            public int RefreshPermissionVersion { get; set; }

            public DeviceConfig () {
            }
        }

        public class IOCOnfig {
            public int IONumber { get; set; } //ionumber
            public string IOName { get; set; } //ioname
            public int IODirection { get; set; }
            public string OnStateName { get; set; } //visual element
            public string OffStateName { get; set; } //visual element
            public bool StateNameVisible { get; set; } //visual element
            public int ButtonImageId { get; set; } //visual element
            /// <summary>
            /// the on and off colours are held as ints here.
            /// </summary>
            public int OnStateColour { get; set; }
            public int OffStateColour { get; set; }

            public IOCOnfig () {
            }
        }
        public class RootObject {
            /// <summary>
            /// DeviceCount is a separate value; nothing here keeps it equal to DeviceConfigs.Count,
            /// just as ButtonCount and IOCount are not tied to IOConfigs.Count.
            /// </summary>
            public int DeviceCount { get; set; }
            private List<DeviceConfig> _deviceConfigs = new List<DeviceConfig>();
            public List<DeviceConfig> DeviceConfigs {
                get { return _deviceConfigs; }
            }

            public RootObject () {
            }
        }
    }

}
