using System;
using Acr.UserDialogs;
using BelteLix.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        static readonly Random OtpGenerator = new Random();

        public LoginPage()
        {
            InitializeComponent();
        }

        async void CountryRow_Tapped(object sender, EventArgs e)
        {
            var countriesPage = new CountriesPage();
            countriesPage.Countries.ItemSelected += async (s, args) =>
            {
                if (args.SelectedItem == null)
                    return;

                CountryLabel.Text = args.SelectedItem.ToString();
                await Navigation.PopAsync();
            };
            await Navigation.PushAsync(countriesPage);
        }

        void SendOtpBySms_Clicked(object sender, EventArgs e)
        {
            RequestOtp(true);
        }

        void SendOtpByWhatsApp_Clicked(object sender, EventArgs e)
        {
            RequestOtp(false);
        }

        /// <summary>
        /// Sends a one-time PIN to the typed number and asks for it back; the right PIN configures
        /// the app with that number. The number is kept without "+", in international form.
        /// </summary>
        async void RequestOtp(bool sms)
        {
            var app = Application.Current as App;
            string phoneNumber = PhoneNumberEntry.Text?.Trim();

            if (string.IsNullOrEmpty(phoneNumber))
            {
                DependencyService.Get<IToastMessage>().ShortAlert("Please enter your phone number");
                return;
            }

            // The server of the country shown, chosen or not, sends the OTP and keeps the number:
            // the Australian server serves Australia, every other country the SA server.
            app.AppServerSelection = CountryLabel.Text == "Australia" ? CommsManager.AUS_SERVER : CommsManager.SA_SERVER;
            int oneTimePin = OtpGenerator.Next(10000, 100000);
            if (!await app.commsManager.RequestTwilioSend(phoneNumber, oneTimePin, sms))
                return;

            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                Title = "Enter OTP",
                InputType = Acr.UserDialogs.InputType.NumericPassword,
                CancelText = "Cancel",
                OkText = "Ok",
                Placeholder = "Enter the 5 digit OTP"
            });

            if (!result.Ok)
                return;

            if (result.Text != oneTimePin.ToString())
            {
                DependencyService.Get<IToastMessage>().ShortAlert("Incorrect OTP, please try again");
                return;
            }

            app.AppPhoneNumber = phoneNumber;
            app.IsAppConfigured = true;
            await app.SavePropertiesAsync();
            app.MainPage = new NavigationDrawerPage();
            app.commsManager.RequestConfigsFromServer();
        }
    }
}
