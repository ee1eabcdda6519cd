/*
 * Shows a device's activations, notifications, device info and SMS commands as tabs, for either
 * one selected device or the favourites view, and adds toolbar actions that differ by platform.
 * The constructors first load the XAML and then remove tabs and set titles; only after that does
 * the first constructor choose the starting tab. OnAppearing runs the child-lock prompt, the
 * what's-new check and the battery-optimisation request once per process, using static flags that
 * all instances share. Toolbar handlers open settings or options pages, request configs, show
 * version details, or deregister by clearing stored properties and local tables before switching
 * to the login page. The cycle-through button sends the current tab through MessagingCenter.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BelteLix.Classes;
using BelteLix.Persistence;
using System.Net.Http;
using Newtonsoft.Json;
using Acr.UserDialogs;
using static BelteLix.Classes.Notification;
using Device = Xamarin.Forms.Device;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationDrawerPageDetail : TabbedPage
    {
        /// <summary>
        /// These flags are static, so they persist across new instances of this page and each check
        /// runs only on the first OnAppearing in the process.
        /// </summary>
        private static bool BatteryOptimizationPopUpAlreadyDisplayed = false;
        private static bool WhatsNewPopUpAlreadyDisplayed = false;

        /// <summary>
        /// DisplayChildLockPinEntry resets this flag to false when the pin is wrong or cancelled,
        /// so any later OnAppearing in the same process prompts again.
        /// </summary>
        public static Boolean ChildLockPopUpAlreadyDisplayed = false;




        /// <summary>
        /// The constructor and ToolbarItemCycleThrough_Activated both map these values to pages, so
        /// a new tab needs a case added in each.
        /// </summary>
        public enum TabNames
        {
            ACTIVATIONS_TAB,
            NOTIFICATIONS_TAB,
            DEVICEINFO_TAB,
            SMS_COMMANDS_TAB
        }

        /// <summary>
        /// Carries the tab that was current when cycle-through was clicked; it is set once in the
        /// constructor and can only be read afterwards.
        /// </summary>
        public class SelectedTabEventArgs : EventArgs
        {
            private readonly TabNames _selectedTab;

            public SelectedTabEventArgs(TabNames tab)
            {
                _selectedTab = tab;
            }

            public TabNames SelectedTab
            {
                get { return _selectedTab; }
            }
        }

        /// <summary>
        /// Used to look up the selected device's name for the title and to empty the local tables
        /// on deregister.
        /// </summary>
        private DatabaseManager dbManager = new DatabaseManager();

        /// <summary>
        /// Selects the starting tab after initialisation. If that tab's page was removed from
        /// Children (for example, notifications on iOS), the activations tab is selected instead.
        /// </summary>
        public NavigationDrawerPageDetail(TabNames tabname)
        {
            // InitializeComponent must run first, because the next call removes and renames the
            // tab pages that the XAML creates.
            InitializeComponent();
            InitializeNavigationDrawerPageDetail();

            switch (tabname)
            { 
                case TabNames.ACTIVATIONS_TAB:
                    this.CurrentPage = activationsPage;
                    break;
                case TabNames.NOTIFICATIONS_TAB:
                    this.CurrentPage = notificationsPage;
                    break;
                case TabNames.DEVICEINFO_TAB:
                    this.CurrentPage = deviceStatusPage;
                    break;
                case TabNames.SMS_COMMANDS_TAB:
                    this.CurrentPage = commandsPage;
                    break;
                default:
                    this.CurrentPage = activationsPage;
                    break;
            }
            // A page can also be missing in the favourites view, where device info and SMS
            // commands are removed; for example, FAVOURITES_ID with DEVICEINFO_TAB ends on
            // activations.
            if (!this.Children.Contains(this.CurrentPage))
            {
                this.CurrentPage = activationsPage;
            }
        }

        /// <summary>
        /// CurrentPage is never set here, so whichever tab the TabbedPage selects by default stays
        /// current.
        /// </summary>
        public NavigationDrawerPageDetail()
        {
            InitializeComponent();
            InitializeNavigationDrawerPageDetail();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            App thisapp = Application.Current as App;


            if (!ChildLockPopUpAlreadyDisplayed)
            {
                // The flag is set before AppChildLockEnabled is checked, so if the lock is turned
                // on later in the same process, no prompt appears unless the flag is reset.
                ChildLockPopUpAlreadyDisplayed = true;

                if (thisapp.AppChildLockEnabled)
                {
                    DisplayChildLockPinEntry();
                }
            }

            if (!WhatsNewPopUpAlreadyDisplayed)
            {
                WhatsNewPopUpAlreadyDisplayed = true;

                // Runs once per process, like the other checks, because of the static flag above.
                DisplayWhatsNew();
            }

            if (!BatteryOptimizationPopUpAlreadyDisplayed)
            {
                BatteryOptimizationPopUpAlreadyDisplayed = true;
                AskForBatteryOptimization();
            }




        }

        /// <summary>
        /// Runs on Android only and asks for the exemption only when the platform service reports
        /// that the app is not already ignoring optimisations. Any exception from the dependency
        /// service is caught here so that OnAppearing carries on.
        /// </summary>
        private async void AskForBatteryOptimization()
        {
            if ((Device.RuntimePlatform == "Android"))
            {
                try
                {
                    if (!(DependencyService.Get<IBatteryService>().IsIgnoringBatteryOptimizations()))
                    {
                        DependencyService.Get<IBatteryService>().RequestIgnoreBatteryOptimizations();
                    }
                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                }
            }
        }


        /// <summary>
        /// On Ok, the entered text must equal AppChildLockPin exactly. For example, with a stored
        /// pin of 1234, entering 1234 leaves the page open and the flag true, while 0000 shows a
        /// toast, resets the flag and closes the app. Cancel also closes the app.
        /// </summary>
        private async void DisplayChildLockPinEntry()
        {
            var thisapp = Application.Current as App;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                Title = "Enter Pin Code",
                InputType = Acr.UserDialogs.InputType.NumericPassword,
                CancelText = "Cancel",
                OkText = "Ok",
                Placeholder = "Enter 4 digit pin"
            });

            if (result.Ok)
            {
                // string.Equals is an ordinal, case-sensitive comparison, so the entered text must
                // match the stored pin character for character.
                if (!(result.Text.Equals(thisapp.AppChildLockPin)))
                {
                    DependencyService.Get<IToastMessage>().ShortAlert("Pin Incorrect! Exiting Application");
                    ChildLockPopUpAlreadyDisplayed = false;
                    DependencyService.Get<ICloseApplication>().closeApplication();
                }
            }
            else
            {
                ChildLockPopUpAlreadyDisplayed = false;
                DependencyService.Get<ICloseApplication>().closeApplication();
            }
        }

        private async void DisplayWhatsNew()
        {
            var thisapp = Application.Current as App;



            if (thisapp.DisplayWhatsNewPopUp)
            {
            }
        }

        /// <summary>
        /// Both constructors call this after InitializeComponent. It trims the tabs by platform and
        /// by selection, sets the title and builds the toolbar.
        /// </summary>
        private void InitializeNavigationDrawerPageDetail()
        {
            var thisapp = Application.Current as App;

            // iOS has no notifications tab. The constructor relies on this removal when it falls
            // back to activations.
            if (Device.RuntimePlatform == "iOS")
            {
                this.Children.Remove(notificationsPage);                           
            }

            // A value of -1 means no device is selected, so the title keeps its XAML value and all
            // remaining tabs stay.
            if (thisapp.AppSelectedDeviceId != -1)
            {
                // FAVOURITES_ID marks the favourites view. Device info and SMS commands apply only to a
                // single device, so those tabs are removed.
                if (thisapp.AppSelectedDeviceId == ActivationsPage.FAVOURITES_ID)
                {
                    this.Title = "Favourites";
                    this.Children.Remove(deviceStatusPage);
                    this.Children.Remove(commandsPage);
                } else {
                    // Looks up devices by the selected id and uses the first match's name as the
                    // title; an empty result leaves the title unchanged.
                    List<Classes.Device> devices = dbManager.GetDevices(-1, null, null, thisapp.AppSelectedDeviceId);

                    if (devices.Count != 0)
                    {
                        this.Title = devices[0].DeviceName;
                    }
                }
            }

            // add device cycle through toolbar item
            var toolBarItemCycleThrough = new ToolbarItem
            {
                Icon = (FileImageSource)ImageSource.FromFile("change.png"),
                Order = ToolbarItemOrder.Primary
            };

            // Unsubscribing before subscribing keeps the handler from being attached twice. On a
            // newly created item, the unsubscribe does nothing.
            toolBarItemCycleThrough.Clicked -= ToolbarItemCycleThrough_Activated;
            toolBarItemCycleThrough.Clicked += ToolbarItemCycleThrough_Activated;

            // Device.Android and Device.iOS equal the RuntimePlatform strings, so any other
            // platform gets no toolbar items at all.
            switch (Device.RuntimePlatform)
           {
                case Device.Android:

                    // Secondary items go into the overflow menu on Android, while the
                    // cycle-through icon stays on the bar as a primary item.
                    ToolbarItem toolBarItemSettings = new ToolbarItem
                    {
                        Text = "Settings",
                        Order = ToolbarItemOrder.Secondary
                    };

                    ToolbarItem toolBarItemRegisterButton = new ToolbarItem
                    {
                        Text = "Refresh Permissions",
                        Order = ToolbarItemOrder.Secondary
                    };

                    ToolbarItem toolBarItemStopRegisterButton = new ToolbarItem
                    {
                        Text = "De-register",
                        Order = ToolbarItemOrder.Secondary
                    };

                    ToolbarItem toolBarItemAbout = new ToolbarItem
                    {
                        Text = "About",
                        Order = ToolbarItemOrder.Secondary
                    };

                    ToolbarItem toolBarItemCustomNotification = new ToolbarItem
                    {
                        Text = "Text to Speech test",
                        Order = ToolbarItemOrder.Secondary
                    };

                    toolBarItemSettings.Clicked -= ToolbarItemSettings_Activated;
                    toolBarItemSettings.Clicked += ToolbarItemSettings_Activated;

                    toolBarItemRegisterButton.Clicked -= ToolbarItemRefreshButtonConfigs_Activated;
                    toolBarItemRegisterButton.Clicked += ToolbarItemRefreshButtonConfigs_Activated;

                    toolBarItemStopRegisterButton.Clicked -= ToolbarItemDeregister_Activated;
                    toolBarItemStopRegisterButton.Clicked += ToolbarItemDeregister_Activated;

                    toolBarItemAbout.Clicked -= ToolbarItemAbout_Activated;
                    toolBarItemAbout.Clicked += ToolbarItemAbout_Activated;

                    toolBarItemCustomNotification.Clicked -= ToolbarItemCustomNotification_Activated;
                    toolBarItemCustomNotification.Clicked += ToolbarItemCustomNotification_Activated;


                    this.ToolbarItems.Add(toolBarItemSettings);

                    this.ToolbarItems.Add(toolBarItemRegisterButton);
                    this.ToolbarItems.Add(toolBarItemStopRegisterButton);
                    this.ToolbarItems.Add(toolBarItemAbout);

                    this.ToolbarItems.Add(toolBarItemCycleThrough);

                    break;
                case Device.iOS:

                    // On iOS, a single options icon opens iOSOptionsPage, which takes the place of
                    // the Android overflow entries.
                    ToolbarItem toolBarItemOptions = new ToolbarItem
                    {
                        Icon = (FileImageSource)ImageSource.FromFile("options.png"),
                        Order = ToolbarItemOrder.Primary
                    };

                    toolBarItemOptions.Clicked -= ToolbarItemOptions_Activated;
                    toolBarItemOptions.Clicked += ToolbarItemOptions_Activated;

                    this.ToolbarItems.Add(toolBarItemCycleThrough);
                    this.ToolbarItems.Add(toolBarItemOptions);

                    // Tab titles are set in code only on iOS; on Android they keep whatever the
                    // XAML defines.
                    activationsPage.Title = "Activations";
                    notificationsPage.Title = "Notifications";
                    deviceStatusPage.Title = "Device Info";
                    commandsPage.Title = "SMS Commands";

                    break;
            }
        }

        void ToolbarItemOptions_Activated(object sender, EventArgs e)
        {

            // PushAsync is not awaited, so the handler returns before the push completes.
            Navigation.PushAsync(new iOSOptionsPage());

        }

        void ToolbarItemRefreshButtonConfigs_Activated(object sender, EventArgs e)
        {
            var thisapp = Application.Current as App;
            // Only starts the config request; this handler gives no feedback on the result.
            thisapp.commsManager.RequestConfigsFromServer();
        }

        async void ToolbarItemDeregister_Activated(object sender, EventArgs e)
        {
            var thisapp = Application.Current as App;

            // Only the "Yes" button continues; "No" leaves everything unchanged.
            bool answer = await DisplayAlert("De-register from G-Web and G-Remote", "Your details will be deleted from the app and our servers. \n\n " +
                "This will also delete your number from all Ultra devices, missed call and SMS activations and notification will also no longer function for any device." +
                "\n To send activations and receive notification a G-Web admin will have to add your number to the device(s) again. \n\n Do you want to continue?", "Yes", "No");
            if (answer)
            {
                // Reading Result waits for the deregister request to finish. A false result leaves
                // local properties, settings and tables untouched.
                var deregistered = thisapp.commsManager.RequestDeRegister();
                if (deregistered.Result)
                {
                    // Properties are cleared and then saved, so the cleared state is also written
                    // to storage and not only held in memory.
                    Application.Current.Properties.Clear();
                    await Application.Current.SavePropertiesAsync();

                    thisapp.AppMsgCount = 0;
                    Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new LoginPage());

                    // Restores the in-memory defaults: notifications allowed, real-time IOs off
                    // and the new-version flag off.
                    thisapp.AppSettingsAllowNotifications = true;
                    thisapp.AppSettingsRealTimeIOs = false;
                    thisapp.IsAppNewVersion = false;

                    // Empties all four local tables, so the next login starts with no cached
                    // devices, activations, notifications or IO status.
                    dbManager.ClearDevicesTable();
                    dbManager.ClearActivationsTable();
                    dbManager.ClearNotificationsTable();
                    dbManager.ClearIOStatusTable();

                    // Pops any pages pushed above this one on its own navigation stack.
                    await Navigation.PopToRootAsync();

                }
            }
        }

        void ToolbarItemSettings_Activated(object sender, EventArgs e) {

            Navigation.PushAsync(new SettingsPage());

        }

        /// <summary>
        /// Builds the dialog text from the platform's version name, the selected server and the
        /// stored phone number, and puts a "+" in front of the phone number.
        /// </summary>
        async void ToolbarItemAbout_Activated(object sender, EventArgs e) {

            var thisapp = Application.Current as App;
            String versionName;

            versionName = DependencyService.Get<IAppVersion>().VersionName;


            await DisplayAlert("About", "G-REMOTE Version " + versionName + "\n\nNorthwind Devices Pty (Ltd)\nwww.northwind-devices.example\n\nServer: " + thisapp.AppServerSelection +"\nApp ID: +"+thisapp.AppPhoneNumber+ "\n", "Ok");

        }

        /// <summary>
        /// Speaks a fixed word through the platform text-to-speech service.
        /// </summary>
        private void ToolbarItemCustomNotification_Activated(object sender, EventArgs e)
        {
            DependencyService.Get<ITextToSpeech>().Speak("Hello");
        }

        /// <summary>
        /// Maps CurrentPage back to a TabNames value, and any page it does not recognise becomes
        /// ACTIVATIONS_TAB. For example, if Device Info is showing, subscribers receive
        /// DEVICEINFO_TAB, with this page as the sender.
        /// </summary>
        void ToolbarItemCycleThrough_Activated(object sender, EventArgs e)
        {
            SelectedTabEventArgs args = null;   

            if (this.CurrentPage == activationsPage){
                args = new SelectedTabEventArgs(TabNames.ACTIVATIONS_TAB);    
            }else if (this.CurrentPage == notificationsPage) {
                args = new SelectedTabEventArgs(TabNames.NOTIFICATIONS_TAB);    
            }else if (this.CurrentPage == deviceStatusPage) {
                args = new SelectedTabEventArgs(TabNames.DEVICEINFO_TAB);   
            }else if (this.CurrentPage == commandsPage) {
                args = new SelectedTabEventArgs(TabNames.SMS_COMMANDS_TAB);  
            }else {
                args = new SelectedTabEventArgs(TabNames.ACTIVATIONS_TAB);    
            }

            // MessagingCenter.Send calls subscribers synchronously, so an exception thrown by a
            // subscriber ends up here and is shown as the "no devices" toast.
            try {
                MessagingCenter.Send(this, "CycleThroughToolbarItemClicked", args);          
            }catch (Exception) {
                DependencyService.Get<IToastMessage>().ShortAlert("No devices to cycle through");
            }
        }

       

    }
}
