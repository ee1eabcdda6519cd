/*
 * Persisted notification row, which ProcessNotification stores with read flag 0. NotificationFont
 * is marked Ignore, so it exists only in memory.
 */
using System;
using SQLite;
using Xamarin.Forms;

namespace BelteLix.Classes
{
    public class Notification
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public String NotificationText { get; set; }

        public int FK_DeviceId { get; set; }  // foreign key, pointing to the alloted device ID

        public String NotificationTime { get; set; }

        public String NotificationDate { get; set; }

        public String NotificationDetail { get; set; }

        public int NotificationReadFlag { get; set; }

        [Ignore]
        public FontAttributes NotificationFont { get; set; }

    }
}
