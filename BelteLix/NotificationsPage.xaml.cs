/*
 * Lists stored notifications for the selected device or for all devices, marks them read when the
 * page appears, and lets the user search and delete them. The constructor hooks the page to the
 * notification table change event of the app's comms manager. OnAppearing, the search handler and
 * that event each call GetNotificationsFromDb, which replaces the static Items collection, and
 * then point the list view at it. Items and SubscribedPage are static, so every instance shares
 * one list, and only the newest page stays subscribed.
 */
using BelteLix.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = BelteLix.Classes.Device;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationsPage : ContentPage
    {
        DatabaseManager DbManager;
        /// <summary>
        /// Static, so each load replaces the collection that every instance sees; the delete
        /// handlers and the read-marking loop act on whatever it holds at that moment.
        /// </summary>
        public static ObservableCollection<Notification> Items { get; set; }
        /// <summary>The newest page, the one attached to the notification table event.</summary>
        static NotificationsPage SubscribedPage;

        public NotificationsPage()
        {
            InitializeComponent();

            DbManager = new DatabaseManager();
            App app = (Application.Current as App);
            // Removing the page this one replaces before adding this one keeps a single
            // subscription when the page is constructed again.
            if (SubscribedPage != null)
                app.commsManager.NotificationDbTableChanged -= SubscribedPage.OnNotificationDbTableChanged;
            SubscribedPage = this;
            app.commsManager.NotificationDbTableChanged += OnNotificationDbTableChanged;

            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            App app = (Application.Current as App);

            // Loading and binding first means the loop below marks the freshly loaded rows as
            // read.
            GetNotificationsFromDb(app.AppSelectedDeviceId);
            UpdateNotificationsUI();

            // FAVOURITES_ID means all devices; -1 makes GetNotificationsFromDb return early and
            // keep the previous Items.
            List<Device> devices = null;
            // Set only when at least one row goes from 0 to 1, so the store is written only if
            // something changed.
            bool updated = false;
            if (Items != null)
            {
                foreach (Notification nf in Items)
                {
                    if (nf.NotificationReadFlag == 0)
                    {
                        updated = true;
                        nf.NotificationReadFlag = 1;
                    }
                }
            }
            if (updated)
            {
                // Writes the whole collection back, new read flags included, then rebinds the
                // list.
                DbManager.UpdateNotifications(Items);
                UpdateNotificationsUI();
            }
            // Clears the device-level unread marker: for one device only that device's record, and
            // for FAVOURITES_ID every device that has it set.
            if (app.AppSelectedDeviceId != ActivationsPage.FAVOURITES_ID)
            {
                devices = DbManager.GetDevices(-1, null, null, app.AppSelectedDeviceId);
                // -1 selects no device, and the lookup then returns them all.
                if (devices.Count > 0 && app.AppSelectedDeviceId != -1)
                {
                    if (devices[0].NotificationsUnread == true)
                    {
                        devices[0].NotificationsUnread = false;
                        DbManager.UpdateDevice(devices[0]);
                        // Sent only when the marker actually flipped, so listeners to this message
                        // hear of real changes only.
                        MessagingCenter.Send(this, "NotificationsUnreadChanged");
                    }
                }
            }
            else
            {
                devices = DbManager.GetDevices(-1, null, null, -1);
                bool update = false;
                foreach (Device device in devices)
                {
                    if (device.NotificationsUnread == true)
                    {
                        update = true;
                        device.NotificationsUnread = false;
                        DbManager.UpdateDevice(device);
                    }
                }
                // Sent once after the loop rather than once per device, and not at all when no
                // device was flagged.
                if (update)
                {
                    MessagingCenter.Send(this, "NotificationsUnreadChanged");
                }
            }

        }

        /// <summary>
        /// Blank text reloads from the store; otherwise it filters a fresh load of the store, so a
        /// broader search finds again what a narrower one left out. Any exception, including a null
        /// field or a null Items, gives an empty list.
        /// </summary>
        ObservableCollection<Notification> GetNotifications(string searchText = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    App app = (Application.Current as App);

                    GetNotificationsFromDb(app.AppSelectedDeviceId);
                    UpdateNotificationsUI();

                    return Items;
                }
                GetNotificationsFromDb((Application.Current as App).AppSelectedDeviceId);
                // The result is a new collection, and Items still holds the full load. A row
                // matches if its text, date, detail or time contains the search text;
                // string.Contains is ordinal, so "On" does not match "on".
                return new ObservableCollection<Notification>(Items.Where(c => c.NotificationText.Contains(searchText) || c.NotificationDate.Contains(searchText) || c.NotificationDetail.Contains(searchText) || c.NotificationTime.Contains(searchText)).ToList());

            }
            catch
            {
                return new ObservableCollection<Notification>();
            }
        }

        void Handle_ItemTapped(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below raises this handler again with a null item, and this
            // check ends that second call.
            if (e.SelectedItem == null)
            {
                return;
            }
            (sender as ListView).SelectedItem = null;
        }

        void DeleteEntry_Clicked(object sender, EventArgs e)
        {
            Notification myNotification = (sender as MenuItem).CommandParameter as Notification;
            // Items is the list view's source, so removing from it updates the list at once; the
            // store delete follows.
            Items.Remove(myNotification);
            DbManager.DeleteNotification(myNotification);
        }

        void DeleteAllEntries_Clicked(object sender, EventArgs e)
        {
            // The store deletes run before Clear, since clearing first would leave nothing to
            // iterate.
            foreach (Notification myNotification in Items)
                DbManager.DeleteNotification(myNotification);
            Items.Clear();
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Items is replaced, so the delete handlers work on the filtered set.
            Items = GetNotifications(e.NewTextValue);
            listView.ItemsSource = Items;
        }

        private void GetNotificationsFromDb(int deviceId)
        {
            if (deviceId == -1) return;
            List<Notification> notifications = null;

            // FAVOURITES_ID becomes a device argument of -1, the same value this file passes to
            // GetDevices to fetch every device.
            if (deviceId == ActivationsPage.FAVOURITES_ID)
            {
                notifications = DbManager.GetNotifications(-1, -1, null, null, null);
            }
            else
            {
                notifications = DbManager.GetNotifications(-1, deviceId, null, null, null);
            }

            foreach (Notification notification in notifications)
            {
                // Only unread rows are given the bold font; the others keep whatever
                // NotificationFont the store returned.
                if (notification.NotificationReadFlag == 0)
                {
                    notification.NotificationFont = FontAttributes.Bold;
                }
            }
            // A new collection replaces the old one, so the list view shows the change only once
            // UpdateNotificationsUI rebinds it.
            Items = new ObservableCollection<Notification>(notifications);
        }

        void UpdateNotificationsUI()
        {
            listView.ItemsSource = Items;
        }

        /// <summary>
        /// Raised by the comms manager when the notification table changes; only the page stored as
        /// SubscribedPage in the constructor still receives it.
        /// </summary>
        public void OnNotificationDbTableChanged(object source, EventArgs e)
        {
            App app = (Application.Current as App);

            GetNotificationsFromDb(app.AppSelectedDeviceId);
            UpdateNotificationsUI();
        }
    }
}
