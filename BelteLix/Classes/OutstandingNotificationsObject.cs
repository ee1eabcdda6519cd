/*
 * Carries pending notifications as a count and a list whose device id, time and message are all
 * strings; the list starts empty and is filled through the getter.
 */
using System;
using System.Collections.Generic;

namespace BelteLix.Classes
{
    public class OutstandingNotificationsObject
    {
        public class _Notification
        {
            public String NotificationDeviceId { get; set; }
            public String NotificationTime { get; set; }
            public String NotificationMessage { get; set; }
        }

        public int NotificationsCount { get; set; }
        public List<_Notification> NotificationsList { get { return _notificationsList; } }
        List<_Notification> _notificationsList = new List<_Notification>();
 
    }
}
