/*
 * Lists the notification tones for the app's selected device and saves the user's choice. On start
 * it reads the device's current tone from the database, asks the platform ICustomNotification
 * service for ringtones with that name marked, and binds them to the list. Tapping an entry makes
 * it the only selected one and, on Android, plays it. Leaving the page writes the tapped tone name
 * back to the device record, but only if a tap happened.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BelteLix.Classes;
using BelteLix.Persistence;

using Device = BelteLix.Classes.Device;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToneSelectionPage : ContentPage
    {
        /// <summary>
        /// Assigned by InitialisePage once GetRingtones completes. The list has no ItemsSource
        /// before then, so taps cannot reach an unset Items.
        /// </summary>
        public ObservableCollection<ToneContainer> Items { get; set; } 

        /// <summary>
        /// Set only by a tap, so OnDisappearing can rely on SelectedToneContainer being non-null.
        /// </summary>
        private Boolean ToneChanged = false;
        private ToneContainer SelectedToneContainer;
        private App app = Application.Current as App;

        private DatabaseManager dbManager = new DatabaseManager();

        public ToneSelectionPage()
        {
            
            InitializeComponent();

            InitialisePage();
        }

        /// <summary>
        /// Started from the constructor without being awaited, so the list fills after the page is
        /// constructed.
        /// </summary>
        private async void InitialisePage()
        {
            String notificationTone = "";

            // Only the first returned device is used. If none comes back, the tone name stays the
            // empty default.
            List<Device> devices =  dbManager.GetDevices(-1, null, null, app.AppSelectedDeviceId);

            if (devices.Count > 0)
            {
                notificationTone = devices[0].NotificationTone;
            }

            Items = await DependencyService.Get<ICustomNotification>().GetRingtones(notificationTone);

            listViewTones.ItemsSource = Items;
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            // Only taps set ToneChanged, so a page left without one makes no database write.
            if (ToneChanged)
            {
                App app = Xamarin.Forms.Application.Current as App;
                List<Device> devices = dbManager.GetDevices(-1, null, null, app.AppSelectedDeviceId);

                if (devices.Count > 0)
                {
                    // Saves the last tapped tone. Earlier taps in the same visit are overwritten.
                    devices[0].NotificationTone = SelectedToneContainer.ToneName;
                    dbManager.UpdateDevice(devices[0]);
                }
            }     
        }

        public ListView Tones
        {
            get
            {
                return listViewTones;
            }
        }

        public class ToneContainer : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            string _toneName;
            bool _isSelected = false;
            int _tonePosition;

            public ToneContainer(string toneName, int tonePosition, String selectedToneName)
            {
                _toneName = toneName;
                _tonePosition = tonePosition;
                // Selection is decided by name, so any entries that share the selected name are
                // all marked. A null toneName throws here.
                if (toneName.Equals(selectedToneName))
                {
                    _isSelected = true;
                }
            }



            public int TonePosition
            {
                get => _tonePosition;
                set
                {
                    _tonePosition = value;
                    OnPropertyChanged("TonePosition");
                }
            }
            public string ToneName
            {
                get => _toneName;
                set
                {
                    _toneName = value;
                    OnPropertyChanged("ToneName");
                }
            }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {

                    _isSelected = value;
                    OnPropertyChanged("IsSelected");

                }
            }

            void OnPropertyChanged(string propertyName)
            {
                // The handler is copied to a local so a subscriber removed between the null check
                // and the call cannot cause a null invocation.
                PropertyChangedEventHandler changed = PropertyChanged;
                if (changed != null)
                {
                    changed(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        void listViewTones_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ToneChanged = true;
            var selectedToneContainer = e.Item as ToneContainer;

            SelectedToneContainer = selectedToneContainer;
            var selectedToneName = selectedToneContainer.ToneName;
            var selectedTonePosition = selectedToneContainer.TonePosition;
           
            // Clearing every entry and then setting the tapped one leaves exactly one IsSelected,
            // and the bindings update through PropertyChanged.
            foreach (var item in Items)
            {
                item.IsSelected = false;
            }

            selectedToneContainer.IsSelected = true;

            // Clears the ListView's own selection so that only the IsSelected binding shows the
            // choice.
            listViewTones.SelectedItem = null;

            // The tone preview plays only on Android. Other platforms just update the selection.
            if (Xamarin.Forms.Device.RuntimePlatform == "Android")
            {
                DependencyService.Get<ICustomNotification>().PlayRingtoneOnSelection(selectedToneName, selectedTonePosition);
            }
            
        }
    }
}
