/*
 * Hosts a drawer menu and a detail area that share the app-wide selected device id. Picking a menu
 * item stores that item's device id and shows a new page of the item's target type. While the page
 * is visible, it listens for the "CycleThroughToolbarItemClicked" message and moves the selection
 * to the next device, keeping the current tab.
 */
using BelteLix.Classes;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationDrawerPage : MasterDetailPage
    {
        public NavigationDrawerPage()
        {
            InitializeComponent();

            // Drawer menu taps go to ListView_ItemSelected.
            MasterPage.ListView.ItemSelected += ListView_ItemSelected;      
        }

        public void OnCycleThroughToolbarItem_Clicked(NavigationDrawerPageDetail page, NavigationDrawerPageDetail.SelectedTabEventArgs e)
        {
            App app = (App)App.Current;
            DatabaseManager dm = new DatabaseManager();
            List<Classes.Device> devices = dm.GetDevices();
            // Favourites goes first, so moving past the last device wraps back to favourites.
            List<int> deviceIds = new List<int>()
            {
                ActivationsPage.FAVOURITES_ID
            };

            foreach (Classes.Device device in devices)
            {
                deviceIds.Add(device.DeviceId);
            }

            int recordCount = deviceIds.Count;

            int deviceIndexCurrent = deviceIds.FindIndex(a => a == app.AppSelectedDeviceId);
            int deviceIndexNext = 0;

            // When favourites is the only entry, there is nothing to cycle to.
            if (deviceIds[deviceIndexCurrent] == app.AppSelectedDeviceId && recordCount == 1)
            {
                DependencyService.Get<IToastMessage>().ShortAlert("No more devices to cycle through");
            }
            else
            {
                // Example: with ids [favourites, 3, 7] and device 7 selected, the index is 2 and
                // the count is 3, so 2 < 2 fails and the next index stays 0, which is favourites.
                if (deviceIndexCurrent < (recordCount - 1))
                {
                    deviceIndexNext = deviceIndexCurrent + 1;
                }

                app.AppSelectedDeviceId = deviceIds[deviceIndexNext];

                // Rebuilding the detail with the same tab keeps the user on that tab for the newly
                // selected device.
                NavigationDrawerPageDetail newPage = new NavigationDrawerPageDetail(e.SelectedTab);
                Detail = new NavigationPage(newPage);
                IsPresented = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Unsubscribing first stops a second handler from being added if OnAppearing runs
            // again before OnDisappearing.
            MessagingCenter.Unsubscribe<NavigationDrawerPageDetail, NavigationDrawerPageDetail.SelectedTabEventArgs>(this, "CycleThroughToolbarItemClicked");
            MessagingCenter.Subscribe<NavigationDrawerPageDetail, NavigationDrawerPageDetail.SelectedTabEventArgs>(this, "CycleThroughToolbarItemClicked", OnCycleThroughToolbarItem_Clicked);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            MessagingCenter.Unsubscribe<NavigationDrawerPageDetail, NavigationDrawerPageDetail.SelectedTabEventArgs>(this, "CycleThroughToolbarItemClicked");
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as NavigationDrawerPageMenuItem;

            if (item == null)
            {
                return;
            }

            App app = (App)App.Current;
            app.AppSelectedDeviceId = item.DeviceId;

            // The item's TargetType must be a Page with a public parameterless constructor.
            var page = (Page)Activator.CreateInstance(item.TargetType);
            page.Title = item.Title;

            Detail = new NavigationPage(page);
            IsPresented = false;

            // Clearing the selection lets the same item be tapped again and still raise
            // ItemSelected.
            MasterPage.ListView.SelectedItem = null;
        }            
    }
}
