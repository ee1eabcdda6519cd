/*
 * Reports and requests the app's exemption from Android battery optimizations, and is exposed to
 * shared code through the Xamarin.Forms DependencyService. Both methods read the PowerManager and
 * package name from the application context. Both treat devices below API 23 (Marshmallow) as
 * already exempt, since the check only exists from that level on.
 */
using Android.OS;
using Android.Widget;
using Application = Android.App.Application;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;
using Xamarin.Forms;

[assembly: Dependency(typeof(BatteryService))]
namespace BelteLix.Droid.Persistence
{
    public class BatteryService : IBatteryService
    {
        public bool IsIgnoringBatteryOptimizations()
        {
            PowerManager pm = (PowerManager) Application.Context.GetSystemService(Android.Content.Context.PowerService);
            string packageName = Application.Context.PackageName;
            // Below M the query is unavailable, so the method falls through and reports true.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // An exception from the query is also reported as true, so callers treat the app
                // as exempt instead of failing.
                try
                {
                    if (pm.IsIgnoringBatteryOptimizations(packageName))
                    {
                        return true;
                    }
                    return false;
                }
                catch
                {
                    //If there is an exception we just ignore it and continue.
                    return true;
                }
            }
            return true;
        }

        public bool RequestIgnoreBatteryOptimizations()
        {
                PowerManager pm = (PowerManager)Application.Context.GetSystemService(Android.Content.Context.PowerService);
                string packageName = Application.Context.PackageName;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    try
                    {
                        // The system dialog opens only when the app is not already exempt. True is
                        // returned once it is launched, which does not mean the user agreed.
                        if (!pm.IsIgnoringBatteryOptimizations(packageName))
                        {
                            Android.Content.Intent intent = new Android.Content.Intent();
                            intent.SetAction(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                            intent.SetData(Android.Net.Uri.Parse("package:" + packageName));
                            Xamarin.Forms.Forms.Context.StartActivity(intent);
                        }
                    }
                    catch
                    {
                        // This failure path is the only one that returns false, after telling the
                        // user to change the setting by hand.
                        Toast.MakeText(Application.Context, "Ignore battery optimization failed. Please manually ignore battery optimizations for G-REMOTE in system settings.", ToastLength.Long).Show();
                        return false;
                    }
                }
                return true;
        }
    }
}
