/*
 * Ends the app by casting the Forms context to an Activity and finishing it together with every
 * activity beneath it in the same task.
 */
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;

using Xamarin.Forms;

[assembly: Dependency(typeof(CloseApplication))]
namespace BelteLix.Droid.Persistence
{
    public class CloseApplication : ICloseApplication
    {
        public void closeApplication()
        {
            var activity = (Android.App.Activity)Forms.Context;
            activity.FinishAffinity();
        }
    }
}
