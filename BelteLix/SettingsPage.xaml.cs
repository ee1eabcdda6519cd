/*
 * Runs a settings screen whose values live on the App object and, for text to speech, on the
 * selected device's record in the local database. The constructor adjusts the table sections for
 * the platform and adds a server selection cell in developer mode. OnAppearing loads current
 * values into the switches and keeps copies in the Previous fields. OnDisappearing compares the
 * switches with those copies and writes back what changed, though double press and child lock are
 * written on every close. Tap and toggle handlers collect a child lock PIN, unlock developer mode
 * after repeated taps, and change the server choice.
 */
using System;
using System.Collections.Generic;
using BelteLix.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using BelteLix.Persistence;
using Device = Xamarin.Forms.Device;

namespace BelteLix
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsPage : ContentPage
	{
		/// <summary>
		/// These copies are taken in OnAppearing. OnDisappearing compares each one with its switch
		/// to decide what to save, and ChildLockSwitch_Toggled uses the child lock copy to undo a
		/// rejected PIN.
		/// </summary>
		bool PreviousNotificationState;
		bool PreviousAllowIOState;
		bool PreviousAllowDeviceNameTextToSpeechState;
		bool PreviousAllowMessageTextToSpeechState;
		bool PreviousEnableDoublePressActivationState;
		bool PreviousEnableChildLockState;
		/// <summary>
		/// These switches are built in code so AddTextToSpeechToUI can put them into cells while
		/// the lifecycle methods read and set their state.
		/// </summary>
		Switch QAServerSwitch;
		Switch DeviceNameTextToSpeechSwitch;
		Switch NotificationMessageTextToSpeechSwitch;
		/// <summary>
		/// Counts taps on the notifications cell toward the developer mode prompt. OnAppearing
		/// resets it, so all the taps must happen within one visit to the page.
		/// </summary>
		int ViewCellTapCount;
		DatabaseManager dbManager;
		public SettingsPage()
		{
			InitializeComponent();
			BindingContext = this;

			App app = Xamarin.Forms.Application.Current as App;

			dbManager = new DatabaseManager();

			QAServerSwitch = new Switch {
				HorizontalOptions = LayoutOptions.End
			};
			DeviceNameTextToSpeechSwitch = new Switch {
				HorizontalOptions = LayoutOptions.End
			};
			NotificationMessageTextToSpeechSwitch = new Switch {
				HorizontalOptions = LayoutOptions.End
			};

			// Android gets the notification tone and text to speech cells. iOS drops the whole
			// device section and the first cell of the general section. On any other platform the
			// XAML layout stays unchanged.
			if (Device.RuntimePlatform == "Android") {
				AddDeviceSpecificComponentsToUIAndroid ();
			} else if (Device.RuntimePlatform == "iOS") {
				tableRoot.Remove (DeviceSpecificSettingsSection);
				SettingsTableSection.RemoveAt (0);
			}

			// Developer mode is kept on App, so every new settings page shows the server cell once
			// it has been unlocked.
			if (app.AppDeveloperMode == true) {
				AddDeveloperOptionsToUI ();
			}
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			App app = Application.Current as App;
			// The switch shows the inverse of the setting: with notifications allowed it is off.
			// OnDisappearing applies the same negation. For example, the setting is true so the
			// switch shows false; turning it on gives !true = false, which differs from the copy
			// and triggers a server update.
			AllowNotificationsSwitch.IsToggled = !app.AppSettingsAllowNotifications;
			PreviousEnableDoublePressActivationState = app.AppEnableDoublePress;
			PreviousNotificationState = app.AppSettingsAllowNotifications;
			PreviousAllowIOState = app.AppSettingsRealTimeIOs;
			PreviousEnableChildLockState = app.AppChildLockEnabled;
			ChildLockSwitch.IsToggled = app.AppChildLockEnabled;
			// The handler is attached only after IsToggled is set, so loading the stored value
			// does not open the PIN prompt. OnDisappearing detaches it so repeated visits don't
			// stack handlers.
			ChildLockSwitch.Toggled += ChildLockSwitch_Toggled;
			DoublePressActivationSwitch.IsToggled = app.AppEnableDoublePress;
			QAServerSwitch.IsToggled = app.AppSettingsConnectToQA;
			// Removing the handler before adding it keeps exactly one subscription across repeated
			// appearances.
			QAServerSwitch.Toggled -= QAServerSwitch_OnChanged;
			QAServerSwitch.Toggled += QAServerSwitch_OnChanged;
			ViewCellTapCount = 0;
			// The text to speech flags live on the device record, not on App, and the first
			// returned device is used. With no devices, the switches and their copies keep
			// whatever values they held before.
			List<Classes.Device> devices = dbManager.GetDevices (-1, null, null, app.AppSelectedDeviceId);
			if (devices.Count > 0) {
				DeviceNameTextToSpeechSwitch.IsToggled = devices [0].DeviceNameTextToSpeechEnabled;
				PreviousAllowDeviceNameTextToSpeechState = devices [0].DeviceNameTextToSpeechEnabled;
				NotificationMessageTextToSpeechSwitch.IsToggled = devices [0].NotificationMessageTextToSpeechEnabled;
				PreviousAllowMessageTextToSpeechState = devices [0].NotificationMessageTextToSpeechEnabled;
			}

		}

		/// <summary>
		/// This runs as async void, so the page finishes disappearing without waiting for the
		/// server reply.
		/// </summary>
		protected async override void OnDisappearing ()
		{
			base.OnDisappearing ();
			App app = Application.Current as App;

			ChildLockSwitch.Toggled -= ChildLockSwitch_Toggled;
			// These two settings are stored on every close, whether or not they changed. They are
			// written before the server call below, so a page shown again before it returns loads
			// them.
			app.AppEnableDoublePress = DoublePressActivationSwitch.IsToggled;
			app.AppChildLockEnabled = ChildLockSwitch.IsToggled;
			// This message goes out when double press activation or the child lock changed.
			if (PreviousEnableDoublePressActivationState != DoublePressActivationSwitch.IsToggled || PreviousEnableChildLockState != ChildLockSwitch.IsToggled) {
				MessagingCenter.Send<SettingsPage>(this, "AppMessageCentreChildLockSwitchChanged");
			}

			// Each text to speech flag is saved only if it changed. Each block reads the device
			// again before updating it.
			if (PreviousAllowDeviceNameTextToSpeechState != DeviceNameTextToSpeechSwitch.IsToggled) {
				List<Classes.Device> devices = dbManager.GetDevices (-1, null, null, app.AppSelectedDeviceId);
				if (devices.Count > 0) {
					devices [0].DeviceNameTextToSpeechEnabled = DeviceNameTextToSpeechSwitch.IsToggled;
					dbManager.UpdateDevice (devices [0]);
				}
			}
			if (PreviousAllowMessageTextToSpeechState != NotificationMessageTextToSpeechSwitch.IsToggled) {
				List<Classes.Device> devices = dbManager.GetDevices (-1, null, null, app.AppSelectedDeviceId);
				if (devices.Count > 0) {
					devices [0].NotificationMessageTextToSpeechEnabled = NotificationMessageTextToSpeechSwitch.IsToggled;
					dbManager.UpdateDevice (devices [0]);
				}
			}
			// The server is contacted only when the notification setting actually changed. On
			// failure the app settings go back to the values captured in OnAppearing (kept here, as
			// the page may appear again before the reply), but the switch keeps showing the user's
			// choice.
			if (PreviousNotificationState != !AllowNotificationsSwitch.IsToggled) {
				bool previousNotificationState = PreviousNotificationState;
				bool previousAllowIOState = PreviousAllowIOState;
				app.AppSettingsAllowNotifications = !AllowNotificationsSwitch.IsToggled;
				bool resultSendSettingServer = await app.commsManager.SendSettingsToServer ();
				if (resultSendSettingServer == false) {
					app.AppSettingsAllowNotifications = previousNotificationState;
					app.AppSettingsRealTimeIOs = previousAllowIOState;
				}
			}
		}

		void AddDeviceSpecificComponentsToUIAndroid ()
		{
			List<Classes.Device> devices = dbManager.GetDevices (-1, null, null, -1);
			int selectedDeviceId = (Application.Current as App).AppSelectedDeviceId;
			// The favourites id counts as no device. The cells are still added but disabled,
			// which keeps the section layout the same.
			if (devices.Count > 0 && selectedDeviceId != ActivationsPage.FAVOURITES_ID) {
				// The order of these calls sets the section order: the tone cell comes first, then
				// the two text to speech cells.
				AddCustomNotificationsToUI (true);
				AddTextToSpeechToUI (true);
			} else {
				AddCustomNotificationsToUI (false);
				AddTextToSpeechToUI (false);
			}
		}

		void CopyAllCustomNotificationsToFileSystem ()
		{
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Alarm.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Door.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Electric_Fence.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Fence_Alarm.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Gate.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Generator.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Inverter.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Irrigation.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Pump.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Solar_Panel.mp3");
			DependencyService.Get<IFileSystemAccess> ().CopyNotificationFile ("Water_Tank.mp3");
		}

		void RealTimeIOSwitch_OnChanged(object sender, ToggledEventArgs e)
		{
			// Depreciated

		}

		void AllowNotificationsSwitch_OnChanged(object sender, ToggledEventArgs e)
		{
			// Depreciated
		}

		/// <summary>
		/// Writes the QA flag straight to App on every toggle, with no separate save when the page
		/// closes.
		/// </summary>
		async void QAServerSwitch_OnChanged(object sender, ToggledEventArgs e)
		{
			App app = Application.Current as App;
			app.AppSettingsConnectToQA = QAServerSwitch.IsToggled;

		}

		/// <summary>
		/// This is a hidden path into developer mode. The count must exceed 8, so the ninth tap
		/// opens a numeric password prompt. The count resets before the prompt, so a cancelled or
		/// wrong entry needs nine more taps. Once developer mode is on, the method returns at once.
		/// </summary>
		async void AllowNotificationsViewCell_Tapped (object sender, EventArgs e)
		{
			App app = Application.Current as App;
			if (app.AppDeveloperMode == true) {
				return;
			}
			ViewCellTapCount++;
			if (ViewCellTapCount > 8) {
				ViewCellTapCount = 0;
				PromptResult enterSecurityCodeInput = await UserDialogs.Instance.PromptAsync (new PromptConfig {
					Title = "Enter Security Code",
					InputType = InputType.NumericPassword,
					CancelText = "Cancel",
					OkText = "Ok",
					Placeholder = "Code"
				});
				if (enterSecurityCodeInput.Ok) {
					// The entry must match a fixed code exactly. On success the server cell is
					// added to the open page immediately, and developer mode stays on through App.
					if (enterSecurityCodeInput.Text.Equals ("2580")) {
						app.AppDeveloperMode = true;
						AddDeveloperOptionsToUI ();
						DependencyService.Get<IToastMessage> ().ShortAlert ("\"With great power comes great responsibility\"");
					} else {
						DependencyService.Get<IToastMessage> ().ShortAlert ("Incorrect code");
					}
				}
			}
		}

		async void ServerSelectionViewCell_Tapped (object sender, EventArgs e)
		{
			// The sender's layout is the one built in AddDeveloperOptionsToUI. Child 0 is the
			// title stack and child 1 is the label showing the current server, which is updated
			// here.
			Label SelectedServerLabel = (((sender as ViewCell).View as StackLayout).Children [1] as Label);
			App app = Application.Current as App;

			string[] Choices = new String[3];
			Choices [0] = "SA Server";
			Choices [1] = "Aus Server";
			Choices [2] = "QA Server";
			var SelectedServer = await DisplayActionSheet("Servers", "Cancel", null, Choices);
			// DisplayActionSheet returns the cancel text or null when dismissed. Only the three
			// listed names are stored, so dismissing leaves the setting and the label unchanged.
			if (SelectedServer == "SA Server" || SelectedServer == "Aus Server" || SelectedServer == "QA Server") {
				app.AppServerSelection = SelectedServer;
				SelectedServerLabel.Text = SelectedServer;
			}
		}

		/// <summary>
		/// Adds a single tappable cell that opens the tone picker. Passing false leaves the cell
		/// visible in the section but disabled.
		/// </summary>
		void AddCustomNotificationsToUI (bool isViewCellEnabled)
		{
			Label CustomOutputSoundLabel = new Label {
				Text = "Notification Tone",
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				TextColor = Color.Black
			};
			Label CustomOutputSoundDescLabel = new Label {
				Text = "Set custom incoming notification tone",
				FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
				TextColor = Color.Gray
			};
			StackLayout CustomOutputSoundStackLayout = new StackLayout {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			StackLayout CustomOutputSoundOverallStackLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (5, 5, 0, 5)
			};
			CustomOutputSoundStackLayout.Children.Add (CustomOutputSoundLabel);
			CustomOutputSoundStackLayout.Children.Add (CustomOutputSoundDescLabel);
			CustomOutputSoundOverallStackLayout.Children.Add (CustomOutputSoundStackLayout);

			if (Device.RuntimePlatform == "Android") {
				ViewCell CustomOutputSoundViewCell = new ViewCell {
					View = CustomOutputSoundOverallStackLayout
				};
				CustomOutputSoundViewCell.Tapped += CustomNotificationViewCell_Tapped;
				DeviceSpecificSettingsSection.Add (CustomOutputSoundViewCell);
				CustomOutputSoundViewCell.IsEnabled = isViewCellEnabled;
			}

		}

		/// <summary>
		/// Puts the page's two text to speech switch fields into their own cells, so OnAppearing
		/// and OnDisappearing work on the same instances the user sees. Each switch sits to the
		/// right of a title and description stack.
		/// </summary>
		void AddTextToSpeechToUI (bool isViewCellEnabled)
		{
			Label DeviceNameTextToSpeechLabel = new Label {
				Text = "Device Name Text to Speech",
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				TextColor = Color.Black
			};
			Label MessageTextToSpeechLabel = new Label {
				Text = "Message Text to Speech",
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				TextColor = Color.Black
			};
			Label DeviceNameTextToSpeechDescLabel = new Label {
				Text = "Read out incoming notification Device Name",
				FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
				TextColor = Color.Gray
			};
			Label MessageTextToSpeechDescLabel = new Label {
				Text = "Read out incoming notification Message",
				FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
				TextColor = Color.Gray
			};
			StackLayout DeviceNameTextToSpeechLabelStackLayout = new StackLayout {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			StackLayout MessageTextToSpeechLabelStackLayout = new StackLayout {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			StackLayout DeviceNameTextToSpeechOverallStackLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (5, 5, 0, 5)
			};
			StackLayout MessageTextToSpeechOverallStackLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (5, 5, 0, 5)
			};
			DeviceNameTextToSpeechLabelStackLayout.Children.Add (DeviceNameTextToSpeechLabel);
			DeviceNameTextToSpeechLabelStackLayout.Children.Add (DeviceNameTextToSpeechDescLabel);
			DeviceNameTextToSpeechOverallStackLayout.Children.Add (DeviceNameTextToSpeechLabelStackLayout);
			DeviceNameTextToSpeechOverallStackLayout.Children.Add (DeviceNameTextToSpeechSwitch);

			MessageTextToSpeechLabelStackLayout.Children.Add (MessageTextToSpeechLabel);
			MessageTextToSpeechLabelStackLayout.Children.Add (MessageTextToSpeechDescLabel);
			MessageTextToSpeechOverallStackLayout.Children.Add (MessageTextToSpeechLabelStackLayout);
			MessageTextToSpeechOverallStackLayout.Children.Add (NotificationMessageTextToSpeechSwitch);
			if (Device.RuntimePlatform == "Android") {
				ViewCell DeviceNameTextToSpeechViewCell = new ViewCell {
					View = DeviceNameTextToSpeechOverallStackLayout
				};
				DeviceSpecificSettingsSection.Add (DeviceNameTextToSpeechViewCell);
				// As with the tone cell, the enabled state is set after the cell has been added to
				// the section.
				DeviceNameTextToSpeechViewCell.IsEnabled = isViewCellEnabled;
				ViewCell MessageTextToSpeechViewCell = new ViewCell {
					View = MessageTextToSpeechOverallStackLayout
				};
				DeviceSpecificSettingsSection.Add (MessageTextToSpeechViewCell);
				MessageTextToSpeechViewCell.IsEnabled = isViewCellEnabled;
			}
		}

		/// <summary>
		/// Builds one cell that shows the current server name on its right.
		/// ServerSelectionViewCell_Tapped depends on that label being the second child of the
		/// horizontal layout, so keep this child order.
		/// </summary>
		void AddDeveloperOptionsToUI ()
		{
			//Developer Options Logic
			Label ServerSelectionTitleLabel = new Label {
				Text = "Server Selection",
				FontSize = Device.GetNamedSize (NamedSize.Medium, typeof(Label)),
				TextColor = Color.Black
			};
			Label ServerSelectionDescLabel = new Label {
				Text = "Servers by country",
				FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
				TextColor = Color.Gray
			};
			Label ServerSelectionOutputLabel = new Label {
				Text = (Application.Current as App).AppServerSelection,
				TextColor = Color.Gray,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				FontSize = Device.GetNamedSize (NamedSize.Medium, typeof(Label))
			};
			StackLayout ServerSelectionTitleStackLayout = new StackLayout {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			ServerSelectionTitleStackLayout.Children.Add (ServerSelectionTitleLabel);
			ServerSelectionTitleStackLayout.Children.Add (ServerSelectionDescLabel);
			StackLayout ServerSelectionCellStackLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (5, 5, 0, 5)
			};
			ServerSelectionCellStackLayout.Children.Add (ServerSelectionTitleStackLayout);
			ServerSelectionCellStackLayout.Children.Add (ServerSelectionOutputLabel);

			ViewCell SelectServerViewCell = new ViewCell {
				View = ServerSelectionCellStackLayout
			};
			SelectServerViewCell.Tapped += ServerSelectionViewCell_Tapped;

			// The cell is appended to the end of the general section. For any one page it is added
			// either in the constructor or after unlocking, but not both, because unlocking is
			// refused once developer mode is on.
			SettingsTableSection.Add (SelectServerViewCell);
		}
				
		void CustomNotificationViewCell_Tapped (object sender, EventArgs e)
		{
			ToneSelectionPage toneSelectionPage = new ToneSelectionPage ();
			// The push is not awaited. Leaving for the tone page runs OnDisappearing, which saves
			// changed settings, and coming back runs OnAppearing again.
			Navigation.PushAsync (toneSelectionPage);
		}

		void ChildLockViewCell_Tapped (object sender, EventArgs e)
		{
			// Depreciated
		}

		void DoublePressActivationViewCell_Tapped (object sender, EventArgs e)
		{
			// Depreciated
		}

		/// <summary>
		/// Only turning the lock on asks for a PIN; turning it off returns at once, and that change
		/// is saved when the page closes. The input must be exactly 4 characters. For example,
		/// "123" sets the switch back to its copy; if that copy is off, the reset fires this
		/// handler again, which returns at the first check.
		/// </summary>
		async void ChildLockSwitch_Toggled (object sender, ToggledEventArgs e)
		{
			App app = Application.Current as App;
			if (ChildLockSwitch.IsToggled == false) {
				return;
			}

			PromptResult pinInput = await UserDialogs.Instance.PromptAsync (new PromptConfig {
				Title = "Enter Pin Code",
				InputType = InputType.NumericPassword,
				CancelText = "Cancel",
				OkText = "Ok",
				Placeholder = "Enter 4 digit pin"
			});
			if (pinInput.Ok) {
				if (pinInput.Text.Length == 4) {
					// The PIN is stored at once, while the lock flag itself is written in
					// OnDisappearing.
					app.AppChildLockPin = pinInput.Text;
				} else {
					ChildLockSwitch.IsToggled = PreviousEnableChildLockState;
					DependencyService.Get<IToastMessage> ().ShortAlert ("Please enter 4 digit pin with no spaces");
				}

			} else {
				ChildLockSwitch.IsToggled = PreviousEnableChildLockState;
			}
		}
	}
}
