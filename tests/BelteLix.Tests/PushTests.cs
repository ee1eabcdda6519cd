/*
 * Delivers pushes to a phone configured with two devices and refreshed permissions, then checks
 * their effects through the database, the drawer's menu items, the open tabs and the printed
 * ringtone, speech and alert lines. Pushes arrive in three ways: Pushes.Deliver while the app
 * runs, a raw OneSignal receive with no type, and a broadcast intent once the activity is closed
 * or stopped. Because Stored counts notifications by exact text, repeated and dropped pushes show
 * up as counts of zero, one or two.
 */
using System.Linq;
using Android.Content;
using BelteLix.Classes;
using Xunit;

namespace BelteLix.Tests
{
    public class PushTests
    {
        /// <summary>
        /// Reads every stored notification on the main thread and counts those whose text matches
        /// exactly; a dropped push counts zero.
        /// </summary>
        static int Stored(Phone phone, string text) => phone.Main(() => new DatabaseManager().GetNotifications()).Count(n => n.NotificationText == text);

        [Fact]
        public void PushesWhileTheAppRunsAreStoredPlayedSpokenAndShown()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // Choosing the device waits for its status answer, so the device's row is written
                // before any push arrives.
                Drawer.Choose(phone, "Front Gate");
                Drawer.ShowTab<NotificationsPage>(phone);
                Pushes.Deliver(phone, "NOTIFICATION", 1001, "2026-12-14 10:00:00", "Gate opened");
                // The single push is expected to set the drawer item's unread mark, list itself on
                // the open Notifications tab, add one stored row and mark the device's row unread.
                phone.WaitFor(() => Drawer.MenuItems(phone).Single(i => i.Title == "Front Gate").DeviceNotificationsUnread, "the drawer's unread mark");
                phone.WaitFor(() => ((System.Collections.Generic.IEnumerable<Notification>)Phone.Find<Xamarin.Forms.ListView>(Drawer.Tab<NotificationsPage>(phone)).Single().ItemsSource)
                    .Any(n => n.NotificationText == "Gate opened"), "the open Notifications tab listing it");
                Assert.Equal(1, Stored(phone, "Gate opened"));
                Assert.True(phone.Devices()[0].NotificationsUnread);
                // One push plays exactly one chime. Speech is printed later, so the test waits for
                // it instead of asserting it at once.
                Assert.Equal(1, phone.Count("[ringtone] Chime"));
                phone.WaitFor(() => phone.Output.Contains("[speech] Front Gate"), "the device name spoken");
                phone.WaitFor(() => phone.Output.Contains("[speech] Gate opened"), "the message spoken");

                // StatusContainer is captured before the tab is shown, so the airtime push can be
                // checked on the object the tab holds.
                var status = phone.Main(() => Drawer.Tab<DeviceStatusPage>(phone).StatusContainer);
                // Showing the status tab asks for the device status, and waiting for the answer
                // makes it land before the airtime push, so the balance checked comes from the
                // push.
                Drawer.AwaitDeviceStatus(phone, () => Drawer.Detail(phone).CurrentPage = Drawer.Tab<DeviceStatusPage>(phone));
                Pushes.Deliver(phone, "AIRTIME", 1001, "2026-12-14 10:05:00", "R 50.00");
                phone.WaitFor(() => status.AirtimeString == "R 50.00", "the balance shown");
                Assert.Equal("Last Updated: 2026-12-14 10:05:00", status.AirtimeLastUpdated);
                Assert.Equal("R 50.00", phone.Devices()[0].DeviceAirtime);

