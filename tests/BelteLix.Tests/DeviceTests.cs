/*
 * Drives the app's device screens through a Phone whose devices are already configured: the
 * drawer, device sorting, activation buttons and inputs, long-press customisation, notifications,
 * device info and SMS commands. The four helpers at the top find an output's button or an input's
 * container on the activations tab by its first label, and read its state label. They do their
 * lookups inside phone.Main, and the calls nest. Gestures are fired through the MR.Gestures Raise
 * methods. Results are read from phone.Output console lines (toasts, vibrations, SMS),
 * phone.Alerts and the app's tables. One test checks Classes.Timer on its own, without a phone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelteLix.Classes;
using Xamarin.Forms;
using Xunit;
using Gestures = MR.Gestures;

namespace BelteLix.Tests
{
    public class DeviceTests
    {
        /// <summary>An output's button on the activations page, by the name it shows.</summary>
        static Gestures.AbsoluteLayout Output(Phone phone, string name) => phone.Main(() => Phone.Find<Gestures.AbsoluteLayout>(Drawer.Tab<ActivationsPage>(phone)).Single(b => Phone.Find<Label>(b).First().Text == name));

        /// <summary>
        /// An input is a gesture StackLayout, found the same way as an output, by its first label.
        /// </summary>
        static Gestures.StackLayout Input(Phone phone, string name) => phone.Main(() => Phone.Find<Gestures.StackLayout>(Drawer.Tab<ActivationsPage>(phone)).Single(c => Phone.Find<Label>(c).First().Text == name));

        /// <summary>
        /// An output's state is the second label inside its button.
        /// </summary>
        static string OutputState(Phone phone, string name) => phone.Main(() => Phone.Find<Label>(Output(phone, name)).ElementAt(1).Text);

        /// <summary>
        /// An input's state is its last label; the Label itself is returned so its colour can be
        /// checked as well.
        /// </summary>
        static Label InputState(Phone phone, string name) => phone.Main(() => Phone.Find<Label>(Input(phone, name)).Last());

        [Fact]
        public void DrawerOpensEachDeviceAndTheCycleKeepsTheTab()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // The drawer lists Favourites first and then each device.
                Assert.Equal(new[] { "Favourites", "Front Gate", "Pump House" }, Drawer.MenuItems(phone).Select(i => i.Title));
                Drawer.Choose(phone, "Pump House");
                phone.Main(() =>
                {
                    Assert.Equal(1002, phone.App.AppSelectedDeviceId);
                    Assert.Equal("Pump House", Drawer.Detail(phone).Title);
                    // A device opens with four tabs, while Favourites, reached below, has two.
                    Assert.Equal(4, Drawer.Detail(phone).Children.Count);
                    Drawer.Detail(phone).CurrentPage = Drawer.Tab<NotificationsPage>(phone);
                    // Activating the detail page moves on to the next drawer choice. From the last
                    // device it goes to Favourites, and on the next activation to the first
                    // device. The notifications tab stays selected across the move.
                    Phone.Activate(Drawer.Detail(phone), null);
                });
                phone.Main(() =>
                {
                    Assert.Equal(ActivationsPage.FAVOURITES_ID, phone.App.AppSelectedDeviceId);
                    Assert.Equal("Favourites", Drawer.Detail(phone).Title);
                    Assert.Equal(2, Drawer.Detail(phone).Children.Count);
                    Assert.IsType<NotificationsPage>(Drawer.Detail(phone).CurrentPage);
                    Phone.Activate(Drawer.Detail(phone), null);
                });
                phone.Main(() => Assert.Equal("Front Gate", Drawer.Detail(phone).Title));

                // Of the pages each choice built, only the newest listens to the tables.
                int Listening<T>(string tableEvent) => ((Delegate)typeof(CommsManager).GetField(tableEvent, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(phone.App.commsManager)).GetInvocationList().Count(d => d.Target is T);
                Assert.Equal(1, Listening<ActivationsPage>("ActivationDbTableChanged"));
                Assert.Equal(1, Listening<NotificationsPage>("NotificationDbTableChanged"));

                phone.Main(() =>
                {
                    var database = new DatabaseManager();
                    var device = database.GetDevices(DeviceIdOptional: 1002)[0];
                    device.NotificationsUnread = true;
                    database.UpdateDevice(device);
                    // The flag is written to the table and then the unread-changed message is sent
                    // from the comms manager; after that the drawer item shows the device as
                    // unread.
                    MessagingCenter.Send(phone.App.commsManager, App.AppMessageCentreNotificationsUnreadChanged);
                });
                Assert.True(Drawer.MenuItems(phone).Single(i => i.Title == "Pump House").DeviceNotificationsUnread);
            }
        }

        [Fact]
        public void SortingNumbersTheDevicesAndOkReordersTheDrawer()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // Taps the drawer's Sort Devices entry and takes the top modal page, which is the
                // sorting page.
                DeviceSortingPage OpenSorting()
                {
                    phone.Main(() => Phone.Tap(Drawer.Master(phone), "Sort Devices"));
                    return phone.Main(() => (DeviceSortingPage)phone.App.MainPage.Navigation.ModalStack.Last());
                }
                // Selecting the item in the list is how a tap on a device is made.
                void Choose(DeviceSortingPage page, string name) => phone.Main(() => Phone.Find<ListView>(page).Single().SelectedItem = page.Items.Single(i => i.DeviceName == name));
                // Each device's order in the page's item order, with - where none is set.
                string Orders(DeviceSortingPage page) => string.Join(",", page.Items.Select(i => i.DeviceOrder ?? "-"));

                var sorting = OpenSorting();
                Assert.Equal(1, phone.Count("[toast] Tap on a device to place it in order from first to last"));
                Choose(sorting, "Pump House");
                Choose(sorting, "Front Gate");
                Choose(sorting, "Pump House");
                // Pump House gets 1 and Front Gate gets 2. Tapping Pump House again leaves its 1,
                // so Front Gate then Pump House reads 2,1.
                Assert.Equal("2,1", Orders(sorting));
                phone.Main(() => Phone.Tap(sorting, "Reset"));
                Assert.Equal("-,-", Orders(sorting));
                Choose(sorting, "Pump House");
                phone.Main(() => Phone.Tap(sorting, "Ok"));
                phone.Settle();
                Assert.Equal(new[] { "Favourites", "Pump House", "Front Gate" }, Drawer.MenuItems(phone).Select(i => i.Title));
                // Front Gate, left unnumbered, is stored with 999 and so sorts after the numbered
                // device.
                Assert.Equal(new[] { 1, 999 }, phone.Devices().Select(d => d.DeviceListOrder));
                Assert.Empty(phone.Main(() => phone.App.MainPage.Navigation.ModalStack));

                // The first tap starts the order afresh, so no two devices share a number.
                sorting = OpenSorting();
                Choose(sorting, "Front Gate");
                // The items now follow the saved order, Pump House first. The first tap cleared
                // Pump House's saved 1, so only Front Gate holds 1.
                Assert.Equal("-,1", Orders(sorting));
                phone.Main(() => Phone.Tap(sorting, "Cancel"));
                phone.Settle();
                // Cancel stores nothing, so the orders saved by Ok stay.
                Assert.Equal(new[] { 1, 999 }, phone.Devices().Select(d => d.DeviceListOrder));
                Assert.Empty(phone.Main(() => phone.App.MainPage.Navigation.ModalStack));
            }
        }

        [Fact]
        public void ActivationsShowStatesAndATapActivatesTheOutput()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                Drawer.Choose(phone, "Front Gate");
                // Both states come from the first poll, so colours are checked only once both have
                // arrived.
                phone.WaitFor(() => OutputState(phone, "Gate") == "Off" && InputState(phone, "Gate Status").Text == "Closed", "the first poll");
                phone.Main(() =>
                {
                    // An output that is off uses its stored off colour, #FFD3D3D3.
                    Assert.Equal(Color.FromHex("#FFD3D3D3"), Phone.Find<Button>(Output(phone, "Gate")).Single().BackgroundColor);
                    Assert.Equal(Color.ForestGreen, InputState(phone, "Gate Status").TextColor);
                    Assert.Equal("gate_status_closed.png", ((FileImageSource)Phone.Find<Image>(Input(phone, "Gate Status")).Single().Source).File);
                    Assert.Equal("Clear", InputState(phone, "Beam").Text);
                    // The tap sends the activation, which gives a toast and a 100 ms vibration.
                    // Then the gateway's new state turns the label to On and the button to
                    // #FF228B22.
                    Output(phone, "Gate").RaiseTapping();
                });
                phone.WaitFor(() => phone.Output.Contains("[toast] Activation Sent"), "the activation sent");
                Assert.Contains("[vibrate] 100 ms", phone.Output);
                phone.WaitFor(() => OutputState(phone, "Gate") == "On", "the state flipped");
                phone.Main(() => Assert.Equal(Color.FromHex("#FF228B22"), Phone.Find<Button>(Output(phone, "Gate")).Single().BackgroundColor));

                // With double-press on, a single tap sends nothing and a double tap sends.
                phone.Main(() => phone.App.AppEnableDoublePress = true);
                Drawer.Choose(phone, "Front Gate");
                phone.Main(() => Output(phone, "Pedestrian").RaiseTapping());
                phone.Settle();
                // With double-press on, a single tap leaves the gateway's Pedestrian state at 89;
                // only the double tap changes it, to 88.
                Assert.Equal(89, phone.Gateway.Data.Devices[0].IOs[1].State);
                phone.Main(() => Output(phone, "Pedestrian").RaiseDoubleTapped());
                phone.WaitFor(() => phone.Gateway.Data.Devices[0].IOs[1].State == 88, "the double tap sent");
            }
        }

        [Fact]
        public void AnOfflineDeviceToastsAndGreysItsStates()
        {
            using (var phone = Drawer.WithDevices("61412345678"))
            {
                // A device the gateway reports offline gets one toast, each output's state blanked
                // to a single space, and a #D3D3D3 button. A tap on it is then refused with its
                // own toast.
                Drawer.Choose(phone, "Farm Fence");
                phone.WaitFor(() => phone.Output.Contains("[toast] Device is offline, please try again later"), "the offline toast");
                phone.WaitFor(() => OutputState(phone, "Energiser") == " ", "the state blanked");
                phone.Main(() => Assert.Equal(Color.FromHex("#D3D3D3"), Phone.Find<Button>(Output(phone, "Energiser")).Single().BackgroundColor));
                phone.Main(() => Output(phone, "Energiser").RaiseTapping());
                phone.WaitFor(() => phone.Output.Contains("[toast] Device is Offline"), "the activation refused");
            }
        }

        [Fact]
        public void LongPressCustomisesAnIOAndFavouritesShowIt()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                Drawer.Choose(phone, "Front Gate");
                // Queues the answers for the action sheets the long press opens, raises the press,
                // waits until every answer is used, then settles before the caller reads the
                // table.
                void LongPress(Gestures.AbsoluteLayout button, params string[] choices)
                {
                    foreach (var choice in choices)
                        phone.Choices.Enqueue(choice);
                    phone.Main(() => button.RaiseLongPressing());
                    phone.WaitFor(() => phone.Choices.Count == 0, "the action sheets answered");
                    phone.Settle();
                }
                Activation Gate() => phone.Activations().Single(a => a.FK_DeviceId == 1001 && a.IONumber == 1);

                LongPress(Output(phone, "Gate"), "Add To Favourites");
                // The name is typed before the press that opens the name prompt, so the answer is
                // already waiting when the prompt asks.
                phone.Type("Main Gate");
                LongPress(Output(phone, "Gate"), "Name");
                phone.WaitFor(() => Gate().IOCustomName == "Main Gate", "the name stored");
                // After the rename the button is found by its new name. The colour sheet is
                // answered twice, Red and then Blue, stored as on colour #ff0000 and off colour
                // #FF6495ED.
                LongPress(Output(phone, "Main Gate"), "Colour", "Red", "Blue");
                LongPress(Output(phone, "Main Gate"), "Icon", "Siren");
                var gate = Gate();
                Assert.Equal((1, "#ff0000", "#FF6495ED", "siren.png"), (gate.FavouritesFlag, gate.CustomOnStateColour, gate.CustomOffStateColour, gate.ImageCustomSource));
                phone.Main(() => Assert.Equal("siren.png", ((FileImageSource)Phone.Find<Image>(Output(phone, "Main Gate")).Single().Source).File));

                // An input's long press needs a single sheet answer, and its confirmation is a
                // toast.
                phone.Choices.Enqueue("Add To Favourites");
                phone.Main(() => Input(phone, "Beam").RaiseLongPressing());
                phone.WaitFor(() => phone.Output.Contains("[toast] Input added to favourites"), "the input added");

                Drawer.Choose(phone, "Favourites");
                phone.WaitFor(() => OutputState(phone, "Main Gate") == "Off" && InputState(phone, "Beam").Text == "Clear", "the favourites poll");
                phone.Main(() =>
                {
                    // Only the favourited output appears on the Favourites tab, and the favourite
                    // input's second label names its device.
                    Assert.Equal(new[] { "Main Gate" }, Phone.Find<Gestures.AbsoluteLayout>(Drawer.Tab<ActivationsPage>(phone)).Select(b => Phone.Find<Label>(b).First().Text));
                    Assert.Equal("Front Gate", Phone.Find<Label>(Input(phone, "Beam")).ElementAt(1).Text);
                });
                // Removing the only favourite output empties the tab and clears the stored flag.
                LongPress(Output(phone, "Main Gate"), "Remove From Favourites");
                phone.Main(() => Assert.Empty(Phone.Find<Gestures.AbsoluteLayout>(Drawer.Tab<ActivationsPage>(phone))));
                Assert.Equal(0, Gate().FavouritesFlag);
            }
        }

        [Fact]
        public void FavouritesOfADeviceTheGatewayLeavesOutDoNotStopThePoll()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // Every IO numbered 1 becomes a favourite, so Favourites spans both devices.
                // Clearing Pump House's AppNumbers then leaves that device out of the gateway's
                // answer.
                phone.Main(() =>
                {
                    var database = new DatabaseManager();
                    foreach (var activation in database.GetActivations().Where(a => a.IONumber == 1))
                    {
                        activation.FavouritesFlag = Activation.ON;
                        database.UpdateActivation(activation);
                    }
                });
                lock (phone.Gateway.Data)
                    phone.Gateway.Data.Devices[1].AppNumbers.Clear();
                Drawer.Choose(phone, "Favourites");
                phone.WaitFor(() => OutputState(phone, "Gate") == "Off", "the favourites poll");
                // The page's own timer polls again after 3 s.
                phone.Settle(3500);
                // The repeated poll must not crash the app. The Pump favourite, which gets no
                // state from the gateway, shows a single space.
                Assert.DoesNotContain("FATAL EXCEPTION", phone.Output);
                Assert.Equal(" ", OutputState(phone, "Pump"));
            }
        }

        /// <summary>A timer stopped and started again ticks once a second, not twice.</summary>
        [Fact]
        public void ATimerStartedAgainKeepsOneRun()
        {
            // Ticks are counted atomically because Elapsed is raised off the test thread.
            int ticks = 0;
            var timer = new Classes.Timer(1, 100);
            timer.Elapsed += (sender, e) => Interlocked.Increment(ref ticks);
            timer.Start();
            timer.Stop();
            timer.Start();
            SpinWait.SpinUntil(() => Volatile.Read(ref ticks) > 0, 5000);
            // After the first tick, 300 ms is well short of the one-second interval, so any second
            // tick in that time would come from a second run left by the restart.
            Thread.Sleep(300);
            timer.Stop();
            Assert.Equal(1, Volatile.Read(ref ticks));
        }

        [Fact]
        public void NotificationsListNewestFirstThenReadSearchAndDelete()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                phone.Main(() =>
                {
                    var database = new DatabaseManager();
                    // Front Gate gets one read and one unread notification, and Pump House gets
                    // one. Front Gate is marked unread so opening its tab can clear that.
                    database.AddNotification(new Notification { FK_DeviceId = 1001, NotificationDate = "2026-12-01", NotificationTime = "08:00:00", NotificationText = "Gate opened", NotificationDetail = "Front Gate", NotificationReadFlag = 1 });
                    database.AddNotification(new Notification { FK_DeviceId = 1001, NotificationDate = "2026-12-02", NotificationTime = "09:00:00", NotificationText = "Beam broken", NotificationDetail = "Front Gate" });
                    database.AddNotification(new Notification { FK_DeviceId = 1002, NotificationDate = "2026-12-02", NotificationTime = "10:00:00", NotificationText = "Tank low", NotificationDetail = "Pump House" });
                    var device = database.GetDevices(DeviceIdOptional: 1001)[0];
                    device.NotificationsUnread = true;
                    database.UpdateDevice(device);
                });
                Drawer.Choose(phone, "Front Gate");
                Drawer.ShowTab<NotificationsPage>(phone);
                var list = phone.Main(() => Phone.Find<ListView>(Drawer.Tab<NotificationsPage>(phone)).Single());
                List<Notification> Shown() => phone.Main(() => ((IEnumerable<Notification>)list.ItemsSource).ToList());

                // Only Front Gate's notifications show, newest first, and the unread one is bold.
                Assert.Equal(new[] { "Beam broken", "Gate opened" }, Shown().Select(n => n.NotificationText));
                Assert.Equal(new[] { FontAttributes.Bold, FontAttributes.None }, Shown().Select(n => n.NotificationFont));
                // Opening the tab marks all of the device's notifications read and clears the
                // unread flag on both the device and its drawer item.
                Assert.All(phone.Main(() => new DatabaseManager().GetNotifications(FkDeviceIdOptional: 1001)), n => Assert.Equal(1, n.NotificationReadFlag));
                Assert.False(phone.Devices().Single(d => d.DeviceId == 1001).NotificationsUnread);
                Assert.False(Drawer.MenuItems(phone).Single(i => i.Title == "Front Gate").DeviceNotificationsUnread);

                void Search(string text) => phone.Main(() => Phone.Find<SearchBar>(Drawer.Tab<NotificationsPage>(phone)).Single().Text = text);
                Search("Beam");
                Assert.Equal(new[] { "Beam broken" }, Shown().Select(n => n.NotificationText));
                // Both texts contain an e, so both show again.
                Search("e");
                Assert.Equal(new[] { "Beam broken", "Gate opened" }, Shown().Select(n => n.NotificationText));
                // Narrowing back to one item lets the delete below target it.
                Search("Beam");

                // Builds a cell from the list's template, binds it to the item and activates the
                // context action that has the given text.
                void ContextAction(Notification item, string text) => phone.Main(() =>
                {
                    var cell = (ViewCell)list.ItemTemplate.CreateContent();
                    cell.BindingContext = item;
                    ((IMenuItemController)cell.ContextActions.Single(m => m.Text == text)).Activate();
                });
                ContextAction(Shown().Single(), "Delete Item");
                Assert.Empty(Shown());
                Assert.Equal(new[] { "Gate opened" }, phone.Main(() => new DatabaseManager().GetNotifications(FkDeviceIdOptional: 1001)).Select(n => n.NotificationText));

                Search("");
                // With the search cleared, Delete All Items removes only this device's
                // notifications, and Pump House's row stays.
                ContextAction(Shown().Single(), "Delete All Items");
                Assert.Empty(Shown());
                Assert.Equal(new[] { "Tank low" }, phone.Main(() => new DatabaseManager().GetNotifications()).Select(n => n.NotificationText));
            }
        }

        [Fact]
        public void DeviceInfoShowsTheStatusAndRequestsTheBalance()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                Drawer.Choose(phone, "Front Gate");
                // The status object is taken first so its properties can be read after each later
                // update.
                var status = phone.Main(() => Drawer.Tab<DeviceStatusPage>(phone).StatusContainer);
                Drawer.AwaitDeviceStatus(phone, () => Drawer.Detail(phone).CurrentPage = Drawer.Tab<DeviceStatusPage>(phone));
                // The voltage shows with a V appended.
                Assert.Equal(("G-ULTRA 4G", "12.4V", 4, "Internal", "4.1.7", "Connected", "27831110001"), (status.DeviceType, status.DeviceVoltage, status.SignalStrength, status.AntennaSelection, status.FirmwareVersion, status.ConnectionStatus, status.DevicePhoneNumber));

                lock (phone.Gateway.Data)
                    phone.Gateway.Data.Devices[0].Voltage = "11.9";
                // The first image on the info tab requests the status again and picks up the
                // gateway's changed voltage.
                Drawer.AwaitDeviceStatus(phone, () => Phone.Find<Gestures.Image>(Drawer.Tab<DeviceStatusPage>(phone)).First().RaiseTapping());
                Assert.Equal("11.9V", status.DeviceVoltage);

                // The last image requests the airtime balance, and the button stays disabled while
                // the answer is awaited.
                phone.Main(() => Phone.Find<Gestures.Image>(Drawer.Tab<DeviceStatusPage>(phone)).Last().RaiseTapping());
                phone.WaitFor(() => status.AirtimeString == "New balance requested from device, waiting for response.", "the balance requested");
                Assert.False(status.AirtimeButtonIsEnabled);

                Drawer.Choose(phone, "Pump House");
                // Pump House's number is not on an admin profile, so the tab shows only this
                // notice.
                phone.Main(() => Assert.Equal("You can only view device info if your access number is on an admin profile.", Phone.Find<Label>(Drawer.Tab<DeviceStatusPage>(phone)).Single().Text));
            }
        }

        [Fact]
        public void SmsCommandsGoToTheDeviceNumber()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                Drawer.Choose(phone, "Front Gate");
                // Commands go to the device's number, so the test waits until the gateway has
                // reported it.
                phone.WaitFor(() => phone.Devices()[0].DevicePhoneNumber == "27831110001", "the device's number known");
                Drawer.ShowTab<CommandsPage>(phone);
                var tiles = phone.Main(() => Phone.Find<Gestures.AbsoluteLayout>(Drawer.Tab<CommandsPage>(phone)).ToList());
                // The two typed answers are used in order by the recharge tile and then the USSD
                // tile.
                phone.Type("*100*01*1234#");
                phone.Type("*100#");
                // Commands are paired with tiles in the order they are found on the page. The
                // recipient is shown with a plus prefix.
                var sent = new[] { "REBOOT", "REBOOT.FORMAT", "NET", "BALANCE", "STATUS", "IO", "RECHARGE.*100*01*1234#", "RUNUSSD.*100#" };
                foreach (var (tile, command) in tiles.Zip(sent))
                {
                    phone.Main(() => tile.RaiseTapping());
                    // Requiring a count of 1 also shows that each tap sent exactly one message.
                    phone.WaitFor(() => phone.Count("[sms +27831110001] " + command) == 1, command);
                }

                Drawer.Choose(phone, "Pump House");
                phone.Main(() => Assert.Equal("You can only send SMS commands if your access number is on an admin profile.", Phone.Find<Label>(Drawer.Tab<CommandsPage>(phone)).Single().Text));
            }
        }

        [Fact]
        public void StatesThatDoNotMatchTheIONumbersAskForARefreshOnce()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // The fourth IO is removed at the gateway only, so the states it returns no longer
                // match the stored IO numbers.
                lock (phone.Gateway.Data)
                    phone.Gateway.Data.Devices[0].IOs.RemoveAt(3);
                phone.Alerts.Clear();
                Drawer.Choose(phone, "Front Gate");
                phone.WaitFor(() => phone.Alerts.Count > 0, "the mismatch noted");
                // The mismatch raises this alert, yet the states that still match are shown below.
                Assert.Equal("Note: IO Statuses don't match, please refresh your permissions", phone.Alerts[0]);
                phone.WaitFor(() => OutputState(phone, "Gate") == "Off", "the matching states shown");
                // The page that shows says so once, however often it polls.
                phone.Settle(1000);
                int noted = phone.Alerts.Count;
                phone.Settle(3500);
                Assert.Equal(noted, phone.Alerts.Count);
            }
        }
    }
}
