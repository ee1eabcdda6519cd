/*
 * Holds the status of the currently selected device, so pages can bind to it and refresh
 * automatically: voltage, signal, antenna, firmware, airtime, device type, connection state and
 * phone number. It also holds the enabled and busy flags for the status, IO and airtime buttons
 * and their activity indicators. Every property setter stores its value and then raises
 * PropertyChanged under the property's own name. The constructor fills only the airtime text, the
 * airtime update time and the device type, taking them from the locally stored record of the app's
 * selected device. Every other value stays at its default until outside code assigns it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using Xamarin.Forms;

using Newtonsoft.Json;
using Plugin.Vibrate;
using Acr.UserDialogs;
using Plugin.Messaging;

using Plugin.Permissions;
using BelteLix.Classes;
using System.Runtime.CompilerServices;

namespace BelteLix {
    public class DeviceStatusContainer : INotifyPropertyChanged
    {
        //Device status info
        private string _DeviceVoltage;
        private int _SignalStrength;
        private string _AntennaSelection;
        private string _FirmwareVersion;

        //Airtime string
        private string _AirtimeString;
        private string _AirtimeLastUpdated;
        private string _DeviceType;

        //Connection Status
        private string _ConnectionStatus;

        //Device phone number
        private string _DevicePhoneNumber;

        // Buttons
        private DatabaseManager dbManager = new DatabaseManager ();
        /// <summary>
        /// The buttons start enabled and the indicators start stopped, so the UI begins idle until
        /// a request toggles a pair.
        /// </summary>
        private bool _DeviceStatusButtonIsEnabled = true;
        private bool _DeviceStatusActIndicatorIsRunning = false;
        private bool _IOButtonIsEnabled = true;
        private bool _IOActIndicatorIsRunning = false;
        private bool _AirtimeButtonIsEnabled = true;
        private bool _AirtimeActIndicatorIsRunning = false;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The string passed to OnPropertyChanged must match the property name exactly, or bound
        /// views will not refresh. The event is raised even when the new value equals the old one.
        /// </summary>
        public string DevicePhoneNumber {
            get { return _DevicePhoneNumber;}
            set { 
                _DevicePhoneNumber = value;
                OnPropertyChanged ("DevicePhoneNumber");
            }
        }

        public string ConnectionStatus {
            get { return _ConnectionStatus;}
            set { 
                _ConnectionStatus = value;
                OnPropertyChanged ("ConnectionStatus");
            }
        }

        public string DeviceType {
            get { return _DeviceType;}
            set { 
                _DeviceType = value;
                OnPropertyChanged ("DeviceType");
            }
        }

        public string AirtimeLastUpdated {
            get { return _AirtimeLastUpdated;}
            set { 
                _AirtimeLastUpdated = value;
                OnPropertyChanged ("AirtimeLastUpdated");
            }
        }

        public string AirtimeString {
            get { return _AirtimeString;}
            set { 
                _AirtimeString = value;
                OnPropertyChanged ("AirtimeString");
            }
        }

        public bool DeviceStatusButtonIsEnabled{
            get { return _DeviceStatusButtonIsEnabled; }
            set { 
                _DeviceStatusButtonIsEnabled = value; 
                OnPropertyChanged ("DeviceStatusButtonIsEnabled");
            }
        }

        public bool DeviceStatusActIndicatorIsRunning {
            get { return _DeviceStatusActIndicatorIsRunning; }
            set { 
                _DeviceStatusActIndicatorIsRunning = value; 
                OnPropertyChanged ("DeviceStatusActIndicatorIsRunning");
            }
        }

        public bool IOButtonIsEnabled{
            get { return _IOButtonIsEnabled; }
            set { 
                _IOButtonIsEnabled = value; 
                OnPropertyChanged ("IOButtonIsEnabled");
            }
        }

        public bool IOActIndicatorIsRunning {
            get { return _IOActIndicatorIsRunning; }
            set { 
                _IOActIndicatorIsRunning = value; 
                OnPropertyChanged ("IOActIndicatorIsRunning");
            }
        }

        public bool AirtimeButtonIsEnabled{
            get { return _AirtimeButtonIsEnabled; }
            set { 
                _AirtimeButtonIsEnabled = value; 
                OnPropertyChanged ("AirtimeButtonIsEnabled");
            }
        }

        public bool AirtimeActIndicatorIsRunning {
            get { return _AirtimeActIndicatorIsRunning; }
            set { 
                _AirtimeActIndicatorIsRunning = value; 
                OnPropertyChanged ("AirtimeActIndicatorIsRunning");
            }
        }

        public string DeviceVoltage {
            get { return _DeviceVoltage;}
            set { 
                _DeviceVoltage = value;
                OnPropertyChanged ("DeviceVoltage");
            }
        }

        /// <summary>
        /// SignalStrength is an int, unlike the string readings, and reads 0 until it is set.
        /// </summary>
        public int SignalStrength {
            get { return _SignalStrength;}
            set { 
                _SignalStrength = value;
                OnPropertyChanged ("SignalStrength");
            }
        }

        public string AntennaSelection {
            get { return _AntennaSelection;}
            set { 
                _AntennaSelection = value;
                OnPropertyChanged ("AntennaSelection");
            }
        }

        public string FirmwareVersion {
            get { return _FirmwareVersion;}
            set { 
                _FirmwareVersion = value;
                OnPropertyChanged ("FirmwareVersion");
            }
        }
        /// <summary>
        /// Because the values are assigned through the public setters, PropertyChanged fires here
        /// too, although normally nothing has subscribed yet at construction time.
        /// </summary>
        public DeviceStatusContainer ()
        {
            // Assumes the running Application is the App type, since the selected device id is
            // read from it.
            App ap = Application.Current as App;
            // Only the first returned record is used, even if the query returns several.
            List<Classes.Device> dev = dbManager.GetDevices (-1, null, null, ap.AppSelectedDeviceId);

            // If no stored device matches, airtime, update time and device type stay null.
            if (dev.Count != 0) {
                AirtimeString = dev [0].DeviceAirtime;
                DeviceType = dev [0].DeviceType;
                AirtimeLastUpdated = dev [0].DeviceAirtimeLastUpdated;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a subscriber that detaches between the
            // null check and the call cannot turn the invocation into a null call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler (this, new PropertyChangedEventArgs (propertyName));
            }
        }
    }
}
