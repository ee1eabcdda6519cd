/*
 * Talks to a remote HTTP gateway for an app that controls remote I/O devices. It sends one-time
 * PIN messages, activation commands, settings and tone changes, and it fetches device status, I/O
 * states, notifications and button configurations. Most requests pack their fields into one data
 * query parameter, against a base URL that GetServerUrl picks from the app's server selection; the
 * fields are either Base64-encoded one by one by EncodeUrl and joined with '|', or scrambled as a
 * whole by SipherNumber. Replies are plain text or quoted JSON, so callers strip quotes and
 * backslashes before deserialising with Newtonsoft.Json, and they also look for known status
 * phrases. Results go into the local database through DbManager and are announced through the
 * class's events, MessagingCenter messages or toasts posted to the main thread, while a static
 * flag marks a running configuration sync.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Xamarin.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json;

using ModernHttpClient;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using Plugin.Vibrate;
using Plugin.Vibrate.Abstractions;
using BelteLix.CustomLayouts;

namespace BelteLix.Classes {
	/// <summary>
	/// One HttpClient serves every request an instance makes, and each instance has its own
	/// database manager. The config flag is static, so all instances share it.
	/// </summary>
	public class CommsManager {
        /// <summary>
        /// Built on ModernHttpClient's native message handler. The shorter per-call limits below
        /// come from the callers' WaitAny pattern, not from a timeout set on the client.
        /// </summary>
        HttpClient _httpClient = new HttpClient(new NativeMessageHandler());

        /// <summary>
        /// These labels are compared with the app's AppServerSelection in GetServerUrl to choose
        /// the base URL.
        /// </summary>
        public const string AUS_SERVER = "Aus Server";
		public const string SA_SERVER = "SA Server";
		public const string QA_SERVER = "QA Server";
		/// <summary>
		/// A 12-second limit used by the WaitAny timeout pattern for ordinary requests.
		/// Configuration downloads use the 120-second limit below instead.
		/// </summary>
		const int HTTP_REQUEST_TIMEOUT_MS = 12000;
		const int HTTP_REQUEST_CONFIGS_TIMEOUT_MS = 120000;
		/// <summary>
		/// The config endpoint sends this substring when the phone number has nothing configured.
		/// Both config methods check for it before JSON parsing and respond by deleting local data.
		/// </summary>
		const string NO_BUTTONS_REPLY = "No Buttons for this number";

		/// <summary>
		/// Raised after the device, activation or notification tables change. The int-carrying
		/// events pass the device id whose status request succeeded or failed.
		/// </summary>
		public event EventHandler DeviceDbTableChanged;
		public event EventHandler ActivationDbTableChanged;
		public event EventHandler NotificationDbTableChanged;
		public event EventHandler<int> DeviceStatusReady;
		public event EventHandler<int> DeviceStatusFailed;
		public event EventHandler ActivationSent;
		public event EventHandler HttpReplyReceived;

		/// <summary>
		/// Static, so every CommsManager instance shares it. Each configuration sync sets it true
		/// at the start and resets it on every return path, and other code reads it through
		/// GetRequestingConfigFlag.
		/// </summary>
		static bool isRequestingConfigs;

		/// <summary>
		/// Local database access for reading and writing devices, activations and notifications.
		/// </summary>
		DatabaseManager DbManager = new DatabaseManager ();

        private string ServerUrl;

        public CommsManager()
        {
        }

        /// <summary>
        /// Maps the app-wide server selection to a base URL. Any selection other than the three
        /// named constants, null included, gets the same URL as SA_SERVER. Application.Current must
        /// be the app's App type, because app is dereferenced without a null check.
        /// </summary>
        private string GetServerUrl()
        {
            var app = Application.Current as App;

            if (app.AppServerSelection == QA_SERVER)
            {
                return "https://qa.gateway.example";
            }
            else if (app.AppServerSelection == SA_SERVER)
            {
                return "https://www.gateway.example";
            }
            else if (app.AppServerSelection == AUS_SERVER)
            {
                return "https://www.gateway-au.example";
            }
            else
            {
                return "https://www.gateway.example";
            }
        }

        #region Event callers for non-nonstatic functions

        /// <summary>
        /// Each raiser invokes with the null-conditional operator, so raising with no subscribers
        /// does nothing. Handlers run on the calling thread, which is why the config methods wrap
        /// these calls in BeginInvokeOnMainThread.
        /// </summary>
        protected virtual void RaiseActivationSent () {
			ActivationSent?.Invoke (this, EventArgs.Empty);
		}
		protected virtual void RaiseDeviceDbTableChanged () {
			DeviceDbTableChanged?.Invoke (this,EventArgs.Empty);
		}

		protected virtual void RaiseActivationDbTableChanged () {
			ActivationDbTableChanged?.Invoke (this,EventArgs.Empty);
		}

		protected virtual void RaiseNotificationDbTableChanged()
		{
			NotificationDbTableChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void RaiseDeviceStatusReady (int callingDeviceId) {
			DeviceStatusReady?.Invoke (this, callingDeviceId);
		}

		protected virtual void RaiseDeviceStatusFailed (int callingDeviceId) {
			DeviceStatusFailed?.Invoke (this, callingDeviceId);
		}

		protected virtual void RaiseHttpReplyReceived ()
		{
			HttpReplyReceived?.Invoke(this, EventArgs.Empty);
		}
		#endregion

		/// <summary>
		/// Public wrappers that let other classes fire the table-changed events, since the raisers
		/// themselves are protected.
		/// </summary>
		public void raiseDeviceDbEventTest () {
			RaiseDeviceDbTableChanged ();
		}
		public void raiseActivationDbEventTest () {
			RaiseActivationDbTableChanged ();
		}

		public void raiseNotificationDbEvent () {
			RaiseNotificationDbTableChanged ();
		}

		/// <summary>
		/// Static accessors for the shared flag. The config methods call the setter themselves at
		/// the start and on each exit.
		/// </summary>
		public static void SetRequestingConfigFlag (bool value) {
			isRequestingConfigs = value;
		}
		public static bool GetRequestingConfigFlag () {
			return isRequestingConfigs;
		}

		/// <summary>
		/// Sends the one-time PIN in an HTTPS form POST. The method is async void, so callers can
		/// neither await it nor see whether it worked. Any exception from the post, or a
		/// non-success status, only produces a toast.
		/// </summary>
		public async void RequestBulkSmsSend(string phoneNumber, int oneTimePin)
		{
		    // The PIN goes into the message text, and the other two sending methods use the same
		    // wording.
		    string message = "Welcome to G-REMOTE." +
		        " Your OTP is " + oneTimePin.ToString() + "." +
		        " Please verify your phone number by entering this code in the G-REMOTE App.";
            string uri = "https://bulksms.2way.co.za/eapi/submission/send_sms/2/2.0";
			
		    // The account, number and message go form-encoded in the body, over HTTPS.
		    var content = new FormUrlEncodedContent(new Dictionary<string, string> {
		        { "username", "YOUR_USERNAME" }, { "password", "YOUR_PASSWORD" }, { "message", message }, { "msisdn", phoneNumber } });
		    try {
		        HttpResponseMessage response = await _httpClient.PostAsync(uri, content);
                // Turns a non-2xx reply into an exception, so it gets the same toast as a
                // connection failure.
                response.EnsureSuccessStatusCode ();
		    }
		    catch (Exception ex) {
		        DependencyService.Get<IToastMessage>().ShortAlert("Cannot connect to servers");
		    }
		}

		/// <summary>
		/// Sends the PIN through a gateway that takes every field from the query string. Each field
		/// is URL-encoded with WebUtility so that spaces and '+' in the number or message survive,
		/// and the POST body is fixed text. As with the method above, failure is only shown by
		/// toast.
		/// </summary>
		public async void RequestSmsGatewaySend(string phoneNumber, int oneTimePin)
		{
		    string message = "Welcome to G-REMOTE." +
		        " Your OTP is " + oneTimePin.ToString() + "." +
		        " Please verify your phone number by entering this code in the G-REMOTE App.";
		    string username = "SMS_GATEWAY_USERNAME";
		    string password = "SMS_GATEWAY_PASSWORD";
			string baseUrl = "https://www.gateway.example:4444/sms/outbox/1/send/";
			string encodedMessage = "";

			// The first pair must start with '?' and each later pair with '&'. Beyond that, the
			// order of the pairs does not matter to the URL format.
			encodedMessage += "?username=" + System.Net.WebUtility.UrlEncode(username);
			encodedMessage += "&password=" + System.Net.WebUtility.UrlEncode(password);
			encodedMessage += "&destination=" + System.Net.WebUtility.UrlEncode(phoneNumber);
			encodedMessage += "&message=" + System.Net.WebUtility.UrlEncode(message);

            string uri = baseUrl + encodedMessage;

			var content = new StringContent("Test");

            HttpResponseMessage response = null;

		    // A network failure, where no response object exists, and a non-success status are
		    // caught separately so each gets its own toast. The early return stops the null
		    // response from reaching EnsureSuccessStatusCode.
		    try {
		        response = await _httpClient.PostAsync(uri, content);
		    }
		    catch {
		        DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
		        return;
		    }

		    try {
                response.EnsureSuccessStatusCode ();
		    }
		    catch (Exception ex) {
		        DependencyService.Get<IToastMessage>().ShortAlert("Cannot connect to servers");
		    }
		}

		/// <summary>
		/// Sends the PIN through one of two server endpoints, chosen by SMS. The phone number and
		/// message are joined with '|' and the whole string is scrambled by SipherNumber. Returns
		/// true only when the reply contains 'SMS Queued', so unlike the two methods above, the
		/// caller learns the outcome.
		/// </summary>
		public async Task<bool> RequestTwilioSend(string phoneNumber, int oneTimePin, bool SMS)
		{
		    string message = "Welcome to G-REMOTE." +
		        " Your OTP is " + oneTimePin.ToString() + "." +
		        " Please verify your phone number by entering this code in the G-REMOTE App.";
			Task<HttpResponseMessage> t;
			string Url;
			if (SMS) 
				Url = "https://www.gateway.example/api/AppSMSD?data=" + SipherNumber(phoneNumber + "|" + message);
			else
				Url = "https://www.gateway.example/api/AppWhatsappD?data=" + SipherNumber(phoneNumber + "|" + message);
						
			string resp = null;
            try {
                // Timeout pattern shared by most requests here. The GET starts inside Task.Run,
                // and WaitAny blocks that pool thread for up to HTTP_REQUEST_TIMEOUT_MS; it
                // returns -1 if the request has not finished, in which case the token is cancelled
                // and a TimeoutException is thrown. Awaiting t rethrows that exception unwrapped
                // into the catch below. On success, GetResult returns the response or rethrows the
                // request's own exception.
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(Url, ctsWins.Token);

                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });
                // ConfigureAwait(false) lets the rest of the method run on a pool thread, which is
                // why the toasts that follow are posted with BeginInvokeOnMainThread. A
                // non-success HTTP status is not treated as failure here; only the reply text
                // decides.
                resp = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();                
		    }
		    catch (Exception ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");

				});
                return false;
		    }
			// Any reply without the phrase, an error body included, falls through to the failure
			// toast and false.
			if (resp.Contains("SMS Queued"))
			{ 
				return true;
			}
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
			DependencyService.Get<IToastMessage>().LongAlert("OTP request failed, please go back to previous page and try again");
			});
			return false;
		}

		/// <summary>
		/// Asks the server to drop this phone's registration by sending the phone number and the
		/// app's player id, joined by '|' and scrambled by SipherNumber. Uses the same 12-second
		/// timeout pattern and returns true only when the reply contains 'Command Sent'.
		/// </summary>
		public async Task<bool> RequestDeRegister()
		{
			Task<HttpResponseMessage> t;
            App _app = Application.Current as App;
            string Url = GetServerUrl()+"/api/AppRegister?data=" + SipherNumber(_app.AppPhoneNumber + "|" + _app.AppOneSignalPlayerId);
				
            string responseMessageAsString = null;
            try {
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(Url, ctsWins.Token);

                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });

                responseMessageAsString = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();
                   
            }
			catch (Exception ex) {
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
            });
			    return false;
			}
			if (responseMessageAsString.Contains("Command Sent"))
			{ 
				return true;
			}
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
			DependencyService.Get<IToastMessage>().LongAlert("An error has occurred");
			});
			return false;
		}

		/// <summary>
		/// Fires one I/O on a device. It looks up the device row for activation.FK_DeviceId and
		/// sends the device id, the phone number and the IO number, each Base64-encoded, then
		/// reports the reply by toast. The button's spinner and enabled state are restored on both
		/// exits, and the phone vibrates only after a reply has been read.
		/// </summary>
		public async void SendButtonParametersToServer(Activation activation, ActivationButtonLayout layout) {
			Task<HttpResponseMessage> t;

            var app = Application.Current as App;
            // Precondition: the activation's device must exist locally, because [0] is read
            // without a count check and before any request is made.
            var intDeviceId = DbManager.GetDevices(-1, null, null, activation.FK_DeviceId)[0].DeviceId;

			IVibrate vibrator = CrossVibrate.Current;

			// EncodeUrl produces Base64, so device id 12 becomes "MTI=". The '|' separators
			// between the encoded fields stay raw.
			string encodedDeviceId = EncodeUrl(intDeviceId.ToString());
            string encodedPhoneNumber = EncodeUrl(app.AppPhoneNumber);
			string encodedIONumber = EncodeUrl(activation.IONumber.ToString());

			string activateButtonUrl = GetServerUrl()+"/api/AppActEn?data=" + encodedDeviceId + "|" +
				encodedPhoneNumber + "|" + encodedIONumber;

			string responseMessageAsString = null;
            try {
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(activateButtonUrl, ctsWins.Token);

                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });
                responseMessageAsString = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();                
            }
			catch {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
				});
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => layout.ActivityIndicatorRunning = false);
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => layout.ButtonIsEnabled = true);
				return;
			}

			// The phrases are checked in order and the first match wins. Only 'Activation Queued'
			// raises ActivationSent, and it is raised on the current thread, not posted to the
			// main thread.
			if (responseMessageAsString.Contains("Activation Queued")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage> ().ShortAlert ("Activation Sent");
				});
				RaiseActivationSent();
			}
			else if (responseMessageAsString.Contains("Device is Offline")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage> ().ShortAlert ("Device is Offline");
				});
			}
			else if (responseMessageAsString.Contains("Number is time barred")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage> ().ShortAlert ("Number is time barred");
				});
			}
			else if (responseMessageAsString.Contains("Config Required")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage> ().ShortAlert ("Config required, please refresh permissions");
				});
			}
			else {
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please try again");
					
				});
            }

			// Layout updates go through the main thread because ConfigureAwait(false) may have
			// left this code on a pool thread.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => layout.ActivityIndicatorRunning = false);
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => layout.ButtonIsEnabled = true);
			vibrator.Vibration();
		}

		/// <summary>
		/// Saves the notification setting on the server using raw, unencoded fields: device id -1,
		/// the phone number, and 1 or 0. With notifications on, the data is -1|PHONE|1. Any
		/// exception or non-success status gives a toast and false.
		/// </summary>
		public async Task<bool> SendSettingsToServer() {

            var app = Application.Current as App;

			int intDeviceId = -1;
            string encodedAppNumber = app.AppPhoneNumber;
            int intSettingsAllowNotifications = app.AppSettingsAllowNotifications ? 1 : 0;
            string url = GetServerUrl()+"/api/AppSet?data=" +
				intDeviceId + "|" + encodedAppNumber + "|" + intSettingsAllowNotifications;

            try {
                var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode ();
            }
            catch {
				DependencyService.Get<IToastMessage>().ShortAlert("Settings failed to save, please try again");
				return false;
            }
			return true;
		}

		/// <summary>
		/// Refreshes one device's status. It sends the device id, the phone number and command
		/// value 1, all Base64, to AppStatusEn, then parses the DeviceStatus reply and copies its
		/// fields into the local device row. After saving, it raises DeviceStatusReady on the main
		/// thread; each failure shows a toast and returns false.
		/// </summary>
		public async Task<bool> RequestDeviceInfo(int deviceId) {
			Task<HttpResponseMessage> t;
            var app = Application.Current as App;
            List<Device> deviceList = DbManager.GetDevices (-1, null, null, deviceId);

            // The local row supplies the id that is sent and receives the reply, so a device not
            // known locally is rejected before any request.
            if (deviceList.Count == 0) {
				DependencyService.Get<IToastMessage>().ShortAlert("No Device with selected ID");
                return false;
            }

			string deviceIdEncoded = EncodeUrl (deviceList[0].DeviceId.ToString ());
            string phoneNumberEncoded = EncodeUrl(app.AppPhoneNumber);
			// RequestAirtime calls the same endpoint but sends 3 in this slot instead of 1.
			string requestInfoCmdEncoded = EncodeUrl (1.ToString());

			string RequestDeviceInfoUrl = GetServerUrl()+"/api/AppStatusEn?data=" + deviceIdEncoded + "|" +
				phoneNumberEncoded + "|" + requestInfoCmdEncoded;

			DeviceStatus deviceStatus = null;
            string result = null;

            try {
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(RequestDeviceInfoUrl, ctsWins.Token);

                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });
                result = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();                
            }
			catch (OperationCanceledException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				return false;
            }
			catch (TimeoutException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				return false;
			}
			catch (Exception ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Could not retrieve device info");
					});
				return false;            
			}
			// An empty reply is reported on its own here, since result[0] below would otherwise
			// throw.
			if (result.Length < 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					  DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
					});
				return false;
            }

			// The server returns JSON as a quoted, escaped string. For the reply "{\"V\":1}", the
			// outer quotes become spaces and then every backslash is removed, leaving {"V":1} with
			// a space on each side, which Json.NET accepts. This assumes the last character is the
			// closing quote and that the payload has no backslashes of its own.
			if (result[0].Equals('\"')) {
				StringBuilder jsonString = new StringBuilder(result);
				jsonString[0] = ' ';
				jsonString[result.Length-1] = ' ';
                result = jsonString.ToString ();
			}
			result = result.Replace ("\\", "");

			// A parse failure returns false silently, with no toast, unlike the network failures
			// above.
			try {
				deviceStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceStatus>(result, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				});
			}
			catch (Exception ex) {
                ex.ToString();
                return false;
			}

			// Checked after parsing, so this toast appears only when the reply containing the
			// phrase also parsed as DeviceStatus.
			if (result.Contains ("Status not available")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("You do not have access to this device's info");
					});
				return false;
			}

            // Antenna is cast straight to the AntennaSelection enum, so the server's number has to
            // match that enum's values.
            deviceList[0].DeviceVoltage = deviceStatus.Voltage;
			deviceList[0].DeviceSignalStrength = deviceStatus.Signal;
			deviceList[0].DeviceAntennaSelection = (Device.AntennaSelection)deviceStatus.Antenna;
			deviceList[0].DeviceFirmwareVersion = deviceStatus.Firmware;
			deviceList[0].DeviceAirtime = deviceStatus.Airtime;
			// The IO status stamp uses the phone's clock at the time of the reply, while the
			// airtime stamp is the server's own text.
			deviceList[0].DeviceIOStatusLastUpdated = "Last Updated: " + DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss");
			deviceList[0].DeviceAirtimeLastUpdated = "Last Updated: " + deviceStatus.AirtimeLastUpdated;
			// Substring match: 'Active' gives Connected. 'Deactivated' does not contain 'Active'
			// because the match is case-sensitive, so it gives Disconnected.
			deviceList[0].DeviceConnectionStatus = (deviceStatus.OnlineStatus.Contains("Active") ? "Connected" : "Disconnected");
			deviceList[0].DevicePhoneNumber = deviceStatus.Number;

			// The row is saved before the offline toast and the ready event, so listeners that
			// read the database see the new values.
			DbManager.UpdateDevice (deviceList[0]);

			// This toast is only advisory: the row has already been saved and the method still
			// reports success.
			if (deviceStatus.OnlineStatus.Contains ("Deactivated")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Device is offline");
				});
			}

			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				RaiseDeviceStatusReady(deviceId);
			});

			return true;
		}

		/// <summary>
		/// Quiet variant of RequestDeviceInfo for background use. It has no timeout wrapper and
		/// shows no toasts except for an empty reply; other failures are reported through
		/// DeviceStatusFailed.
		/// </summary>
		public async Task<bool> RequestDeviceInfoInBackground(int deviceId) {
			var app = Application.Current as App;
			// Returns false without raising any event while the app's selected device id equals
			// the favourites id.
			if (app.AppSelectedDeviceId == ActivationsPage.FAVOURITES_ID) {
				return false;
			}
            List<Device> deviceList = DbManager.GetDevices (-1, null, null, deviceId);

            if (deviceList.Count == 0) {
                return false;
            }

			string deviceIdEncoded = EncodeUrl (deviceList[0].DeviceId.ToString ());
            string phoneNumberEncoded = EncodeUrl(app.AppPhoneNumber);
			string requestInfoCmdEncoded = EncodeUrl (1.ToString());

			string RequestDeviceInfoUrl = GetServerUrl()+"/api/AppStatusEn?data=" + deviceIdEncoded + "|" +
				phoneNumberEncoded + "|" + requestInfoCmdEncoded;

			DeviceStatus deviceStatus = null;
            string result = null;

            try {
                // GetStringAsync throws on a non-success status, so HTTP errors also land in the
                // catch. Only the client's own timeout limits this call.
                result = await _httpClient.GetStringAsync(RequestDeviceInfoUrl);
            }
			catch (Exception ex) {

				RaiseDeviceStatusFailed(deviceId);

				return false;
			}
			// Unlike the other failures in this method, an empty reply shows a toast and does not
			// raise DeviceStatusFailed.
			if (result.Length < 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
					});
				return false;
            }

			if (result[0].Equals('\"')) {
				StringBuilder jsonString = new StringBuilder(result);
				jsonString[0] = ' ';
				jsonString[result.Length-1] = ' ';
                result = jsonString.ToString ();
			}
			result = result.Replace ("\\", "");


			try {
				deviceStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceStatus>(result, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				});
			}
			catch (Exception ex) {
				ex.ToString();
				RaiseDeviceStatusFailed(deviceId);
				return false;
			}

			if (result.Contains ("Status not available")) {
				RaiseDeviceStatusFailed(deviceId);
				return false;
			}

			deviceList[0].DeviceVoltage = deviceStatus.Voltage;
			deviceList[0].DeviceSignalStrength = deviceStatus.Signal;
			deviceList[0].DeviceAntennaSelection = (Device.AntennaSelection)deviceStatus.Antenna;
			deviceList[0].DeviceFirmwareVersion = deviceStatus.Firmware;
			deviceList[0].DeviceAirtime = deviceStatus.Airtime;
			deviceList[0].DeviceIOStatusLastUpdated = "Last Updated: " + DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss");
			deviceList[0].DeviceAirtimeLastUpdated = "Last Updated: " + deviceStatus.AirtimeLastUpdated;
			deviceList[0].DeviceConnectionStatus = (deviceStatus.OnlineStatus.Contains("Active") ? "Connected" : "Disconnected");
			deviceList[0].DevicePhoneNumber = deviceStatus.Number;

			DbManager.UpdateDevice (deviceList[0]);

			// Raised directly rather than posted to the main thread as in RequestDeviceInfo, so
			// subscribers run on whichever thread the awaits resumed on.
			RaiseDeviceStatusReady(deviceId);
            return true;
        }

		/// <summary>
		/// Fetches the I/O states of one device, sending only its Base64 id. On success it
		/// publishes the parsed IOStates through MessagingCenter under "IOStatesReady" from the
		/// current thread. A network failure returns false silently, while access and offline
		/// replies show toasts.
		/// </summary>
		public async Task<bool> RequestIOStatus(int deviceId) {
            string url = null;

			string deviceIdEncoded = EncodeUrl (deviceId.ToString ());

			url = GetServerUrl()+"/api/AppIOStatesEN?data=" + deviceIdEncoded;

			IOStates ioStateObject = null;
            string responseMessageAsString = null;
            try {
                responseMessageAsString = await _httpClient.GetStringAsync(url);
            }
			catch (Exception ex) {
				return false;
            }
			if (responseMessageAsString.Length < 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
				});
				return false;
            }

			if (responseMessageAsString[0].Equals('\"')) {
				StringBuilder jsonString = new StringBuilder(responseMessageAsString);
				jsonString[0] = ' ';
				jsonString[responseMessageAsString.Length-1] = ' ';
                responseMessageAsString = jsonString.ToString ();
			}
			responseMessageAsString = responseMessageAsString.Replace ("\\", "");


			// MissingMemberHandling.Ignore accepts reply fields that IOStates does not declare.
			try {
				ioStateObject = Newtonsoft.Json.JsonConvert.DeserializeObject<IOStates>(responseMessageAsString, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore,
					MissingMemberHandling = MissingMemberHandling.Ignore
				});
			}
			catch (Exception ex) {
				ex.ToString();
				return false;
			}


			// As in RequestDeviceInfo, these phrases only matter when the reply has already parsed
			// successfully.
			if (responseMessageAsString.Contains ("Config Required")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("You do not have access to this device's IO info");
					});
				return false;
			}
			if (responseMessageAsString.Contains ("Device is Offline")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Device is offline, please try again later");
					});
				return false;
			}


				// To receive this, subscribers must register with CommsManager as sender, IOStates
				// as argument, and this exact message name.
				MessagingCenter.Send<CommsManager, IOStates> (this, "IOStatesReady", ioStateObject);
			return true;
		}

		/// <summary>
		/// Batch version of RequestIOStatus for the favourites page. The data is the Base64 phone
		/// number, the Base64 device count, then each Base64 device id, all joined by '|'; for ids
		/// [4, 7] the tail is |Mg==|NA==|Nw==. An empty list returns false before any request is
		/// sent.
		/// </summary>
		public async Task<bool> RequestIOStatusFavourites(List<int> devicesIdList) {
			var app = Application.Current as App;

			string appNumberEncoded;
			string deviceCountEncoded;

			appNumberEncoded = EncodeUrl (app.AppPhoneNumber);
			int deviceCount = devicesIdList.Count;
			deviceCountEncoded = EncodeUrl (deviceCount.ToString ());

			string url = null;

			url = GetServerUrl()+"/api/AppIOFavoriteOPEn?data=" + appNumberEncoded + "|" + deviceCountEncoded;

			if (devicesIdList.Count < 1) {
				return false;
			}
			foreach (var deviceId in devicesIdList) {
				string deviceIdEncoded = EncodeUrl (deviceId.ToString ());
				url += "|" + deviceIdEncoded;
			}

			IOStatesFavouritesPage ioStateFavouritesObject = null;
			string responseMessageAsString = null;
            try {
                responseMessageAsString = await _httpClient.GetStringAsync(url);
            }
			catch (Exception ex) {
				return false;
			}
			if (responseMessageAsString.Length < 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
				});
				return false;
			}

			if (responseMessageAsString[0].Equals('\"')) {
				StringBuilder jsonString = new StringBuilder(responseMessageAsString);
				jsonString[0] = ' ';
				jsonString[responseMessageAsString.Length-1] = ' ';
                responseMessageAsString = jsonString.ToString ();
			}
			responseMessageAsString = responseMessageAsString.Replace ("\\", "");


			try {
				ioStateFavouritesObject = Newtonsoft.Json.JsonConvert.DeserializeObject<IOStatesFavouritesPage>(responseMessageAsString, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				});
			}
			catch (Exception ex) {
                ex.ToString();
				return false;
			}


			if (responseMessageAsString.Contains ("Config Required")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("You do not have access to this device's IO info");
				});
				return false;
			}
			if (responseMessageAsString.Contains ("Device is Offline")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Device is offline, please try again later");
				});
				return false;
			}


			// Uses its own message name, so subscribers to "IOStatesReady" and favourites
			// subscribers never receive each other's payloads.
			MessagingCenter.Send<CommsManager, IOStatesFavouritesPage> (this, "IOStatesReadyFavourites", ioStateFavouritesObject);
			return true;
		}

		/// <summary>
		/// Sends AppStatusEn with command value 3 for the given device id and phone number. The
		/// reply is not parsed, only scanned for the access and offline phrases, and any other
		/// reply counts as success.
		/// </summary>
		public async Task<bool> RequestAirtime(int deviceId) {
			Task<HttpResponseMessage> t;
            var app = Application.Current as App;
            string deviceIdEncoded = EncodeUrl(deviceId.ToString());
            string phoneNumberEncoded = EncodeUrl(app.AppPhoneNumber);
			string requestInfoCmdEncoded = EncodeUrl (3.ToString());

			string RequestAirtimeUrl = GetServerUrl()+"/api/AppStatusEn?data=" + deviceIdEncoded + "|" +
				phoneNumberEncoded + "|" + requestInfoCmdEncoded;

            string result = null;

            try {
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(RequestAirtimeUrl, ctsWins.Token);

                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });
                result = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();                
            }
			catch (OperationCanceledException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				return false;
			}
			catch (TimeoutException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				return false;
			}
			catch (Exception ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("Could not retrieve airtime info");
				});
				return false;            
			}
			// The phrase checks run on the raw reply without removing quotes or backslashes; plain
			// substring matching works either way.
			if (result.Contains ("Config Required")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("You do not have access to this device's Info");
					});
				return false;
			}
			if (result.Contains ("Device is Offline")) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Device is offline, please try again later");
					});
				return false;
			}
			return true;
		}

		/// <summary>
		/// On iOS only, fetches pending notifications from the bare server URL and stores each one
		/// whose device exists locally and which is not already stored. Each stored notification
		/// marks its device as having unread notifications, and at the end
		/// "NotificationsUnreadChanged" is sent. On other platforms it does nothing, and being
		/// async void, callers cannot await it.
		/// </summary>
		public async void RequestOutstandingNotifications()
		{
			if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS) {
                string url = GetServerUrl();

                string responseMessageAsString = null;
                try {
                    responseMessageAsString = await _httpClient.GetStringAsync(url);                    
                }
				catch (Exception ex) {
					return;
				}
				if (responseMessageAsString.Length < 1) {
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
					});
					return;
				}

				if (responseMessageAsString[0].Equals('\"')) {
					StringBuilder jsonString = new StringBuilder(responseMessageAsString);
					jsonString[0] = ' ';
					jsonString[responseMessageAsString.Length-1] = ' ';
					responseMessageAsString = jsonString.ToString ();
				}
				responseMessageAsString = responseMessageAsString.Replace ("\\", "");

				OutstandingNotificationsObject outstandingNotificationsObject = null;

				try {
					outstandingNotificationsObject = Newtonsoft.Json.JsonConvert.DeserializeObject<OutstandingNotificationsObject>(responseMessageAsString, new JsonSerializerSettings {
						NullValueHandling = NullValueHandling.Ignore
					});
				}
				catch (Exception ex) {
					ex.ToString();
					return;
				}

				// The loop trusts NotificationsCount rather than the list's length, so the two
				// must agree.
				int totalCount = outstandingNotificationsObject.NotificationsCount;

				if (totalCount < 1) {
					return;
				}

				for (int i = 0; i < totalCount; i++) {
					string deviceId = outstandingNotificationsObject.NotificationsList [i].NotificationDeviceId;
					// NotificationDeviceId arrives as text and is parsed to match the local int
					// id. Notifications for devices not stored locally are skipped.
					List<Device> deviceList = DbManager.GetDevices (-1, null, null, int.Parse (deviceId));
					if (deviceList.Count != 0) {
						// Split(null) splits on whitespace, so a stamp of the form 'DATE TIME'
						// puts the date at [0] and the time at [1]. The stamp needs at least one
						// space for [1] to exist.
						string[] dateTime = outstandingNotificationsObject.NotificationsList[i].NotificationTime.Split (null);
                        Notification notification = new Notification {
							NotificationText = outstandingNotificationsObject.NotificationsList[i].NotificationMessage,
							FK_DeviceId = deviceList[0].DeviceId,
							NotificationTime = dateTime [1],
							NotificationDate = dateTime[0],
							NotificationDetail = deviceList[0].DeviceName,
							NotificationReadFlag = 0
						};

						// A notification already stored with the same device, date, time and text
						// is skipped. Repeated fetches therefore neither duplicate rows nor
						// re-flag the device.
						if (DbManager.GetNotifications (-1, notification.FK_DeviceId, notification.NotificationDate, notification.NotificationTime, notification.NotificationText).Count > 0) {
							//Do nothing
						} else {
							DbManager.AddNotification (notification);
							deviceList [0].NotificationsUnread = true;
							DbManager.UpdateDevice (deviceList [0]);
						}
					}
				}
				// Sent even when nothing new was added.
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					MessagingCenter.Send<CommsManager> (this, "NotificationsUnreadChanged");

				});
            }
		}

		/// <summary>
		/// Maps a server colour id to a hex colour string. Ids 1 to 10 are known, and anything
		/// else, 0 included, gets the same value as id 4. The config methods compare these strings
		/// with stored ones, so changing a value here makes every stored activation look changed on
		/// the next sync.
		/// </summary>
		string GetColourFromId(int colourId) {
			string colourString = null;

			switch (colourId) {
			case 1:
				colourString = "#FF228B22";
				break;
			case 2:
				colourString = "#ff0000";
				break;
			case 3:
				colourString = "#FF6495ED";
				break;
			case 4:
				colourString = "#FFD3D3D3";
				break;
			case 5:
				colourString = "#ffa500";
				break;
			case 6:
				colourString = "#FF9ACD32";
				break;
			case 7:
				colourString = "#ffb2b2";
				break;//pastel red
			case 8:
				colourString = "#b2ffb2";
				break; //pastel green
			case 9:
				colourString = "ff6666";
				break;
			case 10:
				colourString = "#000000";
				break;
			default:
				colourString = "#FFD3D3D3";
				break;
			}
			return colourString;
		}

		/// <summary>
		/// Maps a server button image id from 1 to 32 to a bundled image file name; unknown ids
		/// fall back to the image of id 13. As with colours, the config sync compares these names
		/// with stored ones to detect changes on the server.
		/// </summary>
		string GetImageSourceFromId(int imageId) {
			string imageName = null;

			switch (imageId) {
			case 1:
				imageName = "alarm_house.png";
				break;
			case 2:
				imageName = "barrier.png";
				break;
			case 3:
				imageName = "bell_house.png";
				break;
			case 4: 
				imageName = "door.png";
				break;
			case 5:
				imageName = "electric_fence.png";
				break;
			case 6:
				imageName = "fan.png";
				break;
			case 7:
				imageName = "garage.png";
				break;
			case 8:
				imageName = "gate_keep_open.png";
				break;
			case 9:
				imageName = "gate_lock.png";
				break;
			case 10:
				imageName = "gate_open.png";
				break;
			case 11:
				imageName = "gate_ped.png";
				break;
			case 12:
				imageName = "input_activation.png";
				break;
			case 13:
				imageName = "output_activation.png";
				break;
			case 14:
				imageName = "geyser.png";
				break;
			case 15:
				imageName = "high_voltage.png";
				break;
			case 16:
				imageName = "intruder.png";
				break;
			case 17:
				imageName = "light.png";
				break;
			case 18:
				imageName = "lock.png";
				break;
			case 19:
				imageName = "police.png";
				break;
			case 20:
				imageName = "power.png";
				break;
			case 21:
				imageName = "pump.png";
				break;
			case 22:
				imageName = "siren.png";
				break;
			case 23:
				imageName = "sprinkler.png";
				break;
			case 24:
				imageName = "valve.png";
				break;
			case 25:
				imageName = "aircon.png";
				break;
			case 26: 
				imageName = "pool.png";
				break;
			case 27:
				imageName = "pump_two.png";
				break;
			case 28:
				imageName = "_switch.png";
				break;
			case 29:
				imageName = "tank.png";
				break;
			case 30:
				imageName = "gate_small.png";
				break;
			case 31:
				imageName = "borehole.png";
				break;
			case 32:
				imageName = "network.png";
				break;
			default:
				imageName = "output_activation.png";
				break;

			}
			return imageName;

		}

		/// <summary>
		/// Syncs one device's button configuration. It sends the Base64 device id, phone number and
		/// player id to AppConfEn under the 120-second limit, then updates the device row and
		/// upserts its activations from the first entry of DeviceConfigs. A no-buttons reply
		/// deletes the device and its activations locally. When done it raises both table-changed
		/// events and shows a permissions alert.
		/// </summary>
		public async void RequestDeviceSpecificConfigsFromServer(int deviceId) {
			Task<HttpResponseMessage> t;
			SetRequestingConfigFlag (true);
            var app = Application.Current as App;

			string deviceIdEncoded = EncodeUrl (deviceId.ToString ());
            string phoneNumberEncoded = EncodeUrl(app.AppPhoneNumber);
			string oneSignalIdEncoded = EncodeUrl(app.AppOneSignalPlayerId);

			string RequestConfigsUrl = GetServerUrl()+"/api/AppConfEn?data=" + deviceIdEncoded + "|" +
				phoneNumberEncoded + "|" + oneSignalIdEncoded;

			// Android shows the toast directly. iOS posts it to the main thread and waits 1.4
			// seconds before sending the request.
			switch (Xamarin.Forms.Device.RuntimePlatform) {
			case Xamarin.Forms.Device.Android:
                DependencyService.Get<IToastMessage>().LongAlert("Requesting Button Configurations...");
				break;
			case Xamarin.Forms.Device.iOS:
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
                    DependencyService.Get<IToastMessage>().ShortAlert("Requesting Button Configurations...");
				});
				await Task.Delay (1400);
				break;
			default:
				break;
			}
			ActivationsConfiguration.RootObject activationsConfigurationObject = null;
            string result = null;

            try {
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(RequestConfigsUrl, ctsWins.Token);

                    // Same pattern as the other requests, but bounded by
                    // HTTP_REQUEST_CONFIGS_TIMEOUT_MS.
                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_CONFIGS_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });

                result = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();                
            }
			catch (OperationCanceledException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				SetRequestingConfigFlag (false);
				return;
			}
			catch (TimeoutException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				SetRequestingConfigFlag (false);
				return;
			}
			catch (Exception ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("Could not retrieve button configurations");
				});
				SetRequestingConfigFlag (false);
				return;
			}
			if (result.Length < 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
				});
				SetRequestingConfigFlag (false);
				return;
			}

			// Outer quotes are stripped before the no-buttons check, but backslashes are only
			// removed after it, once the branch below has been ruled out.
			if (result[0].Equals('\"')) {
				StringBuilder jsonString = new StringBuilder(result);
				jsonString[0] = ' ';
				jsonString[result.Length-1] = ' ';
                result = jsonString.ToString ();
			}

			// Removes every local activation of this device, then the device itself, then notifies
			// listeners. The flag is still cleared before returning.
			if (result.Contains (NO_BUTTONS_REPLY)) {
				List<Activation> activationList = DbManager.GetActivations(-1, -1, deviceId, -1, false);
				for (int i = 0; i < activationList.Count; i++) {
					DbManager.DeleteActivation(activationList[i]);
				}
				List<Device> deviceList = DbManager.GetDevices(-1, null, null, deviceId);
				if (deviceList.Count >= 1) {
					DbManager.DeleteDevice (deviceList[0]);
				}

				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					RaiseActivationDbTableChanged ();
				});
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					RaiseDeviceDbTableChanged ();
				});
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage>().ShortAlert("No configs available for this device");
				});
				SetRequestingConfigFlag (false);
				return;
			}

			result = result.Replace ("\\", "");

			//parse the string value received into a deserialised class
			try {
				activationsConfigurationObject = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivationsConfiguration.RootObject>(result, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				});
			}
			catch (Exception ex) {
                ex.ToString();
				SetRequestingConfigFlag (false);
				return;
			}

			// A DeviceCount below 1 ends the sync quietly and leaves local data untouched.
			int configObjectCount = activationsConfigurationObject.DeviceCount;

			if (configObjectCount < 1) {
				SetRequestingConfigFlag (false);
				return;
			}

			//Delete all outdated references to activations in ActivationDB
			DbManager.MarkDeviceActivationsForDeletion(deviceId);

			// Mark and sweep: every activation of this device was flagged just above. Each IO in
			// the reply clears its own flag when updated, and the sweep after the loop deletes
			// whatever stays flagged. Any early return from here on leaves the flags set until a
			// later sync.
			List<Device> tempDevice = DbManager.GetDevices (-1, null, null, deviceId);

			// Exactly one local row must exist; zero or duplicate rows abort with a toast.
			if (tempDevice.Count != 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage> ().ShortAlert ("DB has 0 or more than one device with same Device ID!");
				});
				SetRequestingConfigFlag (false);
				return;
			}

			// The device row takes only its name, admin flag and permission version from the
			// reply.
			tempDevice [0].DeviceName = activationsConfigurationObject.DeviceConfigs [0].DeviceName;
            tempDevice [0].DeviceAdmin = activationsConfigurationObject.DeviceConfigs[0].DeviceAdmin;
			tempDevice [0].RefreshPermissionVersion = activationsConfigurationObject.DeviceConfigs [0].RefreshPermissionVersion;

			DbManager.UpdateDevice (tempDevice[0]);


			// Only DeviceConfigs[0] is read. The loop runs IOCount times, so IOConfigs must hold
			// at least that many entries.
			for (int j = 0; j < activationsConfigurationObject.DeviceConfigs[0].IOCount; j++) {
				System.Diagnostics.Debug.WriteLine(activationsConfigurationObject.DeviceConfigs[0].IOConfigs[j].IONumber);
				// An activation with this IO number already exists for the device, so it is
				// updated in place.
				if (DbManager.GetActivations (-1,
					activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IONumber,
					deviceId, -1, false).Count != 0) {
					List<Activation> tempActivationList = DbManager.GetActivations (-1,
						activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IONumber,
						deviceId, -1, false);
					
					// Custom fields follow the server only when the server's value changed. If the
					// stored base name differs from the new one, the custom name is overwritten;
					// otherwise a name set locally is kept. Image and colours follow the same
					// rule, which is why the base values are written only after these comparisons.
					if (tempActivationList [0].IOName != activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IOName) {
						tempActivationList [0].IOCustomName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IOName;
					}
					
					if (tempActivationList [0].ImageSource != GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].ButtonImageId)) {
						tempActivationList [0].ImageCustomSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].ButtonImageId);
					}
					
					if (tempActivationList [0].OnStateColour != GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OnStateColour)) {
						tempActivationList [0].CustomOnStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs[j].OnStateColour);
					}
					
					if (tempActivationList [0].OffStateColour != GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OffStateColour)) {
						tempActivationList [0].CustomOffStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs[j].OffStateColour);
					}
					
					tempActivationList [0].StateNameVisible = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].StateNameVisible;
					
					tempActivationList [0].ImageSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].ButtonImageId);
					tempActivationList [0].IOName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IOName;
					tempActivationList [0].IODirection = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IODirection;
					tempActivationList [0].OnStateName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OnStateName;
					tempActivationList [0].OffStateName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OffStateName;
					// Clearing the flag saves this row from the sweep below.
					tempActivationList [0].ToBeDeleted = false;
					
					DbManager.UpdateActivation (tempActivationList [0]);
				}
				else {

					// New IO: base and custom fields start out equal, the button background is
					// fixed, and the activation is not a favourite.
					Activation tempActivationTwo = new Activation();
					tempActivationTwo.IONumber = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IONumber;
					tempActivationTwo.IOName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IOName;
					tempActivationTwo.IOCustomName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IOName;
					tempActivationTwo.FK_DeviceId = deviceId;
					tempActivationTwo.FavouritesFlag = Activation.OFF;
					tempActivationTwo.ButtonBackgroundColour = "ForestGreen";
					tempActivationTwo.ToBeDeleted = false;
					tempActivationTwo.IODirection = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].IODirection;
					tempActivationTwo.OnStateName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OnStateName;
					tempActivationTwo.OffStateName = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OffStateName;
					tempActivationTwo.OnStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OnStateColour);
					tempActivationTwo.OffStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OffStateColour);
					tempActivationTwo.CustomOnStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OnStateColour);
					tempActivationTwo.CustomOffStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].OffStateColour);
					tempActivationTwo.ImageSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].ButtonImageId);
					tempActivationTwo.ImageCustomSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].ButtonImageId);
					tempActivationTwo.StateNameVisible = activationsConfigurationObject.DeviceConfigs [0].IOConfigs [j].StateNameVisible;

					// Inputs swap two default custom colours: an on colour equal to id 8's becomes
					// id 1's, and an off colour equal to id 4's becomes id 10's. Only newly added
					// activations get this swap.
					if (tempActivationTwo.IODirection == Activation.IODIRECTION_INPUT) {
						if (tempActivationTwo.CustomOnStateColour == "#b2ffb2") {
							tempActivationTwo.CustomOnStateColour = "#FF228B22";
						}
						if (tempActivationTwo.CustomOffStateColour == "#FFD3D3D3") {
							tempActivationTwo.CustomOffStateColour = "#000000";
						}
					}

					DbManager.AddActivation (tempActivationTwo);

				}
			}

			//Delete all expired activations> This would imply that these activations 
			//no longer exist on the device, and must be deleted
			List<Activation> tempActivationListThree = DbManager.GetActivations (-1, -1, -1, -1, true);
			for (int k = 0; k < tempActivationListThree.Count; k++) {
				DbManager.DeleteActivation (tempActivationListThree [k]);
			}

			// Events are raised on the main thread after the sweep, so listeners reload tables
			// that already reflect the whole sync.
			Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
				RaiseActivationDbTableChanged ();
			});
			Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
				RaiseDeviceDbTableChanged ();
			});
			Xamarin.Forms.Device.BeginInvokeOnMainThread (async () =>
				await Application.Current.MainPage.DisplayAlert("Permissions updated", "Please reselect your device", "Ok"));
			// The flag is cleared right after the UI work is posted, so the posted handlers may
			// not have run yet.
			SetRequestingConfigFlag (false);
		}

		/// <summary>
		/// Full sync for every device on this phone number, using the same request with device id
		/// -1. It reconciles the whole local device table with DeviceConfigs: devices missing from
		/// the reply are deleted, known ones are updated, and new ones are added. Every device's
		/// activations are then upserted with the same mark-and-sweep and custom-field rules as the
		/// single-device sync. A no-buttons reply clears the device, activation and IO status
		/// tables.
		/// </summary>
		public async void RequestConfigsFromServer() {
			Task<HttpResponseMessage> t;

			SetRequestingConfigFlag (true);
            var app = Application.Current as App;
            string phoneNumberEncoded = EncodeUrl(app.AppPhoneNumber);
			string oneSignalIdEncoded = EncodeUrl(app.AppOneSignalPlayerId);

			// -1 Base64-encodes to "LTE=", and the reply is then treated as the full list of
			// devices.
			int deviceId = -1;
			string deviceIdEncoded = EncodeUrl (deviceId.ToString());
			
			string RequestConfigsUrl = GetServerUrl()+"/api/AppConfEn?data=" + deviceIdEncoded + "|" +
				phoneNumberEncoded + "|" + oneSignalIdEncoded;

			switch (Xamarin.Forms.Device.RuntimePlatform) {
			case Xamarin.Forms.Device.Android:
                DependencyService.Get<IToastMessage>().LongAlert("Requesting Button Configurations...");
				break;
			case Xamarin.Forms.Device.iOS:
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
                    DependencyService.Get<IToastMessage>().ShortAlert("Requesting Button Configurations...");
				});
				await Task.Delay (1400);
				break;
			default:
				break;
			}
			ActivationsConfiguration.RootObject activationsConfigurationObject = null;
            string result = null;

            try {
                t = Task.Run(() =>
                {
                    var ctsWins = new System.Threading.CancellationTokenSource();
                    var getTaskWins = _httpClient.GetAsync(RequestConfigsUrl, ctsWins.Token);

                    if (Task.WaitAny(new Task[] { getTaskWins }, HTTP_REQUEST_CONFIGS_TIMEOUT_MS) < 0)
                    {
                        ctsWins.Cancel();
                        throw new TimeoutException(
                            "The network request timed out. Please check your network connection.");
                    }
                    return getTaskWins.GetAwaiter().GetResult();
                });

                result = await (await t.ConfigureAwait(false)).Content.ReadAsStringAsync();                
            }
			catch (OperationCanceledException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				SetRequestingConfigFlag (false);
				return;
			}
			catch (TimeoutException ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().ShortAlert("Error in Communication, please check your network connection");
					});
				SetRequestingConfigFlag (false);
				return;
			}
			catch (Exception ex) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("Could not retrieve button configurations");
				});
				SetRequestingConfigFlag (false);
				return;
			}
			// From here to the no-buttons branch, the flow matches
			// RequestDeviceSpecificConfigsFromServer.
			if (result.Length < 1) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					DependencyService.Get<IToastMessage>().LongAlert("No Response from HTTP request");
				});
				SetRequestingConfigFlag (false);
				return;
			}

			if (result[0].Equals('\"')) {
				StringBuilder jsonString = new StringBuilder(result);
				jsonString[0] = ' ';
				jsonString[result.Length-1] = ' ';
                result = jsonString.ToString ();
			}

			if (result.Contains (NO_BUTTONS_REPLY)) {

				// Everything local is wiped, the IO status cache included.
				DbManager.ClearDevicesTable();
				DbManager.ClearActivationsTable();
				DbManager.ClearIOStatusTable();

				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					RaiseActivationDbTableChanged ();
                });
                Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					RaiseDeviceDbTableChanged ();
				});
				Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
					DependencyService.Get<IToastMessage>().ShortAlert("No configs available for this number");
				});
				SetRequestingConfigFlag (false);
				return;
			}

			result = result.Replace ("\\", "");

			//parse the string value received into a deserialised class
			try {
				activationsConfigurationObject = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivationsConfiguration.RootObject>(result, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				});
			}
			catch (Exception ex) {
                ex.ToString();
				SetRequestingConfigFlag (false);
				return;
			}

			// configObjectCount bounds every loop over DeviceConfigs, so the reply's count must
			// not exceed its array length.
			int configObjectCount = activationsConfigurationObject.DeviceCount;

			if (configObjectCount < 1) {
				SetRequestingConfigFlag (false);
				return;
			}

			//Delete all outdated references to activations in ActivationDB
			DbManager.MarkAllActivationsForDeletion();
			// Unlike the single-device sync, every activation is flagged and the IO status cache
			// is cleared before rebuilding.
			DbManager.ClearIOStatusTable();

			//Delete all outdated references to device in DeviceDB
			List<Device> tempDevicesList = DbManager.GetDevices(-1, null, null, -1);
			// A local device is kept if its DeviceId matches any entry in the reply; otherwise it
			// is deleted. The scan is nested, local devices times reply entries.
			foreach (Device currentDevice in tempDevicesList) {
				//Search to see if this dev exists in the configsObject
				bool found = false;
				for (int i = 0; i < configObjectCount; i++) {
					//Search through configsObject device id list
					if (currentDevice.DeviceId == activationsConfigurationObject.DeviceConfigs[i].DeviceId) {
						found = true;
						break;
					}
				}
				if (!found) {
					DbManager.DeleteDevice(currentDevice);
				}
			}

			// Re-read after the deletions, so the lookup below only sees devices that survived.
			tempDevicesList = DbManager.GetDevices(-1, null, null, -1);

			//Add new devices
			for (int i = 0; i < configObjectCount; i++) {

				//check whether this is a new device, and add it to the device db as needed

				Device specifiedDevice = null;
				bool unfoundDevice = true;

				// For an existing device, name, admin flag and permission version follow the
				// server, while local settings such as tone and list order are kept.
				foreach (Device checkValue in tempDevicesList) {
					if (activationsConfigurationObject.DeviceConfigs[i].DeviceId == checkValue.DeviceId) {
						//found matching device
						unfoundDevice = false;
						checkValue.DeviceName = 
							activationsConfigurationObject.DeviceConfigs[i].DeviceName;
						checkValue.DeviceAdmin = activationsConfigurationObject.DeviceConfigs[i].DeviceAdmin;
						checkValue.RefreshPermissionVersion = activationsConfigurationObject.DeviceConfigs[i].RefreshPermissionVersion;
						DbManager.UpdateDevice(checkValue);
						specifiedDevice = checkValue;
						break;
					}
				}
				// For a new device, the numeric DeviceType is turned into a display name by
				// DeviceTypeEnumToString. The list order starts at 999 and both text-to-speech
				// options start on.
				if (unfoundDevice) {
					//add new device
					specifiedDevice = new Device
					{
						Imei = activationsConfigurationObject.DeviceConfigs[i].DeviceImei,
						DeviceName = activationsConfigurationObject.DeviceConfigs[i].DeviceName,
						DeviceType = DeviceTypeEnumToString ((DeviceTypes)activationsConfigurationObject.DeviceConfigs[i].DeviceType),
						DeviceId = activationsConfigurationObject.DeviceConfigs[i].DeviceId,
						DeviceAdmin = activationsConfigurationObject.DeviceConfigs[i].DeviceAdmin,
						NotificationTone = "Default",
						DeviceNameTextToSpeechEnabled = true,
						NotificationMessageTextToSpeechEnabled = true,
						DeviceListOrder = 999,
						RefreshPermissionVersion = activationsConfigurationObject.DeviceConfigs[i].RefreshPermissionVersion,
					};


					DbManager.AddDevice(specifiedDevice);
				}

				for (int j = 0; j < activationsConfigurationObject.DeviceConfigs[i].IOCount; j++) {

					System.Diagnostics.Debug.WriteLine(activationsConfigurationObject.DeviceConfigs[i].IOConfigs[j].IONumber);

					// specifiedDevice is set on both branches above, so its id is always available
					// here.
					if (DbManager.GetActivations (-1,
						activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IONumber,
						specifiedDevice.DeviceId, -1, false).Count != 0) {

						List<Activation> tempActivationList = DbManager.GetActivations (-1,
							activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IONumber,
							specifiedDevice.DeviceId, -1, false);

						if (tempActivationList [0].IOName != activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IOName) {
							tempActivationList [0].IOCustomName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IOName;
						}

						if (tempActivationList [0].ImageSource != GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].ButtonImageId)) {
							tempActivationList [0].ImageCustomSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].ButtonImageId);
						}

						if (tempActivationList [0].OnStateColour != GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OnStateColour)) {
							tempActivationList [0].CustomOnStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs[j].OnStateColour);
						}

						if (tempActivationList [0].OffStateColour != GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OffStateColour)) {
							tempActivationList [0].CustomOffStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs[j].OffStateColour);
						}

						tempActivationList [0].StateNameVisible = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].StateNameVisible;

						tempActivationList [0].ImageSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].ButtonImageId);
						tempActivationList [0].IOName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IOName;
						tempActivationList [0].IODirection = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IODirection;
						tempActivationList [0].OnStateName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OnStateName;
						tempActivationList [0].OffStateName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OffStateName;
						tempActivationList [0].ToBeDeleted = false;
						
						DbManager.UpdateActivation (tempActivationList [0]);
					}
					else {
						Activation tempActivation = new Activation();
						tempActivation.IONumber = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IONumber;
						tempActivation.IOName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IOName;
						tempActivation.IOCustomName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IOName;
						tempActivation.FK_DeviceId = specifiedDevice.DeviceId;
						tempActivation.FavouritesFlag = Activation.OFF;
						tempActivation.ButtonBackgroundColour = "ForestGreen";
						tempActivation.ToBeDeleted = false;
						tempActivation.IODirection = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].IODirection;
						tempActivation.OnStateName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OnStateName;
						tempActivation.OffStateName = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OffStateName;
						tempActivation.OnStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OnStateColour);
						tempActivation.OffStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OffStateColour);
						tempActivation.CustomOnStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OnStateColour);
						tempActivation.CustomOffStateColour = GetColourFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].OffStateColour);
						tempActivation.ImageSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].ButtonImageId);
						tempActivation.ImageCustomSource = GetImageSourceFromId (activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].ButtonImageId);
						tempActivation.StateNameVisible = activationsConfigurationObject.DeviceConfigs [i].IOConfigs [j].StateNameVisible;

						if (tempActivation.IODirection == Activation.IODIRECTION_INPUT) {
							if (tempActivation.CustomOnStateColour == "#b2ffb2") {
								tempActivation.CustomOnStateColour = "#FF228B22";
							}
							if (tempActivation.CustomOffStateColour == "#FFD3D3D3") {
								tempActivation.CustomOffStateColour = "#000000";
							}
						}

						DbManager.AddActivation (tempActivation);
					}
				}
			}

			//Delete all expired activations> This would imply that these activations 
			//no longer exist on the device, and must be deleted
			List<Activation> tempActivationListThree = DbManager.GetActivations (-1, -1, -1, -1, true);
			for (int i = 0; i < tempActivationListThree.Count; i++) {
				DbManager.DeleteActivation (tempActivationListThree [i]);
			}

			Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
				RaiseActivationDbTableChanged ();
			});
			Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
				RaiseDeviceDbTableChanged ();
			});
			Xamarin.Forms.Device.BeginInvokeOnMainThread (async () =>
				await Application.Current.MainPage.DisplayAlert("Permissions updated", "Please reselect your device", "Ok"));
			SetRequestingConfigFlag (false);
		}

		/// <summary>
		/// Sets a device's notification tone on the server. The fields are sent raw rather than
		/// Base64, and true requires 'Tone Updated' in the reply; failures return false with no
		/// toast.
		/// </summary>
		public async Task<bool> RequestCustomToneChange(int DeviceId, string phoneNumber, string toneName) {
			string url = GetServerUrl()+"/api/AppToneSet?data=" + DeviceId + "|" + phoneNumber + "|" + toneName;
            string resp = null;
            try {
                resp = await _httpClient.GetStringAsync(url);
            }
			catch (Exception ex) {
				return false;
            }
			if (resp.Contains ("Tone Updated")) {
				return true;
            }
			return false;
		}

		//Static Helper Functions
		static string EncodeUrl(string encodeMe)
		{
			// Converts to UTF-8 bytes and then standard Base64, so "12" becomes "MTI=".
			byte[] encoded = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(encodeMe));
			return Convert.ToBase64String(encoded);
		}

		/// <summary>
		/// Inverse of EncodeUrl for integers: "MTI=" decodes to "12" and then to 12. Throws
		/// FormatException on text that is not Base64 or does not hold a number.
		/// </summary>
		static int DecodeUrl(string decodeMe)
		{
			byte[] decoded = Convert.FromBase64String(decodeMe);
			return Convert.ToInt32(System.Text.Encoding.UTF8.GetString(decoded,
				0, decoded.Length));
		}

		/// <summary>
		/// Inverse of EncodeUrl for any string.
		/// </summary>
		static string DecodeUrls(string decodeMe)
		{
			byte[] decoded = Convert.FromBase64String(decodeMe);
			return System.Text.Encoding.UTF8.GetString(decoded,
				0, decoded.Length);
		}

		/// <summary>
		/// Turns the server's device type enum into its display name; unknown values give
		/// "Unsupported".
		/// </summary>
		static string DeviceTypeEnumToString (DeviceTypes deviceEnum) {
			string retVal = "";
			switch (deviceEnum) {
			case DeviceTypes.GSPEAK_ULTRA_2G:
				retVal = "G-SPEAK ULTRA 2G";
				break;
			case DeviceTypes.GSPEAK_ULTRA_3G:
				retVal = "G-SPEAK ULTRA 3G";
				break;
			case DeviceTypes.QUANONOR_2G:
				retVal = "G-ULTRA 2G";
				break;
			case DeviceTypes.QUANONOR_3G:
				retVal = "G-ULTRA 3G";
				break;
			case DeviceTypes.QUANONOR_4G:
				retVal = "G-ULTRA 4G";
				break;
			case DeviceTypes.GSPEAK_ULTRA_4G:
				retVal = "G-SPEAK ULTRA 4G";
				break;
			case DeviceTypes.QUANONOR_4GS:
				retVal = "G-ULTRA 4G S";
				break;
			case DeviceTypes.GSPEAK_ULTRA_4GS:
				retVal = "G-SPEAK ULTRA 4G S";
				break;
			default:
				retVal = "Unsupported";
				break;
			}

			return retVal;
		}

		/// <summary>
		/// The reverse mapping knows only four display names. Every other name, including the 4G
		/// names produced above, maps to QUANONOR_PENTA, so a conversion there and back does not
		/// always give the starting value.
		/// </summary>
		static DeviceTypes DeviceTypeStringToEnum (string deviceTypeName) {
			DeviceTypes retVal;
			switch (deviceTypeName) {
			case "G-SPEAK ULTRA 2G":
				retVal = DeviceTypes.GSPEAK_ULTRA_2G;
				break;
			case "G-SPEAK ULTRA 3G":
				retVal = DeviceTypes.GSPEAK_ULTRA_3G;
				break;
			case "G-ULTRA 2G":
				retVal = DeviceTypes.QUANONOR_2G;
				break;
			case "G-ULTRA 3G":
				retVal = DeviceTypes.QUANONOR_3G;
				break;
			default:
				retVal = DeviceTypes.QUANONOR_PENTA;
				break;
			}
			return retVal;
		}

		/// <summary>
		/// Shifts every UTF-16 code unit by shift. A result above char.MaxValue (65535) has 65535
		/// subtracted and a result below 0 has 65535 added, so code 65530 shifted by 10 gives
		/// 65540, which wraps to 5. Convert.ToChar throws only if a value is still out of range,
		/// which needs a shift beyond ±65535.
		/// </summary>
		public static string Caesar (string source, int shift) {
			int maxChar = Convert.ToInt32(char.MaxValue);
			int minChar = Convert.ToInt32(char.MinValue);

			char[] buffer = source.ToCharArray();

			for (int i = 0; i < buffer.Length; i++) {
				// shift the character.
				int shifted = Convert.ToInt32(buffer[i]) + shift;

				// wrap 
				if (shifted > maxChar) {
					shifted -= maxChar;
				} else if (shifted < minChar) {
					shifted += maxChar;
				}

				// apply the shifted value.
				buffer[i] = Convert.ToChar(shifted);
			}

			// return the string.
			return new string(buffer);
		}

		/// <summary>
		/// Reverses the string's code units; SipherNumber calls it on each half.
		/// </summary>
		public static string ReverseString (string s) {
    		var charArray = s.ToCharArray();
    		Array.Reverse (charArray);
    		return new string (charArray);
		}

		/// <summary>
		/// Scrambles a payload for the data parameter. Each character is shifted by 53, the string
		/// is split at Length/2, each half is reversed and the halves are swapped, and every
		/// character is then shifted by a further 145. Reversing each half and swapping them
		/// reverses the whole string: "abcde" splits into "ab" and "cde" and becomes "edcba". The
		/// two shifts add up to 198 per character.
		/// </summary>
		static string SipherNumber (string phone) {
			phone = Caesar (phone, 53);
			var l = phone.Substring (0, phone.Length / 2);
			var r = phone.Substring (phone.Length / 2);
			var mod = ReverseString (r) + ReverseString (l);
			var smod = Caesar (mod, 145);
			return smod;

		}
	}
}
