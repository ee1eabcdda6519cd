/*
 * Builds the drawer's menu: a Favourites entry followed by one entry per device read from the
 * database. The list is rebuilt whenever the comms manager reports a change to the device table,
 * or a manager or page posts an unread or order message. A toolbar handler opens the sorting page
 * modally.
 */
using System;
using System.Collections.Generic;
using BelteLix.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationDrawerPageMaster : ContentPage
    {
        /// <summary>
        /// Holds the same object as MenuItemsListView once the constructor has run, and is null
        /// before that.
        /// </summary>
        public ListView ListView;

        public NavigationDrawerPageMaster()
        {
            InitializeComponent();

            // This must follow InitializeComponent, which is what assigns MenuItemsListView from
            // the XAML.
            ListView = MenuItemsListView;
            LoadMenuItems();

            // The list follows the device table, the unread flags (whoever changes them) and the
            // order chosen on the sorting page.
            App app = (App)App.Current;
            app.commsManager.DeviceDbTableChanged += (sender, e) => LoadMenuItems();
            MessagingCenter.Subscribe<CommsManager>(this, App.AppMessageCentreNotificationsUnreadChanged, sender => LoadMenuItems());
            MessagingCenter.Subscribe<NotificationManager>(this, App.AppMessageCentreNotificationsUnreadChanged, sender => LoadMenuItems());
            MessagingCenter.Subscribe<NotificationsPage>(this, App.AppMessageCentreNotificationsUnreadChanged, sender => LoadMenuItems());
            MessagingCenter.Subscribe<DeviceSortingPage>(this, App.AppMessageCentreDeviceListOrderChanged, sender => LoadMenuItems());
        }

        /// <summary>
        /// Favourites comes first, with the sentinel id the cycle code expects at index 0, then
        /// each device in list order.
        /// </summary>
        void LoadMenuItems()
        {
            var menuItems = new List<NavigationDrawerPageMenuItem>
            {
                new NavigationDrawerPageMenuItem { Id = 0, Title = "Favourites", DeviceId = ActivationsPage.FAVOURITES_ID }
            };

            foreach (Classes.Device device in new DatabaseManager().GetDevices())
            {
                // Id is the count taken before the add, so it equals the item's index: the first
                // device gets 1, the second 2.
                menuItems.Add(new NavigationDrawerPageMenuItem
                {
                    Id = menuItems.Count,
                    Title = device.DeviceName,
                    DeviceId = device.DeviceId,
                    DeviceNotificationsUnread = device.NotificationsUnread
                });
            }

            // The previous list is replaced whole on every reload rather than edited.
            MenuItemsListView.ItemsSource = menuItems;
        }

        async void SortDevices_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new DeviceSortingPage());
        }
    }
}
