/*
 * Drives the login page as a person would: taps and entries run on the main thread, OTP messages
 * are read from what the gateway recorded as sent, and the code is typed at the app's prompt
 * through Phone.Type. The first test covers an empty number, a wrong code and a right one that
 * configures the app and opens the drawer. The second checks that the country picked on the
 * countries page sets the selected server before the OTP goes out.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BelteLix.Classes;
using Xamarin.Forms;
using Xunit;

namespace BelteLix.Tests
{
    public class LoginTests
    {
        [Fact]
        public void OneTimePinConfiguresTheAppWithTheNumber()
        {
            using (var phone = new Phone())
            {
                phone.Launch();
                var login = phone.Main(() => (LoginPage)((NavigationPage)phone.App.MainPage).CurrentPage);

                // With the entry empty, the tap is refused with a toast and nothing reaches the
                // gateway.
                phone.Main(() => Phone.Tap(login, "Send OTP by SMS"));
                Assert.Equal(1, phone.Count("[toast] Please enter your phone number"));
                Assert.Empty(phone.Gateway.Sent);

                // A number of 12 digits makes the request an odd length; it arrives whole.
                phone.Main(() =>
                {
                    Phone.Find<Entry>(login).Single().Text = "278212345678";
                    Phone.Tap(login, "Send OTP by WhatsApp");
                });
                phone.WaitFor(() => phone.Gateway.Sent.Count == 1, "the OTP sent");
                Assert.StartsWith("[whatsapp 278212345678] Welcome to G-REMOTE. Your OTP is ", phone.Gateway.Sent[0]);
                Assert.EndsWith(" entering this code in the G-REMOTE App.", phone.Gateway.Sent[0]);
                // The typed line is read by the app's prompt through the console input; a wrong
                // code is refused by toast and leaves the app unconfigured.
                phone.Type("00000");
                phone.WaitFor(() => phone.Output.Contains("[toast] Incorrect OTP, please try again"), "a wrong OTP refused");
                Assert.False(phone.Main(() => phone.App.IsAppConfigured));

                phone.Main(() =>
                {
                    Phone.Find<Entry>(login).Single().Text = "27821234567";
                    Phone.Tap(login, "Send OTP by SMS");
                });
                phone.WaitFor(() => phone.Gateway.Sent.Count == 2, "the OTP sent");
                // The regex takes the five-digit code from the second sent message, which also
                // confirms the SMS channel and the number; typing it completes the login.
                phone.Type(Regex.Match(phone.Gateway.Sent[1], @"\[sms 27821234567\] .*OTP is (\d{5})\.").Groups[1].Value);
                phone.WaitFor(() => phone.App.MainPage is NavigationDrawerPage, "the drawer shown");
                // The drawer appears before the device list is filled, so the test also waits for
                // both devices before checking settings.
                phone.WaitFor(() => phone.Devices().Count == 2, "the devices downloaded");
                phone.Main(() =>
                {
                    Assert.True(phone.App.IsAppConfigured);
                    Assert.Equal("27821234567", phone.App.AppPhoneNumber);
                    // No country was chosen, so the default server is kept.
                    Assert.Equal(CommsManager.SA_SERVER, phone.App.AppServerSelection);
                });
            }
        }

        [Fact]
        public void TheCountryChosenPicksTheServerThatSendsTheOneTimePin()
        {
            using (var phone = new Phone())
            {
                phone.Launch();
                var login = phone.Main(() => (LoginPage)((NavigationPage)phone.App.MainPage).CurrentPage);
                phone.Main(() =>
                {
                    // The country selector is found as the only stack layout on the page with
                    // exactly one gesture recogniser; tapping it pushes the countries page.
                    var countryRow = Phone.Find<StackLayout>(login).Single(row => row.GestureRecognizers.Count == 1);
                    ((TapGestureRecognizer)countryRow.GestureRecognizers[0]).SendTapped(countryRow);
                });
                // Selecting a country pops back to the login page, which the next block checks
                // with Assert.Same.
                phone.Main(() => ((CountriesPage)((NavigationPage)phone.App.MainPage).CurrentPage).Countries.SelectedItem = "Australia");
                phone.Main(() =>
                {
                    Assert.Same(login, ((NavigationPage)phone.App.MainPage).CurrentPage);
                    Phone.Find<Entry>(login).Single().Text = "61412345678";
                    Phone.Tap(login, "Send OTP by SMS");
                });
                phone.WaitFor(() => phone.Gateway.Sent.Count == 1, "the OTP sent");
                Assert.Equal(CommsManager.AUS_SERVER, phone.Main(() => phone.App.AppServerSelection));
                // A wrong code lets the prompt finish instead of waiting until the keyboard reader
                // gives up after ten seconds and returns null.
                phone.Type("00000");
                phone.WaitFor(() => phone.Output.Contains("[toast] Incorrect OTP, please try again"), "the prompt answered");
            }
        }
    }
}