                phone.Alerts.Clear();
                // A CONFIG push refreshes the configs, which is seen through the same alert that a
                // permissions refresh raises.
                Pushes.Deliver(phone, "CONFIG", 1001, "2026-12-14 10:06:00", "Config changed");
                phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "the configs refreshed");
            }
        }

        [Fact]
        public void PushDispatchFollowsTheTypeOrderAndDropsRepeatsAndStrangers()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                phone.Alerts.Clear();
                // CONFIG_NOTIFICATION holds NOTIFICATION, which is matched first.
                Pushes.Deliver(phone, "CONFIG_NOTIFICATION", 1001, "2026-12-14 10:00:00", "Zone 2 alarm");
                // This push matches the first one's type, device, time and text, so it is a repeat
                // and is dropped. The next one, a second later, is kept, which gives two stored
                // rows and two chimes.
                Pushes.Deliver(phone, "NOTIFICATION", 1001, "2026-12-14 10:00:00", "Zone 2 alarm");
                Pushes.Deliver(phone, "NOTIFICATION", 1001, "2026-12-14 10:00:01", "Zone 2 alarm");
                // A device id that is not configured, an unknown type and a payload with no type
                // are all dropped and store nothing.
                Pushes.Deliver(phone, "NOTIFICATION", 4242, "2026-12-14 10:00:00", "Stranger");
                Pushes.Deliver(phone, "SOMETHING_ELSE", 1001, "2026-12-14 10:00:00", "Other");
                phone.Main(() => Com.OneSignal.OneSignal.Current.Receive(new Com.OneSignal.Abstractions.OSNotification
                {
                    payload = new Com.OneSignal.Abstractions.OSNotificationPayload { body = "Untyped", additionalData = new System.Collections.Generic.Dictionary<string, object>() }
                }));
                // Settle lets the queued main-thread work run before the counts are taken.
                phone.Settle();
                Assert.Equal(2, Stored(phone, "Zone 2 alarm"));
                Assert.Equal(0, Stored(phone, "Stranger") + Stored(phone, "Other") + Stored(phone, "Untyped"));
                Assert.Equal(2, phone.Count("[ringtone] Chime"));
                // No alert shows that the CONFIG_NOTIFICATION push did not start a config refresh.
                Assert.Empty(phone.Alerts);
            }
        }

        [Fact]
        public void PushesWhileTheAppIsClosedAreStoredAndFlagARefresh()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // Once Close has run, the activity is destroyed, so pushes come only as broadcasts
                // of the custom intent, with the notification carried as JSON.
                phone.Close();
                void Broadcast(string type, string body) => phone.Main(() => Android.App.Application.Context.SendBroadcast(
                    new Intent("samplevendor.xamarinapp.intent.action.CUSTOM_ONE_SIGNAL").PutExtra("NotificationObject",
                        "{\"NotificationTitle\":\"Front Gate\",\"NotificationBody\":\"" + body + "\",\"NotificationType\":\"" + type + "\",\"NotificationTime\":\"2026-12-14 11:00:00\",\"DeviceId\":\"1001\"}")));

                Broadcast("NOTIFICATION", "Beam broken");
                // The identical second broadcast is dropped, leaving one row and one chime.
                Broadcast("NOTIFICATION", "Beam broken");
                phone.Settle();
                Assert.Equal(1, Stored(phone, "Beam broken"));
                Assert.True(phone.Devices()[0].NotificationsUnread);
                Assert.Equal(1, phone.Count("[ringtone] Chime"));
                phone.WaitFor(() => phone.Output.Contains("[speech] Beam broken"), "the message spoken");

                // While the app is closed, a CONFIG broadcast only sets the stored
                // refresh-required setting; the next launch does the refresh and clears the
                // setting.
                Broadcast("CONFIG", "Config changed");
                phone.Settle();
                Assert.True(phone.Main(() => new DatabaseManager().GetPersistentSettings(DatabaseManager.SETTINGS_IDENTIFIER_REFRESH_CONFIG_REQUIRED)).Single().BooleanField);
                phone.Alerts.Clear();
                phone.Launch();
                phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "the configs refreshed on opening");
                Assert.False(phone.Main(() => new DatabaseManager().GetPersistentSettings(DatabaseManager.SETTINGS_IDENTIFIER_REFRESH_CONFIG_REQUIRED)).Single().BooleanField);

                // In the background (stopped, not closed) the flag waits for the app to resume.
                phone.Main(() =>
                {
                    phone.Activity.PerformPause();
                    phone.Activity.PerformStop();
                });
                Broadcast("CONFIG", "Config changed");
                phone.Settle();
                phone.Alerts.Clear();
                phone.Main(() =>
                {
                    // Restart and resume bring the stopped activity back to the foreground, where
                    // the pending refresh runs.
                    phone.Activity.PerformRestart();
                    phone.Activity.PerformResume();
                });
                phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "the configs refreshed on resuming");
            }
        }
    }
}
