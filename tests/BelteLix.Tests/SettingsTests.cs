/*
 * Drives the app's settings, about, de-register and options screens through a Phone harness, and
 * checks the stored settings, gateway state, toasts and alerts that result. Most tests start from
 * Drawer.WithDevices and reach pages through the drawer's detail NavigationPage. Typed text and
 * chosen answers are queued before the action that prompts for them. UI reads and writes go
 * through phone.Main, while phone.WaitFor polls for effects that arrive later and names what it
 * awaits. Cell taps are raised by reflection on Cell's OnTapped method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelteLix.Classes;
using Xamarin.Forms;
using Xunit;

namespace BelteLix.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The lookup includes both public and non-public instance members, so TapCell can raise
        /// the tap the table view would raise.
        /// </summary>
        static readonly MethodInfo OnTapped = typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// OnTapped takes no arguments here; every caller wraps this in phone.Main.
        /// </summary>
        static void TapCell(Cell cell) => OnTapped.Invoke(cell, null);

        /// <summary>
        /// CurrentPage is the top of the detail navigation stack, so after a push or pop it is the
        /// page now shown; the cast throws if the detail is not a NavigationPage.
        /// </summary>
        static Page Top(Phone phone) => ((NavigationPage)Drawer.Page(phone).Detail).CurrentPage;

        /// <summary>
        /// The SettingsPage cast happens in a second phone.Main call, after activation, and throws
        /// if something else is on top.
        /// </summary>
        static SettingsPage OpenSettings(Phone phone)
        {
            phone.Main(() => Phone.Activate(Drawer.Detail(phone), "Settings"));
            return phone.Main(() => (SettingsPage)Top(phone));
        }

        /// <summary>
        /// The task from PopAsync is not awaited; callers follow with WaitFor because the effects
        /// of leaving the page arrive asynchronously.
        /// </summary>
        static void Back(Phone phone) => phone.Main(() => ((NavigationPage)Drawer.Page(phone).Detail).PopAsync());

        /// <summary>
        /// Changes several switches in one pass, checks that leaving the page stores them and
        /// reports blocked pushes to the gateway, then repeats a save with the gateway disposed.
        /// </summary>
        [Fact]
        public void SettingsAreLoadedAndStoredAndBlockingPushesTellsTheGateway()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                Drawer.Choose(phone, "Front Gate");
                var settings = OpenSettings(phone);
                phone.Main(() =>
                {
                    // Turning this switch on is what the later checks see as pushes blocked: the
                    // gateway records false and AppSettingsAllowNotifications stays false.
                    Assert.False(settings.FindByName<Switch>("AllowNotificationsSwitch").IsToggled);
                    settings.FindByName<Switch>("AllowNotificationsSwitch").IsToggled = true;
                    settings.FindByName<Switch>("DoublePressActivationSwitch").IsToggled = true;
                    // Collects every Switch inside the device-specific ViewCells in order; turning
                    // index 1 off later shows as NotificationMessageTextToSpeechEnabled false,
                    // while DeviceNameTextToSpeechEnabled stays true.
                    var speech = settings.FindByName<TableSection>("DeviceSpecificSettingsSection").Select(c => ((ViewCell)c).View).SelectMany(Phone.Find<Switch>).ToList();
                    speech[1].IsToggled = false;
                });
                // A two-digit PIN is queued for the prompt the lock switch raises; it is refused
                // with a toast and the switch turns itself back off, so a four-digit attempt
                // follows.
                phone.Type("12");
                phone.Main(() => settings.FindByName<Switch>("ChildLockSwitch").IsToggled = true);
                phone.WaitFor(() => phone.Output.Contains("[toast] Please enter 4 digit pin with no spaces"), "a short PIN refused");
                phone.WaitFor(() => !settings.FindByName<Switch>("ChildLockSwitch").IsToggled, "the lock turned back off");
                phone.Type("1234");
                phone.Main(() => settings.FindByName<Switch>("ChildLockSwitch").IsToggled = true);
                phone.WaitFor(() => phone.App.AppChildLockPin == "1234", "the PIN stored");
                Back(phone);
                // TryGetValue keeps the wait going until the gateway has an entry for the number
                // and that entry is false.
                phone.WaitFor(() => phone.Gateway.PushAllowed.TryGetValue("27821234567", out var allowed) && !allowed, "the gateway told");
                phone.WaitFor(() => phone.App.AppEnableDoublePress, "the settings stored");
                phone.Main(() =>
                {
                    Assert.False(phone.App.AppSettingsAllowNotifications);
                    Assert.True(phone.App.AppChildLockEnabled);
                });
                Assert.False(phone.Devices()[0].NotificationMessageTextToSpeechEnabled);
                Assert.True(phone.Devices()[0].DeviceNameTextToSpeechEnabled);

                // The activations page is rewired for double presses at once.
                phone.Settle();
                // Raises a double tap on the first gesture layout in the activations tab; the
                // "Activation Sent" toast shows the page answers double presses after the setting
                // changed.
                phone.Main(() => Phone.Find<MR.Gestures.AbsoluteLayout>(Drawer.Tab<ActivationsPage>(phone)).First().RaiseDoubleTapped());
                phone.WaitFor(() => phone.Output.Contains("[toast] Activation Sent"), "a double press activating");

                // A gateway that can't be reached leaves the setting as it was.
                phone.Gateway.Dispose();
                settings = OpenSettings(phone);
                // Saving this change fails against the disposed gateway, which produces the
                // failure toast awaited below.
                phone.Main(() => settings.FindByName<Switch>("AllowNotificationsSwitch").IsToggled = false);
                Back(phone);
                phone.WaitFor(() => phone.Output.Contains("[toast] Settings failed to save, please try again"), "the failure toasted");
                Assert.False(phone.Main(() => phone.App.AppSettingsAllowNotifications));
            }
        }

        /// <summary>
        /// Counts messages sent from SettingsPage on the child-lock channel; enabling the lock with
        /// a valid PIN and leaving the page should announce it exactly once.
        /// </summary>
        [Fact]
        public void AChangedLockIsAnnounced()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                var listener = new object();
                int announced = 0;
                MessagingCenter.Subscribe<SettingsPage>(listener, App.AppMessageCentreChildLockSwitchChanged, page => announced++);
                var settings = OpenSettings(phone);
                phone.Type("1234");
                phone.Main(() => settings.FindByName<Switch>("ChildLockSwitch").IsToggled = true);
                phone.WaitFor(() => phone.App.AppChildLockPin == "1234", "the PIN stored");
                Back(phone);
                phone.WaitFor(() => phone.App.AppChildLockEnabled, "the lock stored");
                Assert.Equal(1, phone.Main(() => announced));
                // MessagingCenter subscriptions are static, so removing this one stops the counter
                // from hearing later tests.
                MessagingCenter.Unsubscribe<SettingsPage>(listener, App.AppMessageCentreChildLockSwitchChanged);
            }
        }

        /// <summary>
        /// Nine taps on the first row bring up a code prompt; the first queued code is refused, the
        /// second turns on developer mode, and the settings section then has a fifth row for
        /// picking a server.
        /// </summary>
        [Fact]
        public void NineTapsAndTheCodeAddServerSelection()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                var settings = OpenSettings(phone);
                var firstRow = phone.Main(() => settings.FindByName<ViewCell>("AllowNotificationsViewCell"));
                // The code is queued before the taps so it is waiting when the taps raise the
                // prompt.
                phone.Type("1111");
                for (int tap = 0; tap < 9; tap++)
                    phone.Main(() => TapCell(firstRow));
                phone.WaitFor(() => phone.Output.Contains("[toast] Incorrect code"), "a wrong code refused");
                phone.Type("2580");
                for (int tap = 0; tap < 9; tap++)
                    phone.Main(() => TapCell(firstRow));
                phone.WaitFor(() => phone.App.AppDeveloperMode, "developer mode on");
                var section = phone.Main(() => settings.FindByName<TableSection>("SettingsTableSection"));
                // Five rows, and index 4 is the server row tapped next.
                Assert.Equal(5, section.Count);
                // The choice is queued before the tap so it answers the server list; the recorded
                // alert shows all three servers offered.
                phone.Choices.Enqueue("QA Server");
                phone.Main(() => TapCell(section[4]));
                phone.WaitFor(() => phone.App.AppServerSelection == CommsManager.QA_SERVER, "the server chosen");
                Assert.Contains("Servers: SA Server|Aus Server|QA Server", phone.Alerts);
            }
        }

        /// <summary>
        /// Opens the tone list from the second device-specific row, taps the fourth tone, and
        /// expects it to play once, become the only ticked tone, be stored on leaving, and play
        /// again for an incoming push.
        /// </summary>
        [Fact]
        public void ToneSelectionTicksPlaysAndStoresTheTone()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                Drawer.Choose(phone, "Front Gate");
                var settings = OpenSettings(phone);
                phone.Main(() => TapCell(settings.FindByName<TableSection>("DeviceSpecificSettingsSection")[1]));
                var tones = phone.Main(() => (ToneSelectionPage)Top(phone));
                phone.WaitFor(() => tones.Items != null, "the tones listed");
                Assert.Equal(new[] { "Default", "Chime", "Bell", "Pop", "Ripple", "Siren" }, tones.Items.Select(t => t.ToneName));
                Assert.Equal(new[] { "Default" }, tones.Items.Where(t => t.IsSelected).Select(t => t.ToneName));
                // Row 3 of section 0 is Pop in the listed order; phone.Count counts matching
                // ringtone lines in the output, so 1 here and 2 after the push.
                phone.Main(() => tones.Tones.NotifyRowTapped(0, 3));
                Assert.Equal(1, phone.Count("[ringtone] Pop"));
                Assert.Equal(new[] { "Pop" }, tones.Items.Where(t => t.IsSelected).Select(t => t.ToneName));
                Back(phone);
                phone.WaitFor(() => phone.Devices()[0].NotificationTone == "Pop", "the tone stored");

                // A NOTIFICATION push for device id 1001; the second Pop play shows the push used
                // the tone stored for the device.
                Pushes.Deliver(phone, "NOTIFICATION", 1001, "2026-12-14 10:00:00", "Gate opened");
                phone.WaitFor(() => phone.Count("[ringtone] Pop") == 2, "the push played the tone");
            }
        }

        /// <summary>
        /// Sets the PIN and lock directly, then relaunches three times: the right PIN keeps the
        /// activity alive, a wrong one closes it with a toast, and a cancelled prompt (null typed)
        /// closes it too.
        /// </summary>
        [Fact]
        public void TheSecurityLockAsksForThePinAtLaunch()
        {
            using (var phone = new Phone())
            {
                phone.LaunchConfigured("27821234567");
                phone.Main(() =>
                {
                    phone.App.AppChildLockPin = "1234";
                    phone.App.AppChildLockEnabled = true;
                });
                phone.Type("1234");
                phone.Relaunch();
                phone.WaitFor(() => phone.Output.Contains("[prompt] Enter Pin Code"), "the PIN asked");
                // Settle lets pending work finish, so IsFinishing is checked after any close the
                // launch could trigger.
                phone.Settle();
                Assert.False(phone.Activity.IsFinishing);

                phone.Type("0000");
                phone.Relaunch();
                phone.WaitFor(() => phone.Activity.IsFinishing, "the app closed");
                Assert.Contains("[toast] Pin Incorrect! Exiting Application", phone.Output);

                phone.Type(null);
                phone.Relaunch();
                phone.WaitFor(() => phone.Activity.IsFinishing, "the app closed on Cancel");
            }
        }

        /// <summary>
        /// The server is set before About opens so the alert's Server line is fixed; the App ID
        /// line is the stored number with a plus prefix.
        /// </summary>
        [Fact]
        public void AboutShowsVersionServerAndAppId()
        {
            using (var phone = new Phone())
            {
                phone.LaunchConfigured("27821234567");
                phone.Main(() =>
                {
                    phone.App.AppServerSelection = CommsManager.SA_SERVER;
                    Phone.Activate(Drawer.Detail(phone), "About");
                });
                phone.WaitFor(() => phone.Alerts.Count == 1, "the about alert");
                Assert.StartsWith("About: G-REMOTE Version 2.3\n", phone.Alerts[0]);
                Assert.EndsWith("Server: SA Server\nApp ID: +27821234567\n", phone.Alerts[0]);
            }
        }

        /// <summary>
        /// A No answer leaves the app configured with both devices; a Yes answer returns to login,
        /// clears the number, devices and activations, and removes the number from every gateway
        /// device's app numbers.
        /// </summary>
        [Fact]
        public void DeregisterDropsTheNumberAndClearsTheApp()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                phone.Choices.Enqueue("No");
                phone.Main(() => Phone.Activate(Drawer.Detail(phone), "De-register"));
                // Settle is used rather than WaitFor because a No answer has no visible effect to
                // wait on.
                phone.Settle();
                Assert.True(phone.Main(() => phone.App.IsAppConfigured));
                Assert.Equal(2, phone.Devices().Count);

                phone.Choices.Enqueue("Yes");
                phone.Main(() => Phone.Activate(Drawer.Detail(phone), "De-register"));
                phone.WaitFor(() => phone.App.MainPage is NavigationPage navigation && navigation.CurrentPage is LoginPage, "the login page");
                phone.Main(() =>
                {
                    Assert.False(phone.App.IsAppConfigured);
                    Assert.Equal("", phone.App.AppPhoneNumber);
                });
                Assert.Empty(phone.Devices());
                Assert.Empty(phone.Activations());
                Assert.DoesNotContain(phone.Gateway.Data.Devices, d => d.AppNumbers.Any(n => n.Number == "27821234567"));
            }
        }

        /// <summary>
        /// Pushes a fresh iOSOptionsPage for each choice and taps the row holding that item,
        /// expecting the same effect as the matching drawer action.
        /// </summary>
        [Fact]
        public void TheOptionsPageDoesWhatTheToolbarDoes()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                var options = new List<iOSOptionsPage>();
                void Choose(string item) => phone.Main(() =>
                {
                    var page = new iOSOptionsPage();
                    options.Add(page);
                    ((NavigationPage)Drawer.Page(phone).Detail).PushAsync(page);
                    var list = Phone.Find<ListView>(page).Single();
                    // The row index comes from the item's position in ItemsSource, so the test
                    // follows the list's order rather than a fixed index.
                    list.NotifyRowTapped(0, ((IEnumerable<string>)list.ItemsSource).ToList().IndexOf(item));
                });

                Choose("Settings");
                phone.Main(() => Assert.IsType<SettingsPage>(Top(phone)));
                Choose("About");
                phone.WaitFor(() => phone.Alerts.Any(a => a.StartsWith("About: G-REMOTE Version 2.3")), "the about alert");
                // Clearing the alerts leaves only those raised by later choices.
                phone.Alerts.Clear();
                Choose("Refresh Permissions");
                phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "permissions updated");
                // Yes is queued before De-register so the confirmation is answered and the app
                // goes back to the login page.
                phone.Choices.Enqueue("Yes");
                Choose("De-register");
                phone.WaitFor(() => phone.App.MainPage is NavigationPage navigation && navigation.CurrentPage is LoginPage, "the login page");
                Assert.Empty(phone.Devices());
            }
        }
    }
}
