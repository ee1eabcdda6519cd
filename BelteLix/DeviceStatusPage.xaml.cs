/*
 * Shows the status of the app's selected device and refreshes it on request, using the comms
 * manager for requests, its events for replies and the local database for the values shown. The
 * constructor binds the page to itself, moves the manager event subscriptions from the previous
 * instance onto this one, and swaps the form for a message when the stored device is not an admin.
 * Button handlers request device info or airtime and show a busy state. The event handlers then
 * re-read the device row and copy its fields into StatusContainer, which is exposed through the
 * binding context.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BelteLix.Classes;

namespace BelteLix
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class DeviceStatusPage : ContentPage
	{
		private DatabaseManager DbManager = new DatabaseManager ();
		/// <summary>
		/// Stays 0 when no device row is found. In that case the full form stays visible but
		/// OnAppearing sends no request.
		/// </summary>
		private int isAdmin = 0;
		/// <summary>The newest page, the one attached to the managers' events.</summary>
		private static DeviceStatusPage SubscribedPage;

		public DeviceStatusContainer StatusContainer { get; }

		public DeviceStatusPage ()
		{
			InitializeComponent ();
			StatusContainer = new DeviceStatusContainer ();
			// Setting the page itself as the binding context lets bindings reach the container
			// through the StatusContainer property.
			BindingContext = this;
			App app = Application.Current as App;
			// Removing the page this one replaces before adding this one keeps a single page
			// subscribed to each event.
			if (SubscribedPage != null) {
				app.notificationManager.IOStatusNotificationReceived -= SubscribedPage.OnIOStatusNotificationReceived;
				app.notificationManager.AirtimeNotificationReceived -= SubscribedPage.OnAirtimeNotificationReceived;
				app.commsManager.DeviceStatusReady -= SubscribedPage.OnDeviceStatusReady;
			}
			SubscribedPage = this;
			app.notificationManager.IOStatusNotificationReceived += OnIOStatusNotificationReceived;
			app.notificationManager.AirtimeNotificationReceived += OnAirtimeNotificationReceived;
			app.commsManager.DeviceStatusReady += OnDeviceStatusReady;
			// Only the first returned row is used, here and in every handler below.
			List<Classes.Device> devices = DbManager.GetDevices(-1, null, null, app.AppSelectedDeviceId);
			if (devices.Count > 0) {
				isAdmin = devices [0].DeviceAdmin;
				if (isAdmin != 1) {
					// Disable all of the form controls.
					Label adminMessageLabel = new Label {
						Text = "You can only view device info if your access number is on an admin profile."
					};
					adminMessageLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
					adminMessageLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
					adminMessageLabel.FontSize = Xamarin.Forms.Device.GetNamedSize (NamedSize.Medium, typeof(Label));
					StackLayout adminMessageContainer = new StackLayout {
						Padding = 20
					};
					adminMessageContainer.Children.Add (adminMessageLabel);
					// Replacing the scroll view's content removes every status control from view,
					// not just disabling them.
					scrollView.Content = adminMessageContainer;
				}
			}
		}

		protected override async void OnAppearing ()
		{
			base.OnAppearing ();
			App app = Application.Current as App;
			// A non-admin device, or one with no stored row, never triggers an automatic request.
			if (isAdmin == 1) {
				await app.commsManager.RequestDeviceInfo (app.AppSelectedDeviceId);
			}
		}

		/// <summary>
		/// Restores the airtime controls so an airtime reply still pending when the page is left
		/// does not keep the button disabled and grey later.
		/// </summary>
		protected override void OnDisappearing ()
		{
			StatusContainer.AirtimeButtonIsEnabled = true;
			AirtimeRefreshImage.Source = ImageSource.FromFile ("refresh.png");
			AirtimeStringLabel.TextColor = Color.Default;
			AirtimeStringLabel.FontAttributes = FontAttributes.None;
		}

		private async void DeviceStatus_Button_Clicked (object sender, EventArgs e)
		{
			StatusContainer.DeviceStatusButtonIsEnabled = false;
			StatusContainer.DeviceStatusActIndicatorIsRunning = true;
			DeviceStatusRefreshImage.IsVisible = false;
			App app = Application.Current as App;
			// Only a failed request restores the controls here. After a successful one the button
			// stays disabled until OnDeviceStatusReady re-enables it for this device.
			if (!await app.commsManager.RequestDeviceInfo (app.AppSelectedDeviceId)) {
				StatusContainer.DeviceStatusButtonIsEnabled = true;
				StatusContainer.DeviceStatusActIndicatorIsRunning = false;
				DeviceStatusRefreshImage.IsVisible = true;
			}
		}

		private async void Airtime_Button_Clicked (object sender, EventArgs e)
		{
			// Don't allow refreshes if the button is disabled.
			if (!StatusContainer.AirtimeButtonIsEnabled) {
				return;
			}
			StatusContainer.AirtimeButtonIsEnabled = false;
			StatusContainer.AirtimeActIndicatorIsRunning = true;
			AirtimeRefreshImage.IsVisible = false;
			App app = Application.Current as App;
			// On success the button stays disabled and its icon grey until
			// OnAirtimeNotificationReceived or OnDisappearing re-enables it. A pending message is
			// written to the stored row so later reads show the waiting state.
			if (await app.commsManager.RequestAirtime (app.AppSelectedDeviceId)) {
				List<Classes.Device> devices = DbManager.GetDevices (-1, null, null, app.AppSelectedDeviceId);
				if (devices.Count > 0) {
					devices [0].DeviceAirtime = "New balance requested from device, waiting for response.";
					AirtimeStringLabel.TextColor = Color.ForestGreen;
					AirtimeStringLabel.FontAttributes = FontAttributes.Bold;
					DbManager.UpdateDevice (devices [0]);
					StatusContainer.AirtimeString = devices [0].DeviceAirtime;
				}
				AirtimeRefreshImage.Source = ImageSource.FromFile ("refreshgrey.png");
			} else {
				StatusContainer.AirtimeButtonIsEnabled = true;
			}
			AirtimeRefreshImage.IsVisible = true;
			StatusContainer.AirtimeActIndicatorIsRunning = false;
		}

		public void OnAirtimeNotificationReceived (object source, EventArgs e)

		{
			App app = Application.Current as App;
			List<Classes.Device> devices = DbManager.GetDevices (-1, null, null, app.AppSelectedDeviceId);
			if (devices.Count > 0) {
				StatusContainer.AirtimeString = devices [0].DeviceAirtime;
				StatusContainer.AirtimeLastUpdated = devices [0].DeviceAirtimeLastUpdated;
			}
			// Re-enabled even when no device row exists, so the user can retry.
			StatusContainer.AirtimeButtonIsEnabled = true;
			// Only the image change is posted to the main thread; the container updates above run
			// on the caller's thread.
			Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
				AirtimeRefreshImage.Source = ImageSource.FromFile ("refresh.png");
			});
		}

		public void OnIOStatusNotificationReceived (object source, EventArgs e)

		{
			// Re-enable the IO status button.
			StatusContainer.IOButtonIsEnabled = true;
			StatusContainer.IOActIndicatorIsRunning = false;
		}

		public void OnDeviceStatusReady (object source, int CallingDeviceId)
		{
			App app = Application.Current as App;
			// Reports for any device other than the one selected are ignored, so the busy state
			// stays as it is.
			if (CallingDeviceId != app.AppSelectedDeviceId) {
				return;
			}
			// Re-enable the device status button.
			StatusContainer.DeviceStatusButtonIsEnabled = true;
			StatusContainer.DeviceStatusActIndicatorIsRunning = false;
			DeviceStatusRefreshImage.IsVisible = true;
			List<Classes.Device> devices = DbManager.GetDevices (-1, null, null, CallingDeviceId);
			if (devices.Count == 0) {
				return;
			}
			// A stored voltage of 12.4, for example, shows as "12.4V".
			StatusContainer.DeviceVoltage = devices [0].DeviceVoltage + "V";
			StatusContainer.SignalStrength = devices [0].DeviceSignalStrength;
			StatusContainer.FirmwareVersion = devices [0].DeviceFirmwareVersion;
			StatusContainer.ConnectionStatus = devices [0].DeviceConnectionStatus;
			// Any antenna value other than the internal one is shown as "External".
			if (devices [0].DeviceAntennaSelection == Classes.Device.AntennaSelection.ANTENNA_SELECTION_INTERNAL) {
				StatusContainer.AntennaSelection = "Internal";
			} else {
				StatusContainer.AntennaSelection = "External";
			}
			StatusContainer.IOButtonIsEnabled = true;
			StatusContainer.IOActIndicatorIsRunning = false;
			StatusContainer.AirtimeString = devices [0].DeviceAirtime;
			StatusContainer.AirtimeLastUpdated = devices [0].DeviceAirtimeLastUpdated;
			StatusContainer.DevicePhoneNumber = devices [0].DevicePhoneNumber;
		}

	}
}
