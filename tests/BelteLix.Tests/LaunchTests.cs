/*
 * Checks the app's start-up across relaunches of one Phone: a fresh install lands on the login
 * page, settings written on the main thread carry into the next launch, and both the new-version
 * flag and a later push player id trigger a config request, counted from the printed toasts. A
 * separate theory checks how an IO state code picks a state name, and that codes it does not list
 * keep the text that was sent.
 */
using BelteLix.Classes;
using Xamarin.Forms;
using Xunit;

namespace BelteLix.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void NewInstallOpensLoginAndConfiguredInstallOpensTheDrawer()
        {
            using (var phone = new Phone())
            {
                phone.Launch();
                // Settings are written inside Main because the app's code and properties live on
                // the main thread; the relaunch reads them back from the same data folder.
                phone.Main(() =>
                {
                    Assert.IsType<LoginPage>(((NavigationPage)phone.App.MainPage).CurrentPage);
                    Assert.True(phone.App.AppSettingsAllowNotifications);
                    Assert.NotEqual(App.ONESIGNAL_PLAYER_ID_UNAVAILABLE, phone.App.AppOneSignalPlayerId);
                    phone.App.AppPhoneNumber = "27821234567";
                    phone.App.IsAppConfigured = true;
                    phone.App.AppMsgCount = 3;
                    phone.App.IsAppNewVersion = true;
                });

                // Settings survive the restart; the new version key asks for configs once.
                phone.Relaunch();
                phone.Main(() =>
                {
                    Assert.IsType<NavigationDrawerPage>(phone.App.MainPage);
                    Assert.Equal("27821234567", phone.App.AppPhoneNumber);
                    // The message count was written as 3 but reads 0 after the relaunch, so the
                    // launch resets it.
                    Assert.Equal(0, phone.App.AppMsgCount);
                });
                // Waiting for both devices lets the config request from the version flag finish
                // before the next relaunch, which must not ask again, so the toast count stays at
                // one.
                phone.WaitFor(() => phone.Devices().Count == 2, "configs downloaded");
                phone.Relaunch();
                phone.Settle();
                Assert.Equal(1, phone.Count("[toast] Requesting Button Configurations..."));

                // A configured app that had no push player id asks for configs when one comes.
                phone.Main(() => phone.App.Properties.Remove("AppOneSignalPlayerId"));
                // With the stored player id removed, the launch gets one again and, because the
                // app is configured, asks for configs a second time; counts add up over the whole
                // Phone's output.
                phone.Relaunch();
                phone.Settle();
                Assert.Equal(2, phone.Count("[toast] Requesting Button Configurations..."));
                // The battery-optimisation request is printed once over all three launches,
                // because its flag is reset only when the Phone is built.
                Assert.Equal(1, phone.Count("[activity] android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS package:com.samplevendor.xamarinapp"));

                // A local notification goes out on the channel the launch created.
                phone.Main(() => DependencyService.Get<ILocalNotification>().SendLocalNotification("G-REMOTE", "Gate opened", System.DateTime.Now));
                Assert.Equal(1, phone.Count("[notification] G-REMOTE: Gate opened"));
            }
        }
    }

    public class IOStateCodeTests
    {
        [Theory]
        [InlineData(88, "Armed")]
        [InlineData(98, "Armed")]
        [InlineData(89, "Disarmed")]
        [InlineData(99, "Disarmed")]
        [InlineData(48, "Opening")]
        [InlineData(49, "Open")]
        [InlineData(50, "Closing")]
        [InlineData(51, "Closed")]
        [InlineData(52, "Running")]
        [InlineData(100, "as sent")]
        [InlineData(53, "as sent")]
        public void StateCodesPickTheStateName(int code, string expected)
        {
            // IOState starts as marker text, so a code with no name can be seen to leave it
            // untouched; the two arguments give the names used for the armed and disarmed codes.
            var io = new IOStates.IO { IOState = "as sent", IOStateID = code };
            io.SetIOStateName("Armed", "Disarmed");
            Assert.Equal(expected, io.IOState);
        }
    }
}
