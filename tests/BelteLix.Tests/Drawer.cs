using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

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

        public static void Choose(Phone phone, string title) => phone.Main(() => Master(phone).ListView.SelectedItem = MenuItems(phone).Single(i => i.Title == title));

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
