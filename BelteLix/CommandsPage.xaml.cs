/*
 * Sends fixed text commands by SMS to the phone number of the device currently selected in the
 * app. The constructor looks up the device records for the selected id and, when the first one is
 * not marked admin, replaces the scroll view's content with a notice label. OnAppearing loads that
 * device's phone number into DeviceMobileNumber each time the page is shown. Every button and
 * image handler then passes that number and a command word to SendCommandSms. The recharge and
 * USSD handlers first prompt for text and append it after a dot.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Messaging;

using BelteLix.Classes;
using System.Collections.Generic;
using Plugin.Vibrate;
using Acr.UserDialogs;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml.Diagnostics;


namespace BelteLix
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CommandsPage : ContentPage
	{
        /// <summary>
        /// Set only in OnAppearing, and stays null if no device record matched; SendCommandSms then
        /// sends nothing, though it still vibrates.
        /// </summary>
        string DeviceMobileNumber;

        /// <summary>
        /// This one manager serves both the constructor's admin check and OnAppearing's number
        /// lookup.
        /// </summary>
        DatabaseManager DbManager = new DatabaseManager();

        public CommandsPage ()
		{
			InitializeComponent ();

            var theApp = Xamarin.Forms.Application.Current as App;


            // Only the first returned record is examined; an empty list leaves the XAML-defined
            // content in place.
            List<Classes.Device> DevicesAccess = DbManager.GetDevices(-1, null, null, theApp.AppSelectedDeviceId);
            if(DevicesAccess.Count > 0)
            {
                // Any value other than 1, such as 0 or 2, is treated as not admin.
                if(DevicesAccess[0].DeviceAdmin != 1)
                {
                    Label NotAdminNoticeLabel = new Label
                    {
                        Text = "You can only send SMS commands if your access number is on an admin profile.",
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        FontSize = Xamarin.Forms.Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    };

                    var stack = new StackLayout
                    {
                        Padding = 20,
                    };
                    stack.Children.Add(NotAdminNoticeLabel);
                    // Assigning Content discards whatever the XAML placed inside scrollView, so
                    // the notice is all that shows there.
                    scrollView.Content = stack;
                    
                }
            }


        }

        protected override void OnAppearing()
        {


            base.OnAppearing();

            var theApp = Xamarin.Forms.Application.Current as App;

            // Running on every appearance picks up a number that changed while the page was
            // hidden.
            List<Classes.Device> DevicesList = DbManager.GetDevices(-1, null, null, theApp.AppSelectedDeviceId);
            if (DevicesList.Count > 0)
            {

                // If the list is empty, the earlier number is kept rather than cleared.
                DeviceMobileNumber = DevicesList[0].DevicePhoneNumber;
            }


        }


        /// <summary>
        /// Vibrates for 100 ms on every call, including when the number is null or no SMS can be
        /// sent. A plus sign is put in front of the number, so "12345" is sent to "+12345".
        /// </summary>
        private async void SendCommandSms(string number, string message)
        {
            CrossVibrate.Current.Vibration(TimeSpan.FromMilliseconds(100));

            if (number != null)
            {

                // Platforms other than Android and iOS match neither branch and send nothing.
                if (Xamarin.Forms.Device.RuntimePlatform == "Android")
                {
                    var smsMessenger = CrossMessaging.Current.SmsMessenger;
                    // When CanSendSms is false the send is skipped with no message to the user.
                    if (smsMessenger.CanSendSms)
                    {
                        smsMessenger.SendSms("+" + number, message);
                    }


                }

                else if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
                {
                    var smsMessenger = CrossMessaging.Current.SmsMessenger;
                    if (smsMessenger.CanSendSms)
                    {
                        smsMessenger.SendSms("+" + number, message);
                    }
                }
            }


        }

        /// <summary>
        /// Each command has a button handler and an image tap handler that send the same text, so
        /// both controls behave identically.
        /// </summary>
        private void RestartButton_Clicked(object sender, EventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"REBOOT");
        }

        private void RebootImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            SendCommandSms(DeviceMobileNumber, "REBOOT");
        }

        private void NetworkInfoButton_Clicked(object sender, EventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"NET");
        }

        private void NetworkInfoImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"NET");
        }

        private void StatusButton_Clicked(object sender, EventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"STATUS");
        }

        private void DeviceStatusImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"STATUS");
        }

        private void FormatButton_Clicked(object sender, EventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"REBOOT.FORMAT");
        }

        private void FormatImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"REBOOT.FORMAT");
        }

        private void NetworkBalanceButton_Clicked(object sender, EventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"BALANCE");
        }

        private void NetworkBalanceImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"BALANCE");
        }

        private void IoStatusButton_Clicked(object sender, EventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"IO");
        }

        private void IoStatusImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            SendCommandSms(DeviceMobileNumber,"IO");
        }

        /// <summary>
        /// Cancelling the prompt makes result.Ok false, so nothing is sent and there is no
        /// vibration.
        /// </summary>
        private async void BalanceRechargeButton_Clicked(object sender, EventArgs e)
        {
            var result = await UserDialogs.Instance.PromptAsync(

                new PromptConfig()
                {
                    Title = "Enter balance recharge USSD",
                    InputType = InputType.Default,
                    CancelText = "Cancel",
                    OkText = "Ok",
                    Placeholder = "Eg, *100*01*Recharge PIN#"
                }
                );

            if (result.Ok)
            {

                await Task.Delay(100);
                // The entered text is appended unchanged after "RECHARGE.", so entering
                // *100*01*1234# sends "RECHARGE.*100*01*1234#". Empty input still sends
                // "RECHARGE.".
                SendCommandSms(DeviceMobileNumber,"RECHARGE." + result.Text);
            }

        }

        /// <summary>
        /// Same prompt, wait and message as BalanceRechargeButton_Clicked, used for the image tap.
        /// </summary>
        private async void BalanceRechargeImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            var result = await UserDialogs.Instance.PromptAsync(

                new PromptConfig()
                {
                    Title = "Enter balance recharge USSD",
                    InputType = InputType.Default,
                    CancelText = "Cancel",
                    OkText = "Ok",
                    Placeholder = "Eg, *100*01*Recharge PIN#"
                }
                );

            if (result.Ok)
            {

                await Task.Delay(100);
                SendCommandSms(DeviceMobileNumber,"RECHARGE." + result.Text);
            }

        }

        private async void RunUSSDButton_Clicked(object sender, EventArgs e)
        {
            var result = await UserDialogs.Instance.PromptAsync(

                new PromptConfig()
                {
                    Title = "Enter USSD",
                    InputType = InputType.Default,
                    CancelText = "Cancel",
                    OkText = "Ok",
                    Placeholder = "Eg, *100#"
                }
                );

            if (result.Ok)
            {

                await Task.Delay(100);
                // The entered text follows "RUNUSSD." unchanged, so *100# is sent as
                // "RUNUSSD.*100#".
                SendCommandSms(DeviceMobileNumber,"RUNUSSD." + result.Text);
            }
        }

        /// <summary>
        /// Mirrors RunUSSDButton_Clicked for the image tap, with the same prompt, cancel handling
        /// and message format.
        /// </summary>
        private async void RunUSSDImage_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            var result = await UserDialogs.Instance.PromptAsync(

                new PromptConfig()
                {
                    Title = "Enter USSD",
                    InputType = InputType.Default,
                    CancelText = "Cancel",
                    OkText = "Ok",
                    Placeholder = "Eg, *100#"
                }
                );

            if (result.Ok)
            {

                await Task.Delay(100);
                SendCommandSms(DeviceMobileNumber,"RUNUSSD." + result.Text);
            }
        }
    }
}
