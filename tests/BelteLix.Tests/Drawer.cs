using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xunit;

namespace BelteLix.Tests
{
    /// <summary>Where the drawer's pages stand on the screen, and a person's use of them.</summary>
    static class Drawer
    {
        public static NavigationDrawerPage Page(Phone phone) => (NavigationDrawerPage)phone.App.MainPage;

        public static NavigationDrawerPageMaster Master(Phone phone) => (NavigationDrawerPageMaster)Page(phone).Master;

        public static NavigationDrawerPageDetail Detail(Phone phone) => (NavigationDrawerPageDetail)((NavigationPage)Page(phone).Detail).CurrentPage;

        public static T Tab<T>(Phone phone) where T : Page => Detail(phone).Children.OfType<T>().Single();

        public static List<NavigationDrawerPageMenuItem> MenuItems(Phone phone) => phone.Main(() => ((IEnumerable<NavigationDrawerPageMenuItem>)Master(phone).ListView.ItemsSource).ToList());

        /// <summary>Chooses a drawer entry; a device's new page asks for its status.</summary>
        public static void Choose(Phone phone, string title)
        {
            var item = MenuItems(phone).Single(i => i.Title == title);
            if (item.DeviceId == ActivationsPage.FAVOURITES_ID)
                phone.Main(() => Master(phone).ListView.SelectedItem = item);
            else
                AwaitDeviceStatus(phone, () => Master(phone).ListView.SelectedItem = item);
        }

        /// <summary>
        /// Does what asks for a device's status and waits for the answer, which writes the
        /// device's row when it comes, so that it lands before what the test does next.
        /// </summary>
        public static void AwaitDeviceStatus(Phone phone, Action action)
        {
            var answered = new ManualResetEventSlim();
            EventHandler<int> statusAnswered = (sender, deviceId) => answered.Set();
            phone.App.commsManager.DeviceStatusReady += statusAnswered;
            phone.App.commsManager.DeviceStatusFailed += statusAnswered;
            phone.Main(action);
            Assert.True(answered.Wait(20000), "the device status answered");
            phone.App.commsManager.DeviceStatusReady -= statusAnswered;
            phone.App.commsManager.DeviceStatusFailed -= statusAnswered;
            phone.Settle(0);
        }

        public static void ShowTab<T>(Phone phone) where T : Page => phone.Main(() => Detail(phone).CurrentPage = Tab<T>(phone));

        public static void RefreshPermissions(Phone phone)
        {
            phone.Alerts.Clear();
            phone.Main(() => Phone.Activate(Detail(phone), "Refresh Permissions"));
        }

        /// <summary>A configured app whose permissions were refreshed, showing the drawer.</summary>
        public static Phone WithDevices(string number)
        {
            var phone = new Phone();
            phone.LaunchConfigured(number);
            RefreshPermissions(phone);
            phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "permissions updated");
            return phone;
        }
    }
}
