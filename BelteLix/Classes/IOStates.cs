/*
 * Holds a device's IO points together with a count, the device id and a permission version. An
 * IO's display text comes from its numeric state code: set IOStateID, then call SetIOStateName
 * with the on and off names.
 */
using System;
using System.Collections.Generic;

namespace BelteLix.Classes
{
    public class IOStates
    {
        public class IO
        {
            public int IODirection { get; set; }
            public String IOName { get; set; }
            public int IONumber { get; set; }
            public String IOState { get; set; }
            
            /// <summary>
            /// Only writable from outside; SetIOStateName is the only reader.
            /// </summary>
            public int IOStateID { private get; set; }

            /// <summary>
            /// Even codes 88 to 98 take OnstateName, odd codes 89 to 99 take OffStateName, and 48
            /// to 52 set fixed words. Any other code leaves IOState unchanged. Example: 93 gives
            /// OffStateName.
            /// </summary>
            public void SetIOStateName(String OnstateName, String OffStateName)
            {
                switch (IOStateID)
                {
                    case 88:
                    case 90:
                    case 92:
                    case 94:
                    case 96:
                    case 98:
                           IOState = OnstateName;
                           break; 
                    case 89:
                    case 91:
                    case 93:
                    case 95:
                    case 97:
                    case 99:
                           IOState = OffStateName;
                           break;
                    case 48:
                           IOState = "Opening";
                           break;
                    case 49:
                           IOState = "Open";
                           break;
                    case 50:
                           IOState = "Closing";
                           break;
                    case 51:
                           IOState = "Closed";
                           break;
                    case 52:
                           IOState = "Running";
                           break;
                }
            }
        }
        public int IOCount { get; set; }
        public int DeviceId { get; set; }
        public int RefreshPermissionVersion { get; set; }
        /// <summary>
        /// Read-only reference to a list that each instance creates empty; callers fill it with
        /// Add.
        /// </summary>
        public List<IO> IOList { get { return _IOList; } }
        List<IOStates.IO> _IOList = new List<IOStates.IO>();
 
    }
}
