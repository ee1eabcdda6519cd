/*
 * Shows Android toasts for shared code through the dependency service, using the application
 * context so no activity is needed; the two methods differ only in duration.
 */
using BelteLix;
using BelteLix.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(ToastMessageAndroid))]


namespace BelteLix.Droid
{
    public class ToastMessageAndroid : IToastMessage
    {
      public void LongAlert(string message)
      {
         Android.Widget.Toast.MakeText(Android.App.Application.Context, message, Android.Widget.ToastLength.Long).Show();
      }

      public void ShortAlert(string message)
      {
         Android.Widget.Toast.MakeText(Android.App.Application.Context, message, Android.Widget.ToastLength.Short).Show();
      }
    }
}
