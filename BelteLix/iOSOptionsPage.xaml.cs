/*
 * Shows a fixed list of four options that binds to itself. Tapping an entry routes on its text: it
 * opens settings, asks the server for fresh configuration, de-registers the user after
 * confirmation, or shows version and server details. After any of these, the tapped row is
 * deselected.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelteLix
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class iOSOptionsPage : ContentPage
	{
		public iOSOptionsPage ()
		{
			InitializeComponent ();

			// These exact strings are also the case labels in Handle_ItemTapped, so renaming an
			// entry means renaming its case as well.
			var messages = new List<string>()
			{
				"Settings",
				"Refresh Permissions",
				"De-register",
				"About"
			};

			listView.ItemsSource = messages;

			this.BindingContext = this;
		}

		async void Handle_ItemTapped (object sender, Xamarin.Forms.ItemTappedEventArgs e)
		{
			String SelectedItem = e.Item.ToString ();

			App app = Application.Current as App;

			if (e.Item == null)
				return;

			switch (SelectedItem) {
			case "Settings":
				await Navigation.PushAsync (new SettingsPage());
				break;
			case "Refresh Permissions":
				app.commsManager.RequestConfigsFromServer ();
				break;
			case "De-register":
				Classes.DatabaseManager dbManager = new Classes.DatabaseManager ();

				if (await DisplayAlert (
					"De-register from G-Web and G-Remote", 
					"Your details will be deleted from the app and our servers. \n\n" +
					" This will also delete your number from all Ultra devices, missed call and SMS activations " +
					"and notification will also no longer function for any device.\n" +
					" To send activations and receive notification a G-Web admin will have to add your number to the " +
					"device(s) again. \n\n" +
					" Do you want to continue?", 
					"Yes", 
					"No")
					) 
				{
					// Local state is wiped only when the server reports success. Otherwise the
					// page stays as it is and all stored data is kept.
					if (app.commsManager.RequestDeRegister ().Result) {
						Application.Current.Properties.Clear ();
						await Application.Current.SavePropertiesAsync ();

						app.AppMsgCount = 0;
						// The login page replaces the whole navigation stack before the database
						// tables are cleared, so the tables are emptied while the login page is
						// already showing.
						Application.Current.MainPage = new NavigationPage (new LoginPage ());
						app.AppSettingsAllowNotifications = true;
						app.AppSettingsRealTimeIOs = false;
						app.IsAppNewVersion = false;

						dbManager.ClearDevicesTable ();
						dbManager.ClearActivationsTable ();
						dbManager.ClearNotificationsTable ();
						dbManager.ClearIOStatusTable ();

						await Navigation.PopToRootAsync ();
					}
				}
				break;
			case "About":
				// The version name comes from the platform-specific IAppVersion implementation,
				// resolved through DependencyService.
				string version = DependencyService.Get<IAppVersion> ().VersionName;
				await DisplayAlert ("About", 
					"G-REMOTE Version " + version + "\n" + 
					"\nExample Gate Co." +
					"\nwww.gatecompany.example" +
					"\n\nServer: " + app.AppServerSelection + "\n", 
					"Ok");

				break;
			}

			//deselct message
			((ListView)sender).SelectedItem = null;
		}
	}
}
