/*
 * Shows the activations of one selected device, or the favourited activations of every device, as
 * a two-column grid of output buttons above a list of input cells, and keeps their states current.
 * The constructor loads database rows into three static lists (the rows, the output button layouts
 * and the input cells), builds the view from them, and attaches the newest page to the comms
 * manager events. OnAppearing subscribes to the IO status messages and starts a polling timer
 * whose handler asks the comms manager for IO status; the replies come back through the two status
 * handlers, which match each state to its button or cell by IO number, and also by device id on
 * the favourites view. Tapping an output sends it to the server and shortens the polling interval
 * for a while, and a long press opens a sheet whose changes to name, colours, icon or favourite
 * flag are written back to the database. OnDisappearing stops the timer and drops the status
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Plugin.Vibrate.Abstractions;
using Plugin.Vibrate;
using Image = MR.Gestures.Image;
using StackLayout = MR.Gestures.StackLayout;
using AbsoluteLayout = MR.Gestures.AbsoluteLayout;
using LongPressEventArgs = MR.Gestures.LongPressEventArgs;
using TapEventArgs = MR.Gestures.TapEventArgs;
using Device = BelteLix.Classes.Device;
using BelteLix.CustomLayouts;
using BelteLix.Persistence;
using BelteLix.Classes;

namespace BelteLix{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class ActivationsPage : ContentPage{

        #region Fields
        /// <summary>
        /// Sentinel value for AppSelectedDeviceId that selects the favourites view instead of a
        /// single device; every branch between the two modes compares against it.
        /// </summary>
        public const int FAVOURITES_ID = -123;
        /// <summary>
        /// Seconds counted since a tap switched polling to the quick interval. OnActivationClicked
        /// resets it to 0, and each timer tick in the quick window adds the timer's WaitTime to it.
        /// </summary>
        static int IoTimerQuickRequestElapsedTime = 0;
        /// <summary>
        /// True from an output tap until the quick window has run past IOStatusRequestIntervalIdle
        /// seconds. It is static because the static OnActivationClicked sets it.
        /// </summary>
        static bool IsIoTimerQuickRequest = false;
        /// <summary>
        /// Idle polling interval, used when no gate status input has reported. It also serves as
        /// the length of the quick window and as the TimeOutCount threshold in
        /// OnIOStatusTimerElapsed.
        /// </summary>
        const int IOStatusRequestIntervalIdle = 10; //Units in seconds
        /// <summary>
        /// Normal polling interval: the timer is built with it and returns to it after a quick
        /// window when a gate status input has been seen.
        /// </summary>
        const int IOStatusRequestInterval = 3; //Units in seconds
        /// <summary>
        /// Polling interval set by an output tap so the new state shows up sooner.
        /// </summary>
        const int QuickIOStatusRequestInterval = 2; //Unit in seconds
        /// <summary>
        /// Shared by all instances and replaced by each constructor, so the newest page's manager
        /// is the one every handler uses.
        /// </summary>
        static DatabaseManager DbManager;
        /// <summary>
        /// Static so the static OnActivationClicked can reach it. Every page instance shares it, so
        /// a newer page's load clears the rows an older page loaded.
        /// </summary>
        private static List<Activation> ActivationsList = new List<Activation>(); //Table Data
        /// <summary>
        /// One layout per output row, added in the order the outputs appear in ActivationsList;
        /// handlers find an entry by ButtonId (the IO number) and DeviceId.
        /// </summary>
        private static List<ActivationButtonLayout> ActivationButtonsList = new List<ActivationButtonLayout>(); //list of output buttons
        /// <summary>
        /// One cell per input row, built and matched the same way as the output buttons.
        /// </summary>
        private static List<InputCellLayout> InputCellsList = new List<InputCellLayout>(); //list of input cells

        /// <summary>
        /// Throttles both status handlers: a reply that arrives within 1000 ms of the last
        /// processed one is dropped. It is null until the first reply, and OnDisappearing sets it
        /// back to null so the first reply after the page reappears is always processed.
        /// </summary>
        private System.Diagnostics.Stopwatch Stopwatch;
        /// <summary>
        /// Starts true so the constructor performs the initial load; OnActivationDbTableChanged
        /// sets it back to true after each reload.
        /// </summary>
        private Boolean PageRequiresUpdating = true;
        /// <summary>
        /// Makes OnAppearing perform its subscriptions once per showing; OnDisappearing sets it
        /// back to true.
        /// </summary>
        private bool firstOnAppearing = true;
        /// <summary>
        /// True between OnAppearing and OnDisappearing.
        /// </summary>
        private bool IsActivationsPageInFocus;
        private Image RefreshImage;
        /// <summary>
        /// Devices loaded in favourites mode; OnIOStatusReadyFavourites compares each device's
        /// stored RefreshPermissionVersion with the reported one. It is only assigned in the
        /// favourites branch of GetActivationsFromDb.
        /// </summary>
        private List<Device> DeviceListFavouritesPage;
        /// <summary>
        /// Stored row of the selected device in single-device mode, or null when no row matches,
        /// which turns off the version check in OnIOStatusReady.
        /// </summary>
        private Device CurrentDevice;
        /// <summary>
        /// Set once an input named "Gate Status" reports a state. After that, polling returns to
        /// the normal interval rather than slowing to the idle one.
        /// </summary>
        private Boolean DeviceHasGateStatus = false;
        /// <summary>
        /// Static so the static OnActivationClicked can shorten its WaitTime. OnAppearing replaces
        /// it with a new timer on each showing.
        /// </summary>
        private static Timer IOStateRequestTimer;
        /// <summary>
        /// The newest page, the one attached to the comms manager events and the settings message.
        /// </summary>
        private static ActivationsPage SubscribedPage;
        /// <summary>
        /// Limits the "IO Statuses don't match" alert to once per showing; OnAppearing clears it.
        /// </summary>
        private Boolean IOMatchingErrorTriggered = false;
        #endregion

        #region Constructors
        /// <summary>
        /// The lists and the view are built here rather than in OnAppearing, so the grid exists
        /// before the page is shown. The first status request is not awaited; its reply arrives
        /// through the message subscriptions set up in OnAppearing, or is dropped if it comes back
        /// before they exist.
        /// </summary>
        public ActivationsPage() {
            InitializeComponent();
            // Replaces the static manager that every instance and handler of this page shares.
            DbManager = new DatabaseManager();

            RefreshImage = new Image();

            App app = Xamarin.Forms.Application.Current as App;
            // PageRequiresUpdating starts true, so a new page always loads here.
            if (PageRequiresUpdating){
                // The load must come first because UpdateActivationsUI only places the layouts
                // that GetActivationsFromDb put into the lists.
                GetActivationsFromDb(app.AppSelectedDeviceId);
                UpdateActivationsUI();
                PageRequiresUpdating = false;
            }

            if (app.AppSelectedDeviceId != FAVOURITES_ID){
                app.commsManager.RequestIOStatus(app.AppSelectedDeviceId);
            }else{
                // Asks once per distinct device among the loaded favourites; for example,
                // favourites on devices 4, 4 and 7 give the list [4, 7].
                IEnumerable<int> ids = ActivationsList.Select(x => x.FK_DeviceId).Distinct();
                app.commsManager.RequestIOStatusFavourites(ids.ToList());
            }
            // Not awaited; the page does not use a result from it here.
            app.commsManager.RequestDeviceInfoInBackground(app.AppSelectedDeviceId);
            // The page this one replaces is detached first, so only the newest page stays
            // subscribed and the pages before it can be freed.
            if (SubscribedPage != null){
                app.commsManager.ActivationDbTableChanged -= SubscribedPage.OnActivationDbTableChanged; //making sure not to subscribe multiple times
                app.commsManager.ActivationSent -= SubscribedPage.OnActivationSent; //making sure not to subscribe multiple times
                app.commsManager.HttpReplyReceived -= SubscribedPage.OnHttpReplyReceived; //making sure not to subscribe multiple times
                MessagingCenter.Unsubscribe<SettingsPage>(SubscribedPage, "AppMessageCentreChildLockSwitchChanged");
            }
            // Recorded before subscribing, so the next page's constructor detaches exactly these
            // handlers.
            SubscribedPage = this;
            // OnActivationDbTableChanged reloads on the thread that raises the event and posts
            // only the view rebuild to the main thread.
            app.commsManager.ActivationDbTableChanged += OnActivationDbTableChanged;
            app.commsManager.ActivationSent += OnActivationSent;
            app.commsManager.HttpReplyReceived += OnHttpReplyReceived;

            // Makes sure the first OnAppearing of this instance performs the subscriptions.
            firstOnAppearing = true;

            BindingContext = this;
            DeviceHasGateStatus = false;
        }
        #endregion
        #region OnAppearing
        /// <summary>
        /// Runs on every showing, but the subscriptions are made only on the first call after
        /// construction or after OnDisappearing. The polling timer is recreated on every showing,
        /// and one poll runs straight away, so the states do not wait a full interval.
        /// </summary>
        protected override void OnAppearing(){
            if (firstOnAppearing){
                base.OnAppearing();

                App app = Xamarin.Forms.Application.Current as App;

                firstOnAppearing = false;
                MessagingCenter.Unsubscribe<CommsManager, IOStates>(this, "IOStatesReady");//For safety, Subbing before unsubbing ocassionaly caused triggering twice
                MessagingCenter.Unsubscribe<CommsManager, IOStatesFavouritesPage>(this, "IOStatesReadyFavourites");//For safety, Subbing before unsubbing ocassionaly caused triggering twice
                // Single-device replies and favourites replies arrive on separate messages; each
                // handler checks the selected id itself and ignores replies for the other mode.
                MessagingCenter.Subscribe<CommsManager, IOStates>(this, "IOStatesReady", OnIOStatusReady);
                MessagingCenter.Subscribe<CommsManager, IOStatesFavouritesPage>(this, "IOStatesReadyFavourites", OnIOStatusReadyFavourites);
                // Kept while the page is hidden, so the change made on the settings page reaches it.
                MessagingCenter.Unsubscribe<SettingsPage>(this, "AppMessageCentreChildLockSwitchChanged");
                // OnDisappearing does not remove this subscription; the next page's constructor
                // removes it from the page it replaces.
                MessagingCenter.Subscribe<SettingsPage>(this, "AppMessageCentreChildLockSwitchChanged", OnChildLockSwitchChanged);
            }

            // Allows the mismatch alert to show once more during this showing.
            IOMatchingErrorTriggered = false;
            IsActivationsPageInFocus = true;
			// A fresh timer for this showing; the one OnDisappearing stopped is not reused. It
			// must exist before the direct call below, because the elapsed handler reads its
			// WaitTime and TimeOutCount.
			IOStateRequestTimer = new Timer (IOStatusRequestInterval, 2000);
            IOStateRequestTimer.Elapsed += OnIOStatusTimerElapsed;
            // Runs an immediate poll. The handler ignores both arguments, and it returns to this
            // method at its first await.
            OnIOStatusTimerElapsed(null, null);
            IOStateRequestTimer.TimeoutReached += OnIOStatusTimerTimedOut;
            IOStateRequestTimer.Start();
        }



        #endregion
        #region OnDisappearing
        /// <summary>
        /// Polling stops and both status subscriptions are removed. The comms manager events and
        /// the child lock message stay attached until a newer page's constructor detaches them.
        /// </summary>
        protected override void OnDisappearing() {
            base.OnDisappearing();

			MessagingCenter.Unsubscribe<CommsManager, IOStates>(this, "IOStatesReady");
			MessagingCenter.Unsubscribe<CommsManager, IOStatesFavouritesPage>(this, "IOStatesReadyFavourites");

            // The next OnAppearing subscribes again.
            firstOnAppearing = true;

            // Dropping the stopwatch lets the first status reply after the page reappears pass the
            // 1000 ms throttle.
            if (Stopwatch != null) {
                Stopwatch.Stop();
                Stopwatch = null;
            }

            IsActivationsPageInFocus = false;
            // The handlers are detached from this timer only. OnAppearing attaches them to the new
            // timer it creates.
            IOStateRequestTimer.Stop();
            IOStateRequestTimer.Elapsed -= OnIOStatusTimerElapsed;
            IOStateRequestTimer.TimeoutReached -= OnIOStatusTimerTimedOut;
        }
        #endregion
        #region DisableButtonIOStates
        /// <summary>
        /// Blanks every state text and paints outputs light grey and inputs white, so states from
        /// an earlier reply are not shown after a failed request.
        /// </summary>
        void DisableButtonIOStates() {
            foreach (ActivationButtonLayout activation in ActivationButtonsList) {
                activation.IOStateText = " ";
                activation.ButtonBackgroundColour = "#D3D3D3";
            }
            foreach (InputCellLayout input in InputCellsList) {
                input.IOStateText = " ";
                input.InputCellBackgroundColour = "#FFFFFF";
            }
        }
        #endregion
        #region OnIOStatusTimerElapsed
        /// <summary>
        /// Each tick requests status for the selected device or for the favourites' devices, then
        /// adjusts the interval. Trace after a tap (WaitTime 2, counter 0): the counter grows 0, 2,
        /// 4, 6, 8, 10, 12 over six ticks; on the seventh tick 12 &gt; 10, so the quick window ends
        /// and WaitTime goes back to 3 if a gate status input has been seen, otherwise to 10.
        /// </summary>
        async void OnIOStatusTimerElapsed(Object source, System.EventArgs e) {
            Xamarin.Forms.DependencyService.Get<IJasperLogger>().LogInfo("OnIOStatusTimerElapsed");
            App app = Xamarin.Forms.Application.Current as App;
            // Stays 0 in favourites mode, so the check after the await cannot match the favourites
            // sentinel and favourites never blank their states here.
            int deviceId = 0;
            bool reply;
            if (app.AppSelectedDeviceId != FAVOURITES_ID){
                deviceId = app.AppSelectedDeviceId;
                reply = await app.commsManager.RequestIOStatus(app.AppSelectedDeviceId);
            }else{
                IEnumerable<int> ids = ActivationsList.Select(x => x.FK_DeviceId).Distinct();
                reply = await app.commsManager.RequestIOStatusFavourites(ids.ToList());
            }
            // Blanks the states only when the request failed and the same device is still selected
            // after the await; a device switched during the request is left alone.
            if (!reply && deviceId == app.AppSelectedDeviceId){
                // Posted to the main thread because this handler may continue off it, either after
                // the await or from a timer tick.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    DisableButtonIOStates();
                });
            }
            if (IsIoTimerQuickRequest){
                // The window ends on the first tick whose counter already exceeds
                // IOStatusRequestIntervalIdle; until then, each tick adds the current WaitTime.
                if (IoTimerQuickRequestElapsedTime > IOStatusRequestIntervalIdle){
                    IsIoTimerQuickRequest = false;
                    if (DeviceHasGateStatus){
                        IOStateRequestTimer.WaitTime = IOStatusRequestInterval;
                    }else{
                        IOStateRequestTimer.WaitTime = IOStatusRequestIntervalIdle;
                    }
                }else{
                    IoTimerQuickRequestElapsedTime += IOStateRequestTimer.WaitTime;
                }
            }else {
                // Outside a quick window, polling slows to the idle interval once the timer's
                // TimeOutCount exceeds IOStatusRequestIntervalIdle, unless a gate status input has
                // been seen.
                if (IOStateRequestTimer.TimeOutCount > IOStatusRequestIntervalIdle && !DeviceHasGateStatus){
                    IOStateRequestTimer.WaitTime = IOStatusRequestIntervalIdle;
                }
            }
        }
        #endregion
        #region OnIOStatusTimerTimedOut
        /// <summary>
        /// Handler for the timer's TimeoutReached event, attached in OnAppearing and removed in
        /// OnDisappearing.
        /// </summary>
        void OnIOStatusTimerTimedOut(Object source, System.EventArgs e) {
            App app = Xamarin.Forms.Application.Current as App;
            DbManager.GetDevices(-1, null, null, app.AppSelectedDeviceId);
        }
        #endregion
        #region GetActivationsFromDb
        /// <summary>
        /// Rebuilds the three shared lists from the database. Favourites mode passes Activation.ON
        /// as the fourth filter across all devices; single-device mode passes the device id as the
        /// third. Each row goes into ActivationsList, and into a button or a cell according to its
        /// IODirection; a row with any other direction gets no layout.
        /// </summary>
        void GetActivationsFromDb(int deviceId) {
            App app = Xamarin.Forms.Application.Current as App;
            // The lists are cleared before anything else, so every exit, including the -1 case and
            // the device error below, starts from empty lists.
            ActivationsList.Clear();
            ActivationButtonsList.Clear();
            InputCellsList.Clear();

            // -1 means no device is selected; the empty lists give an empty grid and no input
            // area.
            if (deviceId == -1){
                return;
            }
            List<Activation> temp = null;
            if (deviceId == FAVOURITES_ID){
                temp = DbManager.GetActivations(-1, -1, -1, Activation.ON, false);
                DeviceListFavouritesPage = DbManager.GetDevices(-1, null, null, -1);
            }else{
                temp = DbManager.GetActivations(-1, -1, deviceId, -1, false);
                CurrentDevice = null;
                List<Device> dev = DbManager.GetDevices(-1, null, null, deviceId);

                // Takes the first matching device; when none matches, CurrentDevice stays null.
                if (dev.Count >= 1){
                    CurrentDevice = dev[0];
                }
            }

            // Each row is appended to ActivationsList before its layout is built, so a button or
            // cell always has a row at or before its own position.
            for (var i = 0; i < temp.Count; i++){
                ActivationsList.Add(temp[i]);
                List<Device> device = null;
                ActivationButtonLayout actiButton = null;
                InputCellLayout activInput = null;
                if (deviceId == FAVOURITES_ID){//This is the favourites page, needs to know the device names for each activation
                    device = DbManager.GetDevices(-1, null, null, temp[i].FK_DeviceId);
                    // A favourite whose device is not stored ends the load here: the earlier rows
                    // keep their layouts, this row stays in ActivationsList without one, and later
                    // rows are not loaded.
                    if (device.Count == 0){
                        DependencyService.Get<IToastMessage>().LongAlert("Error in retrieving devices!");
                        return;
                    }
                    if (temp[i].IODirection == Activation.IODIRECTION_OUTPUT){
                        Button button = new Button();
                        // ClassId carries the IO number as text; the handlers match by the
                        // button's Id and by ButtonId instead.
                        button.ClassId = temp[i].IONumber.ToString();
                        button.BackgroundColor = Color.LightGray;

                        // Favourites buttons get the owning device's name in the fourth argument
                        // and true in the ninth; the single-device branch passes a placeholder and
                        // false.
                        actiButton = new ActivationButtonLayout(button,
                                                                    new ActivityIndicator { IsRunning = false },
                                                                    temp[i].ButtonBackgroundColour,
                                                                    device[0].DeviceName,
                                                                    temp[i].IOName,
                                                                    temp[i].IOCustomName,
                                                                    temp[i].ImageCustomSource,
                                                                    " ",
                                                                    true,
                                                                    temp[i].StateNameVisible,
                                                                    temp[i].FK_DeviceId);
                        actiButton.OnStateName = temp[i].OnStateName;
                        actiButton.OffStateName = temp[i].OffStateName;
                        actiButton.OnStateColour = temp[i].CustomOnStateColour;
                        actiButton.OffStateColour = temp[i].CustomOffStateColour;

                        // ButtonId is the IO number that the status handlers and the tap handler
                        // use to pair this layout with its row.
                        actiButton.ButtonId = temp[i].IONumber;
                        AbsoluteLayout buttonLayout = (AbsoluteLayout)actiButton.GetButtonLayout();
                        // The app's double-press setting chooses which gesture sends the
                        // activation. Removing the handler before adding it keeps a single
                        // subscription if the same layout is wired again.
                        if(app.AppEnableDoublePress) {
                            buttonLayout.DoubleTapped -= OnActivationClicked;//FYI This method is in the UI THREAD
                            buttonLayout.DoubleTapped += OnActivationClicked;
                        } else {
                            buttonLayout.Tapping -= OnActivationClicked;//TYI This method is in the UI THREAD
                            buttonLayout.Tapping += OnActivationClicked;
                        }
                        
                        // A long press opens the button's settings sheet, whichever tap gesture is
                        // in use.
                        buttonLayout.LongPressing -= HandleOutputLongPressed;//FYI This method is in the UI THREAD
                        buttonLayout.LongPressing += HandleOutputLongPressed;
                        ActivationButtonsList.Add(actiButton);
                    }else if (temp[i].IODirection == Activation.IODIRECTION_INPUT){
                        // Input cells start from the stored IOState on a white background until
                        // the first status reply colours them.
                        activInput = new InputCellLayout(temp[i].IOCustomName,
                                                            temp[i].ImageCustomSource,
                                                            temp[i].IOState,
                                                            "#FFFFFF",
                                                            temp[i].FK_DeviceId,
                                                            device[0].DeviceName,
                                                            true);
                        activInput.OnStateName = temp[i].OnStateName;
                        activInput.OffStateName = temp[i].OffStateName;
                        activInput.OnStateColour = temp[i].CustomOnStateColour;
                        activInput.OffStateColour = temp[i].CustomOffStateColour;

                        // Like the button's ButtonId: the IO number the status handlers match
                        // against.
                        activInput.ButtonId = temp[i].IONumber;
                        StackLayout inputLayout = (StackLayout)activInput.GetInputLayout();
                        inputLayout.LongPressing -= HandleInputPressed;//FYI This method is in the UI THREAD
                        inputLayout.LongPressing += HandleInputPressed;
                        InputCellsList.Add(activInput);
                    }
                }else{//This is not the favourites page, the device name is known
                    if (temp[i].IODirection == Activation.IODIRECTION_OUTPUT) {

                        Button button = new Button();
                        button.ClassId = temp[i].IONumber.ToString();
                        button.BackgroundColor = Color.LightGray;

                        // Same construction as the favourites branch, except the fourth argument
                        // is a placeholder and the ninth is false.
                        actiButton = new ActivationButtonLayout(button,
                                                                    new ActivityIndicator { IsRunning = false },
                                                                    temp[i].ButtonBackgroundColour,
                                                                    "PlaceHolder Doesn't matter",
                                                                    temp[i].IOName,
                                                                    temp[i].IOCustomName,
                                                                    temp[i].ImageCustomSource,
                                                                    " ",
                                                                    false,
                                                                    temp[i].StateNameVisible,
                                                                    temp[i].FK_DeviceId);
                        actiButton.OnStateName = temp[i].OnStateName;
                        actiButton.OffStateName = temp[i].OffStateName;
                        actiButton.OnStateColour = temp[i].CustomOnStateColour;
                        actiButton.OffStateColour = temp[i].CustomOffStateColour;

                        actiButton.ButtonId = temp[i].IONumber;
                        AbsoluteLayout buttonLayout = (AbsoluteLayout)actiButton.GetButtonLayout();
                        if (app.AppEnableDoublePress) {
                            buttonLayout.DoubleTapped -= OnActivationClicked;//FYI This method is in the UI THREAD
                            buttonLayout.DoubleTapped += OnActivationClicked;
                        } else {
                            buttonLayout.Tapping -= OnActivationClicked;//TYI This method is in the UI THREAD
                            buttonLayout.Tapping += OnActivationClicked;
                        }
                        buttonLayout.LongPressing -= HandleOutputLongPressed;//TYI This method is in the UI THREAD
                        buttonLayout.LongPressing += HandleOutputLongPressed;
                        ActivationButtonsList.Add(actiButton);
                    }else if (temp[i].IODirection == Activation.IODIRECTION_INPUT) {

                        activInput = new InputCellLayout(temp[i].IOCustomName,
                                                            temp[i].ImageCustomSource,
                                                            temp[i].IOState,
                                                            "#FFFFFF",
                                                            temp[i].FK_DeviceId,
                                                            "PlaceHolder Doesn't matter",
                                                            false);
                        activInput.OnStateName = temp[i].OnStateName;
                        activInput.OffStateName = temp[i].OffStateName;
                        activInput.OnStateColour = temp[i].CustomOnStateColour;
                        activInput.OffStateColour = temp[i].CustomOffStateColour;
                        activInput.ButtonId = temp[i].IONumber;

                        StackLayout inputLayout = (StackLayout)activInput.GetInputLayout();
                        inputLayout.LongPressing -= HandleInputPressed;//FYI This method is in the UI THREAD
                        inputLayout.LongPressing += HandleInputPressed;
                        InputCellsList.Add(activInput);
                    }
                }
            }
        }
        #endregion
        #region UpdateActivationsUI
        /// <summary>
        /// Builds a new view tree from the current lists and replaces the page Content. Button i
        /// goes to column i % 2 and row i / 2; for example, 5 buttons land at (0,0), (1,0), (0,1),
        /// (1,1), (0,2). A row of height 150 is added up front and another each time the column
        /// wraps, so 5 buttons give 3 rows, and 4 buttons also give 3, the last one empty.
        /// </summary>
        void UpdateActivationsUI() {
            Xamarin.Forms.StackLayout mainLayout = new Xamarin.Forms.StackLayout {
                VerticalOptions = LayoutOptions.Fill,
            };
            ScrollView scrollView = new ScrollView();

            Grid grid = new Grid {
                RowSpacing = 5,
                ColumnSpacing = 5,
                Padding = 10
            };
            // The first row exists even when there are no buttons.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
            int posY = 0;
            int posX = 0;

            for (int i = 0; i < ActivationButtonsList.Count; i++) {
                grid.Children.Add(ActivationButtonsList[i].GetButtonLayout(), posX, posY);
                // Alternates between columns 0 and 1; returning to 0 starts the next row.
                posX = (posX + 1) % 2;
                if (posX == 0) {
                    posY++;
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
                }
            }

            // The 1-unit top padding on this dark layout shows as a line above the white input
            // area, and EndAndExpand pushes the area to the bottom of the page.
            Xamarin.Forms.StackLayout inputCellStackLayout = new Xamarin.Forms.StackLayout {
                Padding = new Thickness(0, 1, 0, 0),
                BackgroundColor = Color.FromHex("#303030"),
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            Xamarin.Forms.StackLayout inputCell = new Xamarin.Forms.StackLayout {
                BackgroundColor = Color.White,
                Padding = new Thickness(5, 5, 5, 5)
            };

            for (int i = 0; i < InputCellsList.Count; i++) {
                // Inputs stack vertically in list order.
                inputCell.Children.Add(InputCellsList[i].GetInputLayout());
            }

            inputCellStackLayout.Children.Add(inputCell);

            mainLayout.Children.Add(scrollView);
            // The input area is only added when at least one input cell exists.
            if (InputCellsList.Count > 0) {
                mainLayout.Children.Add(inputCellStackLayout);
            }
            scrollView.Content = grid;

            // Replacing Content discards the previous tree, which is how the reload handlers
            // refresh the page.
            Content = mainLayout;
        }
        #endregion
        #region OnIOStatusReady
        /// <summary>
        /// Applies a single-device reply and ignores replies for any other device. IOList is
        /// indexed by IONumber - 1, so IO 3 reads IOList[2]. An IO number past the end of the list,
        /// or a row with no matching layout (FindIndex returns -1), throws inside the try and is
        /// treated as a mismatch.
        /// </summary>
        void OnIOStatusReady(CommsManager comms, IOStates ioStates) {

            App app = Xamarin.Forms.Application.Current as App;
            if (ioStates.DeviceId != app.AppSelectedDeviceId) {
                return;
            }

            // Throttle: the first reply starts the stopwatch; later replies less than 1000 ms
            // after the last processed one are dropped, and a processed reply restarts it from
            // zero.
            if (Stopwatch == null) {//instead of time
                Stopwatch = Stopwatch.StartNew();
            } else {
                if (Stopwatch.ElapsedMilliseconds < 1000) {
                    return;
                }
                Stopwatch.Stop();
                Stopwatch.Restart();
            }

            Boolean RefreshPermissionNeeded = false;
            for (int i = 0; i < ActivationsList.Count; i++) {
                // IO numbers are 1-based in the rows and 0-based in the reply list.
                int ioStateIdx = ActivationsList[i].IONumber - 1;
                try {
                    Activation activ = ActivationsList[i];
                    if (activ.IODirection == Activation.IODIRECTION_OUTPUT){
                        int id = ActivationButtonsList.FindIndex(x => x.ButtonId == activ.IONumber);
                        // The button's own on and off names are handed to the reply entry before
                        // its IOState is copied into the button and the background is recoloured.
                        ioStates.IOList[ioStateIdx].SetIOStateName(ActivationButtonsList[id].OnStateName, ActivationButtonsList[id].OffStateName);
                        ActivationButtonsList[id].IOStateText = ioStates.IOList[ioStateIdx].IOState;
                        ActivationButtonsList[id].UpdateBackgroundColour();
                    }else if (activ.IODirection == Activation.IODIRECTION_INPUT){
                        int id = InputCellsList.FindIndex(x => x.ButtonId == activ.IONumber);
                        ioStates.IOList[ioStateIdx].SetIOStateName(InputCellsList[id].OnStateName, InputCellsList[id].OffStateName);
                        InputCellsList[id].IOStateText = ioStates.IOList[ioStateIdx].IOState;
                        InputCellsList[id].UpdateBackgroundColour();
                        InputCellsList[id].UpdateGateStatusImage();
                        // Once true, the flag stays true for this page; only the constructor sets
                        // it to false.
                        if (InputCellsList[id].IOName.Equals("Gate Status")){
                            DeviceHasGateStatus = true;
                        }
                    }
                } catch (Exception e) {//IO numbers do not match, request refresh permission
                    RefreshPermissionNeeded = true;
                }
            }
            // Shows the alert at most once per showing. It is not awaited, so the rest of the
            // handler carries on while it is open.
            if (!IOMatchingErrorTriggered & RefreshPermissionNeeded) {
				IOMatchingErrorTriggered = true; 
                DisplayAlert("Note", "IO Statuses don't match, please refresh your permissions", "OK");
            }
            // A permission version that differs from the stored one triggers a config request for
            // this device, unless CommsManager reports a config request already running.
            if (CurrentDevice != null && CurrentDevice.RefreshPermissionVersion != ioStates.RefreshPermissionVersion 
                                      && !CommsManager.GetRequestingConfigFlag()){
                app.commsManager.RequestDeviceSpecificConfigsFromServer(CurrentDevice.DeviceId);
            }
        }
        #endregion
        #region OnChildLockSwitchChanged
        /// <summary>
        /// Reloads the lists and rebuilds the view. The reload is queued on the main thread before
        /// the rebuild, so the rebuild places the freshly loaded layouts.
        /// </summary>
        void OnChildLockSwitchChanged(SettingsPage page){
            App app = Xamarin.Forms.Application.Current as App;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                GetActivationsFromDb(app.AppSelectedDeviceId);
            });
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                UpdateActivationsUI();
            });
        }
        #endregion
        #region OnIOStatusReadyFavourites
        /// <summary>
        /// Applies a favourites reply, which holds one IOStates per device. Each activation finds
        /// its device's entry, then its IO by IONumber rather than by index, then its button or
        /// cell by IO number and device id, because different devices can use the same IO numbers.
        /// Activations whose device or IO is missing from the reply keep their current display.
        /// </summary>
        void OnIOStatusReadyFavourites(CommsManager comms, IOStatesFavouritesPage iOStates) {

            App app = Xamarin.Forms.Application.Current as App;
            if (app.AppSelectedDeviceId != FAVOURITES_ID) {
                return;
            }

            if (Stopwatch == null) {//instead of time
                Stopwatch = Stopwatch.StartNew();
            } else {
                if (Stopwatch.ElapsedMilliseconds < 1000) {
                    return;
                }
                Stopwatch.Stop();
                Stopwatch.Restart();
            }

            Boolean RefreshPermissionNeeded = false;
            foreach (Activation activ in ActivationsList){
                // Null when the reply has no entry for this activation's device.
                IOStates deviceIOState = iOStates.IOFav.Find(x => x.DeviceId == activ.FK_DeviceId);

                // Any favourite whose device's stored permission version differs from the reported
                // one triggers a single full config request after the loop. A device the reply
                // leaves out, or one no longer stored, has no version to compare.
                if (DeviceListFavouritesPage.Count >= 1 && deviceIOState != null){
                    Device favouriteDevice = DeviceListFavouritesPage.Find(x => x.DeviceId == activ.FK_DeviceId);
                    if (favouriteDevice != null && favouriteDevice.RefreshPermissionVersion != deviceIOState.RefreshPermissionVersion){
                        RefreshPermissionNeeded = true;
                    }                        
                }
                // Null when the device entry is missing or has no IO with this number.
                IOStates.IO io = deviceIOState?.IOList.Find(x => x.IONumber == activ.IONumber); 
                if (deviceIOState != null && io != null){
                if (activ.IODirection == Activation.IODIRECTION_OUTPUT){
                        // Both keys are needed: IO 1 on device 4 and IO 1 on device 7 are separate
                        // buttons.
                        int id = ActivationButtonsList.FindIndex(x => (x.ButtonId == activ.IONumber && x.DeviceId == activ.FK_DeviceId));
                        io.SetIOStateName(ActivationButtonsList[id].OnStateName, ActivationButtonsList[id].OffStateName);
                        ActivationButtonsList[id].IOStateText = io.IOState;
                        ActivationButtonsList[id].UpdateBackgroundColour();
                    }else if (activ.IODirection == Activation.IODIRECTION_INPUT){
                        // Inputs are matched on the same two keys as outputs.
                        int id = InputCellsList.FindIndex(x => (x.ButtonId == activ.IONumber && x.DeviceId == activ.FK_DeviceId));
                        io.SetIOStateName(InputCellsList[id].OnStateName, InputCellsList[id].OffStateName);
                        InputCellsList[id].IOStateText = io.IOState;
                        InputCellsList[id].UpdateBackgroundColour();
                        InputCellsList[id].UpdateGateStatusImage();
                    }
                }
            }

            // One request for all configs covers every mismatched device found in the loop, unless
            // CommsManager reports a config request already running.
            if (RefreshPermissionNeeded && !CommsManager.GetRequestingConfigFlag()){
                app.commsManager.RequestConfigsFromServer();
            }
        }
        #endregion
        #region Button Events
        /// <summary>
        /// Raised by the comms manager when the activation table changes. The reload runs on the
        /// raising thread, and only the view rebuild is posted to the main thread.
        /// </summary>
        public void OnActivationDbTableChanged(object source, EventArgs e){
            App app = Xamarin.Forms.Application.Current as App;
            GetActivationsFromDb(app.AppSelectedDeviceId);
            DbManager.GetIOStatus(app.AppSelectedDeviceId);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                UpdateActivationsUI();
            });
            PageRequiresUpdating = true;
        }

        public void OnActivationSent(object source, EventArgs e) {
        }
        #endregion
        #region OnActivationClicked
        /// <summary>
        /// Static, so it reaches the page only through the static lists and timer. It finds the
        /// button by its element Id, then the output row with the same IO number and device,
        /// ignores a disabled button, and otherwise shows the busy indicator, disables the button,
        /// vibrates, sends the activation and switches polling to the quick interval.
        /// </summary>
        static void OnActivationClicked(object source, EventArgs e) {
            Button activatedButton;
            try {//Results in a null pointer exception when Double-Press is off.
                // When source is not an AbsoluteLayout, the as cast yields null, reading Children
                // throws, and the catch falls back to treating source as the Button itself.
                activatedButton = (source as AbsoluteLayout).Children[0] as Button;
            }catch (Exception) {
              activatedButton = source as Button;

            }
            var vibrator = CrossVibrate.Current;
            // Element Id is unique per element, so this finds exactly the layout that owns the
            // tapped button.
            int selectedActivationButtonIndex = ActivationButtonsList.FindIndex(a => a.GetButton().Id == activatedButton.Id);
            // The same IO number can exist as an input and on other devices, so the row is matched
            // on number, output direction and device.
            int selectedActivationIndex = ActivationsList.FindIndex(a => a.IONumber == ActivationButtonsList[selectedActivationButtonIndex].ButtonId && a.IODirection == Activation.IODIRECTION_OUTPUT && a.FK_DeviceId == ActivationButtonsList[selectedActivationButtonIndex].DeviceId );
            // A disabled button is ignored; the lines below disable the button before sending, so
            // a second tap during that time is ignored.
            if (!ActivationButtonsList[selectedActivationButtonIndex].ButtonIsEnabled) {
                return;
            }

            ActivationButtonsList[selectedActivationButtonIndex].ActivityIndicatorRunning = true;
            ActivationButtonsList[selectedActivationButtonIndex].ButtonIsEnabled = false;

            // 1,000,000 ticks of 100 ns each is a 100 ms vibration.
            vibrator.Vibration(TimeSpan.FromTicks(1000000));

            ((Application.Current as App).commsManager).SendButtonParametersToServer(ActivationsList[selectedActivationIndex], ActivationButtonsList[selectedActivationButtonIndex]);
            // Starts a quick window: 2-second polling with the counter at 0;
            // OnIOStatusTimerElapsed ends the window and restores the normal or idle interval.
            IOStateRequestTimer.WaitTime = QuickIOStatusRequestInterval;
            IsIoTimerQuickRequest = true;
            IoTimerQuickRequestElapsedTime = 0;
        }
        #endregion
        #region OnHttpReplyReceived
        void OnHttpReplyReceived(object source, EventArgs e){
		}
        #endregion
        #region Change Settings
        /// <summary>
        /// Shows a colour sheet and maps the chosen name to a hex string. Inputs get an extra Black
        /// option. Cancel, dismissal or any unlisted result falls to the default case and returns
        /// originalColour, so the stored colour is kept.
        /// </summary>
        async Task<string> ChangeButtonColour(string title, string originalColour, int IODirection) {
            string buttonColour = null;
            string result;
            if (IODirection == Activation.IODIRECTION_OUTPUT){
                result = await DisplayActionSheet(title, "Cancel", null, "Green", "Red", "Blue", "Grey", "Orange", "Lime", "Pink", "Light Green", "Light Red");
            }else{
                result = await DisplayActionSheet(title, "Cancel", null, "Green", "Red", "Blue", "Grey", "Orange", "Lime", "Pink", "Light Green", "Light Red", "Black");
            }            
            switch (result) {
                case "Green":
                    buttonColour = "#FF228B22";
                    break;
                case "Red":
                    buttonColour = "#ff0000";
                    break;
                case "Blue":
                    buttonColour = "#FF6495ED";
                    break;
                case "Grey":
                    buttonColour = "#FFD3D3D3";
                    break;
                case "Orange":
                    buttonColour = "#ffa500";
                    break;
                case "Lime":
                    buttonColour = "#FF9ACD32";
                    break;
                case "Pink":
                    buttonColour = "#ffb2b2";
                    break;
                case "Light Green":
                    buttonColour = "#b2ffb2";
                    break;
                case "Light Red":
                    buttonColour = "ff6666";
                    break;
                case "Black":
                buttonColour = "#000000";
                break;
                default:
                    buttonColour = originalColour;
                    break;
            }
            return buttonColour;
        }

        /// <summary>
        /// Shows the icon sheet and maps the chosen label to an image file name. Cancel, dismissal
        /// or an unlisted label returns null, and every caller then leaves the icon unchanged.
        /// </summary>
        async Task<string> ChangeIcon() {
            string selectedIcon = null;
            string result = await DisplayActionSheet("Icon", "Cancel", null, "Aircon", "Alarm House", "Barrier", "Bell House", "Borehole", "Door", "Electric Fence", "Fan", "Garage", "Gate Keep Open", "Gate Lock", "Gate Open", "Gate Pedestrian", "Gate Small", "General Input", "General Output", "Geyser", "High Voltage", "Light", "Lock", "Network", "Police", "Pool", "Power", "Pump", "Pump 2", "Siren", "Sprinkler", "Switch", "Tank", "Valve");
            switch (result) {
                case "Aircon":
                    selectedIcon = "aircon.png";
                    break;
                case "Network":
                    selectedIcon = "network.png";
                    break;
                case "Borehole":
                    selectedIcon = "borehole.png";
                    break;
                case "Pool":
                    selectedIcon = "pool.png";
                    break;
                case "Pump 2":
                    selectedIcon = "pump_two.png";
                    break;
                case "Switch":
                    selectedIcon = "_switch.png";
                    break;
                case "Tank":
                    selectedIcon = "tank.png";
                    break;
                case "Alarm House":
                    selectedIcon = "alarm_house.png";
                    break;
                case "Barrier":
                    selectedIcon = "barrier.png";
                    break;
                case "Bell House":
                    selectedIcon = "bell_house.png";
                    break;
                case "Door":
                    selectedIcon = "door.png";
                    break;
                case "Electric Fence":
                    selectedIcon = "electric_fence.png";
                    break;
                case "Fan":
                    selectedIcon = "fan.png";
                    break;
                case "Garage":
                    selectedIcon = "garage.png";
                    break;
                case "Gate Keep Open":
                    selectedIcon = "gate_keep_open.png";
                    break;
                case "Gate Lock":
                    selectedIcon = "gate_lock.png";
                    break;
                case "Gate Open":
                    selectedIcon = "gate_open.png";
                    break;
                case "Gate Pedestrian":
                    selectedIcon = "gate_ped.png";
                    break;
                case "Gate Small":
                    selectedIcon = "gate_small.png";
                    break;
              case "General Input":
                    selectedIcon = "input_activation.png";
                    break;
                case "General Output":
                    selectedIcon = "output_activation.png";
                    break;
                case "Geyser":
                    selectedIcon = "geyser.png";
                    break;
                case "High Voltage":
                    selectedIcon = "high_voltage.png";
                    break;
                case "Intruder":
                    selectedIcon = "intruder.png";
                    break;
                case "Light":
                    selectedIcon = "light.png";
                    break;
                case "Lock":
                    selectedIcon = "lock.png";
                    break;
                case "Police":
                    selectedIcon = "police.png";
                    break;
                case "Power":
                    selectedIcon = "power.png";
                    break;
                case "Pump":
                    selectedIcon = "pump.png";
                    break;
                case "Siren":
                    selectedIcon = "siren.png";
                    break;
                case "Sprinkler":
                    selectedIcon = "sprinkler.png";
                    break;
                case "Valve":
                    selectedIcon = "valve.png";
                    break;
                default:
                    break;
            }
            return selectedIcon;
        }
        /// <summary>
        /// Long press on an input cell. It vibrates for 80 ms (800,000 ticks), finds the cell by
        /// its layout Id and the input row by IO number, direction and device, then offers removal
        /// from favourites on the favourites view or adding to favourites elsewhere, plus renaming,
        /// colours and icon. Each change goes to the row, the cell and the database together.
        /// </summary>
        async void HandleInputPressed(object source, TapEventArgs e) {

            Plugin.Vibrate.CrossVibrate.Current.Vibration(TimeSpan.FromTicks(800000));
            StackLayout inputLayout = null;
            try {
                inputLayout = source as StackLayout;
            } catch (Exception ex) {
                }
            // Element Id identifies the exact layout that was pressed, even when several devices
            // use the same IO number.
            int selectedInputCellIndex = InputCellsList.FindIndex(x => x.GetInputLayout().Id == inputLayout.Id);
            int selectedInputIndex = ActivationsList.FindIndex(x => (x.IONumber == InputCellsList[selectedInputCellIndex].ButtonId && x.IODirection == Activation.IODIRECTION_INPUT && x.FK_DeviceId == InputCellsList[selectedInputCellIndex].DeviceId));
            App app = Xamarin.Forms.Application.Current as App;
            string onStateColour;
            string offStateColour;
            if (app.AppSelectedDeviceId == FAVOURITES_ID) {
                string selectedChoice = await DisplayActionSheet("Input Actions", "Cancel", null, "Remove From Favourites", "Name", "Colour", "Icon");
                switch (selectedChoice) {
                    case "Remove From Favourites":
                        // Setting the flag off and saving removes the row from the next favourites
                        // load.
                        ActivationsList[selectedInputIndex].FavouritesFlag = Activation.OFF;
                        DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        // The list is reloaded and the view rebuilt so the removed input
                        // disappears at once; adding a favourite in the other branch needs no
                        // rebuild because the input stays on screen.
                        GetActivationsFromDb(app.AppSelectedDeviceId);
                        UpdateActivationsUI();
                        DependencyService.Get<IToastMessage>().ShortAlert("Input removed from favourites");
                        break;
                    case "Name":
                        // Short pause between the closing action sheet and the name prompt.
                        await Task.Delay(100);
                        PromptResult nameResult = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                            Title = "Enter button name",
                            InputType = InputType.Name,
                            CancelText = "Cancel",
                            OkText = "Ok",
                            Placeholder = "Name"
                        });
                        // A cancelled prompt leaves both the cell and the stored name unchanged.
                        if (nameResult.Ok) {
                            InputCellsList[selectedInputCellIndex].IOName = nameResult.Text;
                            ActivationsList[selectedInputIndex].IOCustomName = nameResult.Text;
                            DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        }
                        break;
                    case "Colour":
                        await Task.Delay(100);
                        // The current colours are the defaults, so cancelling either sheet keeps
                        // that colour.
                        onStateColour = ActivationsList[selectedInputIndex].CustomOnStateColour;
                        offStateColour = ActivationsList[selectedInputIndex].CustomOffStateColour;

                        // The two sheets run one after the other, titled with the state names; for
                        // example an OnStateName of "On" gives "On Colour".
                        onStateColour = await ChangeButtonColour(ActivationsList[selectedInputIndex].OnStateName + " Colour", onStateColour, Activation.IODIRECTION_INPUT);
                        ActivationsList[selectedInputIndex].CustomOnStateColour = onStateColour;
                        offStateColour = await ChangeButtonColour(ActivationsList[selectedInputIndex].OffStateName + " Colour", offStateColour, Activation.IODIRECTION_INPUT);
                        ActivationsList[selectedInputIndex].CustomOffStateColour = offStateColour;
                        DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        InputCellsList[selectedInputCellIndex].OnStateColour = onStateColour;
                        InputCellsList[selectedInputCellIndex].OffStateColour = offStateColour;
                        InputCellsList[selectedInputCellIndex].UpdateBackgroundColour();
						if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS){	// Work around Xamarin bug
							DbManager.GetIOStatus(app.AppSelectedDeviceId);
							UpdateActivationsUI();
						}
                        break;
                    case "Icon":
                        string selectedIcon = await ChangeIcon();
                        if (selectedIcon != null) {
                            ActivationsList[selectedInputIndex].ImageCustomSource = selectedIcon;
                            InputCellsList[selectedInputCellIndex].SetImageSource(selectedIcon);
                            DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        }
                        break;
                    default:
                        break;
                }
            } else {
                string selectedChoice = await DisplayActionSheet("Input Actions", "Cancel", null, "Add To Favourites","Name", "Colour", "Icon");
                switch (selectedChoice) {
                    case "Add To Favourites":
                        // Saving the flag is enough here; the favourites view picks the row up on
                        // its next load.
                        ActivationsList[selectedInputIndex].FavouritesFlag = Activation.ON;
                        DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        DependencyService.Get<IToastMessage>().ShortAlert("Input added to favourites");
                        break;
                    case "Name":
                        await Task.Delay(100);
                        PromptResult nameResult = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                            Title = "Enter button name",
                            InputType = InputType.Name,
                            CancelText = "Cancel",
                            OkText = "Ok",
                            Placeholder = "Name"
                        });
                        if (nameResult.Ok) {
                            InputCellsList[selectedInputCellIndex].IOName = nameResult.Text;
                            ActivationsList[selectedInputIndex].IOCustomName = nameResult.Text;
                            DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        }
                        break;
                    case "Colour":
                        await Task.Delay(100);
                        //First Switch them around because of prev. mistake
                        offStateColour = ActivationsList[selectedInputIndex].CustomOnStateColour;
                        onStateColour = ActivationsList[selectedInputIndex].CustomOffStateColour;

                        offStateColour = await ChangeButtonColour(ActivationsList[selectedInputIndex].OnStateName + " Colour", offStateColour, Activation.IODIRECTION_INPUT);
                        ActivationsList[selectedInputIndex].CustomOnStateColour = offStateColour;
                        onStateColour = await ChangeButtonColour(ActivationsList[selectedInputIndex].OffStateName + " Colour", onStateColour, Activation.IODIRECTION_INPUT);
                        ActivationsList[selectedInputIndex].CustomOffStateColour = onStateColour;
                        DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        InputCellsList[selectedInputCellIndex].OnStateColour = offStateColour;
                        InputCellsList[selectedInputCellIndex].OffStateColour = onStateColour;
                        InputCellsList[selectedInputCellIndex].UpdateBackgroundColour();
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS){	// Work around Xamarin bug
							DbManager.GetIOStatus(app.AppSelectedDeviceId);
							UpdateActivationsUI();
                        }
                        break;
                    case "Icon":
                        // Same as the favourites branch: a null result leaves the icon untouched.
                        string selectedIcon = await ChangeIcon();
                        if (selectedIcon != null) {
                            ActivationsList[selectedInputIndex].ImageCustomSource = selectedIcon;
                            InputCellsList[selectedInputCellIndex].SetImageSource(selectedIcon);
                            DbManager.UpdateActivation(ActivationsList[selectedInputIndex]);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion
        #region Button Long Pressed
        /// <summary>
        /// Long press on an output button. It locates the button and its output row the same way as
        /// OnActivationClicked, then offers the same sheet as inputs; a new name goes to the
        /// layout's ButtonCustomName rather than to an IOName.
        /// </summary>
        async void HandleOutputLongPressed(object source, LongPressEventArgs e) {
            Button activatedButton;
            try {//Results in a null pointer exception when Double-Press is off.
                // Same fallback as in OnActivationClicked: a source that is not an AbsoluteLayout
                // throws on Children and is treated as the Button itself.
                activatedButton = (source as AbsoluteLayout).Children[0] as Button;
            } catch (Exception ex) {
                activatedButton = source as Button;
            }
            int selectedActivationButtonIndex = ActivationButtonsList.FindIndex(x => x.GetButton().Id == activatedButton.Id);
            // Matched on IO number, output direction and device, as in OnActivationClicked.
            int selectedActivationIndex = ActivationsList.FindIndex(x => (x.IONumber == ActivationButtonsList[selectedActivationButtonIndex].ButtonId && x.IODirection == Activation.IODIRECTION_OUTPUT && x.FK_DeviceId == ActivationButtonsList[selectedActivationButtonIndex].DeviceId));
            App app = Xamarin.Forms.Application.Current as App;
            string onStateColour;
            string offStateColour;
            if (app.AppSelectedDeviceId == FAVOURITES_ID) {
                string selectedChoice = await DisplayActionSheet("Button Actions", "Cancel", null, "Remove From Favourites", "Name", "Colour", "Icon");
                switch (selectedChoice) {
                    case "Remove From Favourites":
                        ActivationsList[selectedActivationIndex].FavouritesFlag = Activation.OFF;
                        DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        // Reload and rebuild so the removed button leaves the grid at once.
                        GetActivationsFromDb(app.AppSelectedDeviceId);
                        UpdateActivationsUI();
                        DependencyService.Get<IToastMessage>().ShortAlert("Button removed from favourites");
                        break;
                    case "Name":
                        await Task.Delay(100);
                        PromptResult nameResult = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                            Title = "Enter button name",
                            InputType = InputType.Name,
                            CancelText = "Cancel",
                            OkText = "Ok",
                            Placeholder = "Name"
                        });
                        if (nameResult.Ok) {
                            // The layout shows the custom name, and the row keeps it in
                            // IOCustomName for the next load.
                            ActivationButtonsList[selectedActivationButtonIndex].ButtonCustomName = nameResult.Text;
                            ActivationsList[selectedActivationIndex].IOCustomName = nameResult.Text;
                            DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        }
                        break;
                    case "Colour":
                        await Task.Delay(100);
                        // The current colours are the defaults, so cancelling a sheet keeps that
                        // colour.
                        onStateColour = ActivationsList[selectedActivationIndex].CustomOnStateColour;
                        offStateColour = ActivationsList[selectedActivationIndex].CustomOffStateColour;

                        onStateColour = await ChangeButtonColour(ActivationsList[selectedActivationIndex].OnStateName + " Colour", onStateColour, Activation.IODIRECTION_OUTPUT);
                        ActivationsList[selectedActivationIndex].CustomOnStateColour = onStateColour;
                        offStateColour = await ChangeButtonColour(ActivationsList[selectedActivationIndex].OffStateName + " Colour", offStateColour, Activation.IODIRECTION_OUTPUT);
                        ActivationsList[selectedActivationIndex].CustomOffStateColour = offStateColour;
                        DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        ActivationButtonsList[selectedActivationButtonIndex].OnStateColour = onStateColour;
                        ActivationButtonsList[selectedActivationButtonIndex].OffStateColour = offStateColour;
                        ActivationButtonsList[selectedActivationButtonIndex].UpdateBackgroundColour();
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS){  // Work around Xamarin bug
                            DbManager.GetIOStatus(app.AppSelectedDeviceId);
                            UpdateActivationsUI();
                        }
                        break;
                    case "Icon":
                        string selectedIcon = await ChangeIcon();
                        if (selectedIcon != null) {
                            ActivationsList[selectedActivationIndex].ImageCustomSource = selectedIcon;
                            ActivationButtonsList[selectedActivationButtonIndex].SetImageSource(selectedIcon);
                            DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        }
                        break;
                    default:
                        break;
                }
            } else {
                string selectedChoice = await DisplayActionSheet("Button Actions", "Cancel", null, "Add To Favourites","Name", "Colour", "Icon");
                switch (selectedChoice) {
                    case "Add To Favourites":
                        // Only the flag is saved; the button stays where it is on this view.
                        ActivationsList[selectedActivationIndex].FavouritesFlag = Activation.ON;
                        DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        DependencyService.Get<IToastMessage>().ShortAlert("Button added to favourites");
                        break;
                    case "Name":
                        await Task.Delay(100);
                        PromptResult nameResult = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                            Title = "Enter button name",
                            InputType = InputType.Name,
                            CancelText = "Cancel",
                            OkText = "Ok",
                            Placeholder = "Name"
                        });
                        if (nameResult.Ok) {
                            ActivationButtonsList[selectedActivationButtonIndex].ButtonCustomName = nameResult.Text;
                            ActivationsList[selectedActivationIndex].IOCustomName = nameResult.Text;
                            DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        }
                        break;
                    case "Colour":
                        await Task.Delay(100);
                        //First Switch them around because of prev. mistake
                        offStateColour = ActivationsList[selectedActivationIndex].CustomOnStateColour;
                        onStateColour = ActivationsList[selectedActivationIndex].CustomOffStateColour;

                        offStateColour = await ChangeButtonColour(ActivationsList[selectedActivationIndex].OnStateName + " Colour", offStateColour, Activation.IODIRECTION_OUTPUT);
                        ActivationsList[selectedActivationIndex].CustomOnStateColour = offStateColour;
                        onStateColour = await ChangeButtonColour(ActivationsList[selectedActivationIndex].OffStateName + " Colour", onStateColour, Activation.IODIRECTION_OUTPUT);
                        ActivationsList[selectedActivationIndex].CustomOffStateColour = onStateColour;
                        DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        ActivationButtonsList[selectedActivationButtonIndex].OnStateColour = offStateColour;
                        ActivationButtonsList[selectedActivationButtonIndex].OffStateColour = onStateColour;
                        ActivationButtonsList[selectedActivationButtonIndex].UpdateBackgroundColour();
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS){  // Work around Xamarin bug
                            DbManager.GetIOStatus(app.AppSelectedDeviceId);
                            UpdateActivationsUI();
                        }
                        break;
                    case "Icon":
                        // A null result from a cancelled sheet leaves the icon and the stored row
                        // unchanged.
                        string selectedIcon = await ChangeIcon();
                        if (selectedIcon != null) {
                        ActivationsList[selectedActivationIndex].ImageCustomSource = selectedIcon;
                        ActivationButtonsList[selectedActivationButtonIndex].SetImageSource(selectedIcon);
                        DbManager.UpdateActivation(ActivationsList[selectedActivationIndex]);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion
    }
}
