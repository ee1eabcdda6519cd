/*
 * Starts the application and keeps its settings between runs. The constructor creates the database
 * tables, chooses the first page by whether the app is configured, starts OneSignal push and
 * counts launches. Most settings are typed properties over Application.Properties, and each
 * returns a fixed default when its key is missing. Incoming pushes are sent to NotificationManager
 * by their NOTIFICATION_TYPE value. On start and resume the message count is reset, shown
 * notifications are cleared, and configs are downloaded again if the refresh flag in the database
 * is set.
 */
using Com.OneSignal;
using Com.OneSignal.Abstractions;
using BelteLix.Classes;
using BelteLix.Persistence;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace BelteLix
{
    public partial class App : Application
    {
        /// <summary>
        /// One CommsManager instance serves the constructor, the player id callback and
        /// RefreshConfigsIfRequired. The NotificationManager receives every push that
        /// HandleOneSignalNotificationReceived can route.
        /// </summary>
        public CommsManager commsManager = new CommsManager();
        public NotificationManager notificationManager = new NotificationManager();

        const string AppAskForBatteryOptimizationKey = "AppAskForBatteryOptimizationKeyTwo";
        /// <summary>
        /// The getter of IsAppNewVersion returns true when this key is absent. So an install that
        /// has never written this key takes the new-version branch once on its next configured
        /// launch.
        /// </summary>
        const string AppIsNewVersionKey = "AppIsNewVersionGridViewIconsTwoPointThree";
        const string AppIsConfiguredKey = "AppIsConfigured";
        const string AppPhoneNumberKey = "AppPhoneNumber";
        const string AppServerSelectionKey = "AppServerSelection";
        const string AppSelectedDeviceKey = "AppSelectedDevice";
        const string AppOneSignalPlayerIdKey = "AppOneSignalPlayerId";
        const string AppSettingsAllowNotificationsKey = "AppSettingsAllowNotifications";
        const string AppSettingsRealTimeIOUpdates = "AppSettingsRealTimeIOUpdates";
        const string AppSettingsConnectToQAKey = "AppSettingsConnectToQA";
        const string AppDeveloperModeKey = "AppDeveloperMode";
        const string AppDisplayWhatsNewPopUpKey = "AppDisplayWhatsNewPopUp";

        const string AppSettingsEnableChildLockKey = "AppEnableChildLock";
        const string AppChildLockPinKey = "AppChildLockPin";

        const string AppSettingsDoublePressEnableKey = "AppSettingsDoublePressEnable";

        const string AppSettingsApplicationOpenCountKey = "AppSettingsApplicationOpenCount";

        public const string AppMessageCentreNotificationsUnreadChanged = "NotificationsUnreadChanged";
        public const string AppMessageCentreCycleThroughToolbarItemClicked = "CycleThroughToolbarItemClicked";
        public const string AppMessageCentreDeviceListOrderChanged = "DeviceListOrderChanged";
        public const string AppMessageCentreIOStatusReady = "IOStatesReady";
        public const string AppMessageCentreIOStatusReadyFavourites = "IOStatesReadyFavourites";
        public const string AppMessageCentreChildLockSwitchChanged = "AppMessageCentreChildLockSwitchChanged";

        public const string APPmessCount = "Messcount";

        public const string ONESIGNAL_PLAYER_ID_UNAVAILABLE = "No One Signal Player Id Available";

        public App()
        {
            InitializeComponent();
            var dbManager = new DatabaseManager();
            // The tables must exist before the setting row is added below and before OnStart reads
            // it in RefreshConfigsIfRequired.
            dbManager.CreateTables();
            // Adds the refresh-required row that RefreshConfigsIfRequired later looks up by the
            // same identifier.
            dbManager.AddPersistentSetting(new PersistentSettings { SettingIdentifier = DatabaseManager.SETTINGS_IDENTIFIER_REFRESH_CONFIG_REQUIRED });

            // IsAppConfigured is false until something sets its key, so a fresh install always
            // starts at the login page.
            if (IsAppConfigured)
            {
                MainPage = new NavigationDrawerPage();
                if (IsAppNewVersion)
                {
                    // Writing false stores the key, so later launches skip this branch until the
                    // key name changes.
                    IsAppNewVersion = false;
                    DisplayWhatsNewPopUp = false;

                    //Download config because of new update might have different config
                    commsManager.RequestConfigsFromServer();
                }
            }
            else
            {
                MainPage = new NavigationPage(new LoginPage());

                //firstinstall
                AppSettingsAllowNotifications = true;
                // Writing these keys now means a later configured launch reads IsAppNewVersion as
                // false and does not re-download configs as if after an update.
                AppSettingsRealTimeIOs = false;
                IsAppNewVersion = false;
            }

            // With InFocusDisplaying set to Notification, a push is still shown while the app is
            // in the foreground. Every push that arrives also goes to
            // HandleOneSignalNotificationReceived.
            OneSignal.Current.StartInit("YOUR_ONESIGNAL_APP_ID")
                .InFocusDisplaying(OSInFocusDisplayOption.Notification)
                .HandleNotificationReceived(HandleOneSignalNotificationReceived)
                .EndInit();

            // The callback gets the OneSignal player id and push token once they are available.
            OneSignal.Current.IdsAvailable(IdsAvailableCallBack);

            // Runs once per construction, so resumes do not count. The value is read and written
            // under the APPmessCount key.
            AppOpenCount = (AppOpenCount + 1);
        }

        private void IdsAvailableCallBack(string userID, string pushToken)
        {
            // The getter returns the unavailable sentinel only when no id was ever stored. So this
            // runs the first time an id arrives for an app that is already configured.
            if(AppOneSignalPlayerId == ONESIGNAL_PLAYER_ID_UNAVAILABLE  && IsAppConfigured)
            {
                //If We had No Player ID Previously but User is Configured and Playerid became available
                AppOneSignalPlayerId = userID;
                // The config request runs on the UI thread, whatever thread the callback arrives
                // on.
                Device.BeginInvokeOnMainThread(() =>
                {
                    commsManager.RequestConfigsFromServer();
                });
            }
            // Each callback overwrites the stored id, whether or not the branch above ran.
            AppOneSignalPlayerId = userID;
        }

        /// <summary>
        /// OnResume repeats these same three steps, so a return from the background also resets the
        /// count and can trigger a refresh.
        /// </summary>
        protected override void OnStart()
        {
            AppMsgCount = 0;
            // IClearNotf is resolved through DependencyService, so each platform project must
            // register its own implementation.
            DependencyService.Get<IClearNotf>().ClearAllNot();
            RefreshConfigsIfRequired();
        }

        /// <summary>
        /// A CONFIG push that arrived while the app was closed leaves the refresh flag set; the
        /// next start or resume of a configured app clears it and downloads the configs.
        /// </summary>
        void RefreshConfigsIfRequired()
        {
            var dbManager = new DatabaseManager();
            var refreshRequired = dbManager.GetPersistentSettings(DatabaseManager.SETTINGS_IDENTIFIER_REFRESH_CONFIG_REQUIRED);
            // Any() guards against a missing row, and only the first row is read. On an
            // unconfigured app the flag stays set until a start or resume after configuration.
            if (IsAppConfigured && refreshRequired.Any() && refreshRequired[0].BooleanField)
            {
                // The flag is saved as false before the request, so the next start or resume does
                // not download again unless the flag is set anew.
                refreshRequired[0].BooleanField = false;
                dbManager.UpdatePersistentSetting(refreshRequired[0]);
                commsManager.RequestConfigsFromServer();
            }
        }

        protected override void OnSleep()
        {
            // Resets the static flag when the app goes to the background, so the child lock popup
            // counts as not yet displayed after the app comes back.
            BelteLix.NavigationDrawerPageDetail.ChildLockPopUpAlreadyDisplayed = false;
        }

        protected override void OnResume()
        {
            AppMsgCount = 0;
            DependencyService.Get<IClearNotf>().ClearAllNot();
            RefreshConfigsIfRequired();
        }
        /// <summary>
        /// The settings properties below share one pattern. The getter casts the stored object to
        /// the property type, and returns the default shown when the key is absent. The setter
        /// writes into Properties, which Xamarin.Forms persists.
        /// </summary>
        public bool AppEnableDoublePress
        {
            get
            {
                if (Properties.ContainsKey(AppSettingsDoublePressEnableKey))
                    return (bool)Properties[AppSettingsDoublePressEnableKey];
                else
                    return false;
            }
            set { Properties[AppSettingsDoublePressEnableKey] = value; }
        }
        /// <summary>
        /// Backed by the APPmessCount key. The constructor increments it on each launch, so launch
        /// n reads n-1 and stores n.
        /// </summary>
        public int AppOpenCount
        {
            get
            {
                if (Properties.ContainsKey(APPmessCount))
                    return (int)Properties[APPmessCount];
                else
                    return 0;
            }
            set { Properties[APPmessCount] = value; }
        }
        /// <summary>
        /// Backed by the AppSettingsApplicationOpenCountKey key. OnStart and OnResume set it to 0.
        /// </summary>
        public int AppMsgCount
        {
            get
            {
                if (Properties.ContainsKey(AppSettingsApplicationOpenCountKey))
                    return (int)Properties[AppSettingsApplicationOpenCountKey];
                else
                    return 0;
            }
            set { Properties[AppSettingsApplicationOpenCountKey] = value; }
        }

        /// <summary>
        /// An empty string is returned when no pin has been stored.
        /// </summary>
        public string AppChildLockPin
        {
            get
            {
                if (Properties.ContainsKey(AppChildLockPinKey))
                    return Properties[AppChildLockPinKey].ToString();
                else
                    return "";
            }
            set { Properties[AppChildLockPinKey] = value; }
        }

        public bool AppChildLockEnabled
        {
            get
            {
                if (Properties.ContainsKey(AppSettingsEnableChildLockKey))
                    return (bool)Properties[AppSettingsEnableChildLockKey];
                else
                    return false;
            }
            set { Properties[AppSettingsEnableChildLockKey] = value; }
        }
        public bool AppDeveloperMode
        {
            get
            {
                if (Properties.ContainsKey(AppDeveloperModeKey))
                    return (bool)Properties[AppDeveloperModeKey];
                else
                    return false;
            }
            set { Properties[AppDeveloperModeKey] = value; }
        }
        public bool AppSettingsAllowNotifications
        {
            get
            {
                if (Properties.ContainsKey(AppSettingsAllowNotificationsKey))
                    return (bool)Properties[AppSettingsAllowNotificationsKey];
                else
                    return false;
            }
            set { Properties[AppSettingsAllowNotificationsKey] = value; }
        }

        public bool AppSettingsRealTimeIOs
        {
            get
            {
                if (Properties.ContainsKey(AppSettingsRealTimeIOUpdates))
                    return (bool)Properties[AppSettingsRealTimeIOUpdates];
                else
                    return false;
            }
            set { Properties[AppSettingsRealTimeIOUpdates] = value; }
        }
        public bool AppSettingsConnectToQA
        {
            get
            {
                if (Properties.ContainsKey(AppSettingsConnectToQAKey))
                    return (bool)Properties[AppSettingsConnectToQAKey];
                else
                    return false;
            }
            set { Properties[AppSettingsConnectToQAKey] = value; }
        }

        public bool IsAppConfigured
        {
            get
            {
                if (Properties.ContainsKey(AppIsConfiguredKey))
                    return (bool)Properties[AppIsConfiguredKey];
                else
                    return false;
            }
            set { Properties[AppIsConfiguredKey] = value; }
        }

        /// <summary>
        /// Defaults to true, unlike the other flags, so an absent key counts as a new version.
        /// </summary>
        public bool IsAppNewVersion
        {
            get
            {
                if (Properties.ContainsKey(AppIsNewVersionKey))
                    return (bool)Properties[AppIsNewVersionKey];
                else
                    return true;
            }
            set { Properties[AppIsNewVersionKey] = value; }
        }

        /// <summary>
        /// A string setting rather than a bool. It reads as "Yes" until a value is stored.
        /// </summary>
        public string AskForBatteryOptimization
        {
            get
            {
                if (Properties.ContainsKey(AppAskForBatteryOptimizationKey))
                    return Properties[AppAskForBatteryOptimizationKey].ToString();
                else
                    return "Yes";
            }
            set { Properties[AppAskForBatteryOptimizationKey] = value; }
        }

        /// <summary>
        /// Defaults to true when the key is absent.
        /// </summary>
        public bool DisplayWhatsNewPopUp
        {
            get
            {
                if (Properties.ContainsKey(AppDisplayWhatsNewPopUpKey))
                    return (bool)Properties[AppDisplayWhatsNewPopUpKey];
                else
                    return true;
            }
            set { Properties[AppDisplayWhatsNewPopUpKey] = value; }
        }

        public string AppPhoneNumber
        {
            get
            {
                if (Properties.ContainsKey(AppPhoneNumberKey))
                    return Properties[AppPhoneNumberKey].ToString();
                else
                    return "";
            }
            set { Properties[AppPhoneNumberKey] = value; }
        }

        public string AppServerSelection
        {
            get
            {
                if (Properties.ContainsKey(AppServerSelectionKey))
                    return Properties[AppServerSelectionKey].ToString();
                else
                    return "";
            }
            set { Properties[AppServerSelectionKey] = value; }
        }

        /// <summary>
        /// -1 means no device has been selected yet.
        /// </summary>
        public int AppSelectedDeviceId
        {
            get
            {
                if (Properties.ContainsKey(AppSelectedDeviceKey))
                    return (int)Properties[AppSelectedDeviceKey];
                else
                    return -1;
            }
            set { Properties[AppSelectedDeviceKey] = value; }
        }

        /// <summary>
        /// Returns the ONESIGNAL_PLAYER_ID_UNAVAILABLE sentinel instead of null or empty when no id
        /// is stored, and IdsAvailableCallBack compares against that sentinel.
        /// </summary>
        public string AppOneSignalPlayerId
        {
            get
            {
                if (Properties.ContainsKey(AppOneSignalPlayerIdKey))
                    return Properties[AppOneSignalPlayerIdKey].ToString();
                else
                    return ONESIGNAL_PLAYER_ID_UNAVAILABLE;
            }
            set { Properties[AppOneSignalPlayerIdKey] = value; }
        }

        public void HandleOneSignalNotificationReceived(OSNotification osNotification)
        {
            OSNotificationPayload payload = osNotification.payload;

            // The try covers the type lookup and every handler, so an exception from any of them
            // stops here and does not reach the OneSignal SDK.
            try
            {
                // A missing NOTIFICATION_TYPE entry or a null value throws here and lands in the
                // catch, so that push is not processed.
                string notificationType = payload.additionalData["NOTIFICATION_TYPE"].ToString();

                // Matching is by substring in this order, so the first match wins. For example,
                // "CONFIG_NOTIFICATION" contains "NOTIFICATION" and goes to ProcessNotification,
                // not ProcessConfigNotification. A type that matches none of the four is ignored.
                if (notificationType.Contains("NOTIFICATION"))
                {
                    notificationManager.ProcessNotification(osNotification);
                }
                else if (notificationType.Contains("IOSTATUS"))
                {
                    notificationManager.ProcessIOChangeNotification(osNotification);
                }
                else if (notificationType.Contains("AIRTIME"))
                {
                    notificationManager.ProcessAirtimeNotification(osNotification);
                }
                else if (notificationType.Contains("CONFIG"))
                {
                    notificationManager.ProcessConfigNotification(osNotification);
                }
            }
            catch(Exception ex)
            {
                ex.ToString();
            }
        }

    }
}
