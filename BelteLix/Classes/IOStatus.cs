/*
 * Stores IO rows tied to a device by FK_DeviceId, each with a name, state text, direction and
 * button number.
 */
using System;
using SQLite;

namespace BelteLix.Classes
{
    public class IOStatus
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int FK_DeviceId { get; set; }

        public String IOName { get; set; }

        public String IOState { get; set; }

        public int IODirection { get; set; }

        public int ButtonID { get; set; }

    }
}
