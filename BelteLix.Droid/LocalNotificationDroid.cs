/*
 * Builds and posts an Android notification immediately for shared code, which reaches it through
 * the Xamarin.Forms dependency service. Tapping it opens MainActivity. On API 26 and later the
 * channel id here must match the one MainActivity registers, or nothing is shown.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using BelteLix;
using BelteLix.Droid;
using Xamarin.Forms;
using Application = Android.App.Application;

[assembly: Dependency(typeof(LocalNotificationDroid))]

namespace BelteLix.Droid
{
    public class LocalNotificationDroid: ILocalNotification
    {
        public void SendLocalNotification(string title, string text, DateTime time)
        {
            var intent = new Intent(Application.Context, typeof(MainActivity));
            // OneShot lets the pending intent fire only once; request code 0 means later calls
            // reuse the same pending intent slot.
            var pendingIntent = PendingIntent.GetActivity(Application.Context, 0, intent, PendingIntentFlags.OneShot);
            // SetWhen only sets the timestamp shown on the notification; the notification is still
            // posted at once, not scheduled for that time.
            var notificationBuilder = new Notification.Builder(Android.App.Application.Context)
                .SetContentIntent(pendingIntent)
                .SetContentTitle(title)
                .SetContentText(text)
                .SetSmallIcon(Resource.Drawable.icon)
                .SetDefaults(NotificationDefaults.Sound | NotificationDefaults.Vibrate)
                .SetWhen(new DateTimeOffset(time).ToUnixTimeMilliseconds());
            // From API 26 a notification is posted only on a channel: the events channel that
            // MainActivity creates.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                notificationBuilder.SetChannelId("com.samplevendor.xamarinapp.event");
            }

            var notification = notificationBuilder.Build();
            var manager = Application.Context.GetSystemService(Context.NotificationService) as NotificationManager;
            // The fixed id 0 means each new notification replaces the one still on screen instead
            // of stacking beside it.
            manager.Notify(0, notification);
        }

    }
}
