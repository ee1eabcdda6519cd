/*
 * Removes the app's posted notifications through NotificationManagerCompat, either a single one by
 * the id it was posted with or all of them at once.
 */
using Android.App;
using AndroidX.Core.App;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;
using Xamarin.Forms;
using Application = Android.App.Application;

[assembly: Dependency(typeof(ClearNotf))]
namespace BelteLix.Droid.Persistence
{
    public class ClearNotf : IClearNotf
    {
        public void ClearNot(int NotID)
        {
            NotificationManagerCompat notificationManager = NotificationManagerCompat.From(Application.Context);
            // Cancel matches on the id alone, with no tag.
            notificationManager.Cancel(NotID);
        }

        public void ClearAllNot()
        {
            NotificationManagerCompat notificationManager = NotificationManagerCompat.From(Application.Context);
            notificationManager.CancelAll();
        }
    }
}
