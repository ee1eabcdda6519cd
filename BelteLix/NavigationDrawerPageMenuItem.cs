/*
 * Holds one entry of the navigation drawer menu: its title, device, detail text and unread flag,
 * with the constructor defaulting the target page type.
 */
using System;

namespace BelteLix
{
    public class NavigationDrawerPageMenuItem
    {
        public NavigationDrawerPageMenuItem()
        {
            TargetType = typeof(NavigationDrawerPageDetail);
        }
        public int Id { get; set; }
        public string Title { get; set; }
        public int DeviceId { get; set; }
        public string Detail { get; set; }
        public bool DeviceNotificationsUnread { get; set; }

        public Type TargetType { get; set; }
    }
}
