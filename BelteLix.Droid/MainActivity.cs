/*
 * Android entry point: a single-instance portrait activity that registers notification channels,
 * initialises Xamarin.Forms and its plugins, then loads the shared App. A private broadcast
 * receiver takes JSON payloads from a custom intent action and routes them by type. Normal
 * notifications are stored in the local database once, the matching device is flagged unread, and
 * a tone and optional speech follow. Config messages set a persisted refresh flag. The receiver
 * and the app share state only through DatabaseManager, and the events channel id is shared with
 * LocalNotificationDroid.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using BelteLix.Persistence;
using MR.Gestures.Android;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;


namespace BelteLix.Droid
{
	/// <summary>
	/// SingleInstance keeps one activity instance, and listing Orientation and ScreenSize as
	/// handled changes stops Android from recreating the activity when they change.
	/// </summary>
	[Activity(Label = "G-REMOTE", Icon = "@drawable/icon",  Theme = "@style/splashscreen", MainLauncher = true, 
        ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleInstance, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize)]
	public class MainActivity : FormsAppCompatActivity
	{
		protected override void OnCreate(Bundle bundle)
		{
            // The tab and toolbar layouts are set before base.OnCreate, which uses them when it
            // builds the view.
            TabLayoutResource = Resource.Layout.Tabbar;
			ToolbarResource = Resource.Layout.Toolbar;
            // Android requires window features to be requested before any content is added, so
            // this must stay ahead of base.OnCreate and LoadApplication.
            Window.RequestFeature(WindowFeatures.ActionBar);
            // Replaces the splashscreen theme named in the Activity attribute before any view
            // exists, so the splash theme shows only while launching.
            SetTheme(Resource.Style.main);

            // NotificationChannel exists only from API 26, so older devices skip channel setup.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                InitialiseNotificationChannels();
            }

            // Flags must be set before Forms.Init, or they are ignored.
            Forms.SetFlags("RadioButton_Experimental"); //to allow radio buttons to switch on without a color change selecte
			base.OnCreate(bundle);
            System.Threading.Thread.Sleep(200);
			Forms.Init(this, bundle);
			// Lets plugins such as Permissions find the current activity; it is initialised before
			// LoadApplication so App code can use them at once.
			CrossCurrentActivity.Current.Init(this, bundle);
            ImageCircle.Forms.Plugin.Droid.ImageCircleRenderer.Init();
            Acr.UserDialogs.UserDialogs.Init(this);
            Settings.LicenseKey = "YOUR-MR-GESTURES-LICENSE-KEY";
            // Loaded last, so every renderer, dialog and plugin initialised above is ready when
            // App builds its first page.
            LoadApplication(new App());
            

        }

        /// <summary>
        /// Passes the result to Plugin.Permissions so its pending permission requests can complete;
        /// without this, awaited requests would not finish.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Android keeps a channel's behaviour once it is created, so changing vibration, lights or
        /// sound here does not affect an existing install; only a new channel id would.
        /// </summary>
        void InitialiseNotificationChannels()
        {
            var notificationChannelId = "com.samplevendor.xamarinapp.event";
            var configurationChannelId = "com.samplevendor.xamarinapp.configuration";
            var notificationChannelName = "Events";
            var configChannelName = "Config";

            //create event notification channel
            var notificationChannel = new NotificationChannel(notificationChannelId, notificationChannelName, NotificationImportance.Max);
            notificationChannel.EnableVibration(true);
            notificationChannel.LockscreenVisibility = NotificationVisibility.Public;
            notificationChannel.EnableLights(true);
            notificationChannel.SetBypassDnd(false);
            // On API 26 and later, channel settings override the builder's SetDefaults, so
            // notifications on this channel vibrate but make no sound.
            notificationChannel.SetSound(null, null);

            //create config notification channel
            var configurationChannel = new NotificationChannel(configurationChannelId, configChannelName, NotificationImportance.Default);
            configurationChannel.EnableVibration(false);
            // Secret hides configuration notifications on the lock screen entirely.
            configurationChannel.LockscreenVisibility = NotificationVisibility.Secret;
            configurationChannel.SetSound(null, null);

            //finally register channels with OS
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(notificationChannel);
            notificationManager.CreateNotificationChannel(configurationChannel);
        }
	}

    /// <summary>
    /// Exported = false means only this app's own components can deliver the custom action to the
    /// receiver.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { "samplevendor.xamarinapp.intent.action.CUSTOM_ONE_SIGNAL" })]
    public class OneSignalBroadcastReceiver : BroadcastReceiver
    {
        string LogTag = "GREMOTE_LOGGING";

        public override void OnReceive(Context context, Intent intent)
        {
            // A missing extra leaves jsonString null, and DeserializeObject then throws, which the
            // catch below logs.
            string jsonString = intent.GetStringExtra("NotificationObject");

            try
            {
                // Initialises Forms so the DependencyService lookups for text-to-speech work even
                // when the receiver runs without the activity having started.
                Forms.Init(context, new Bundle());

                // Ignore leaves any property that is null or absent in the JSON at its default of
                // null.
                OneSignalNotification oneNotification = Newtonsoft.Json.JsonConvert.DeserializeObject<OneSignalNotification>(jsonString, new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });

                // Tests run in order and the first match wins, so a type like
                // "CONFIG_NOTIFICATION" goes to ProcessNotification. A type matching none is
                // ignored, and a null type throws into the catch.
                var notificationType = oneNotification.NotificationType;
                if (notificationType.Contains("NOTIFICATION"))
                {
                    ProcessNotification(oneNotification, context);
                }
                else if (notificationType.Contains("IOSTATUS"))
                {
                    ProcessIOChangeNotification(oneNotification);
                }
                else if (notificationType.Contains("AIRTIME"))
                {
                    ProcessAirtimeNotification(oneNotification);
                }
                else if (notificationType.Contains("CONFIG"))
                {
                    ProcessConfigNotification(oneNotification);
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether a bad payload, a parse error or a database error, is
                // logged and swallowed, so the broadcast never crashes the process.
                var logText = "Exception in broadcast receiver, " + ex.ToString();
                Android.Util.Log.Info(LogTag, logText);
            }
        }

        void ProcessNotification(OneSignalNotification oneNotification, Context context)
        {
            var logText = "Process Normal Notification broadcast receiver";
            Android.Util.Log.Info(LogTag, logText);

            var dbMgr = new Classes.DatabaseManager();
            // A null separator splits on whitespace: "A B" gives date "A" and time "B". "A  B",
            // with two spaces, gives an empty time. A value with no whitespace makes time[1]
            // throw.
            var time = oneNotification.NotificationTime.Split((char[])null);

            var notification = new Classes.Notification
            {
                NotificationText = oneNotification.NotificationBody,
                FK_DeviceId = int.Parse(oneNotification.DeviceId),
                NotificationDate = time[0],
                NotificationTime = time[1],
                NotificationDetail = oneNotification.NotificationTitle,
                NotificationReadFlag = 0
            };

            //only insert new notifications, there is a "feature" where OneSignal
            //will continually re-present an old notification (so it's not a notification
            //queue) so this check will eliminate duplicates.
            var existingNotifications = dbMgr.GetNotifications(-1, notification.FK_DeviceId, notification.NotificationDate,
                notification.NotificationTime, notification.NotificationText);

            // The duplicate key is device, date, time and text; the title is not part of it, so
            // two messages that differ only in title count as the same one.
            if (existingNotifications.Count > 0)
                return; //exit

            //insert new notification
            dbMgr.AddNotification(notification);

            //finally, update device name with "Unread Messages" and play ringtone if configured
            var devices = dbMgr.GetDevices(-1, null, null, notification.FK_DeviceId);

            // If no device row matches, the notification stays stored, but no unread flag, tone or
            // speech follows.
            if (devices.Count > 0)
            {
                // Only the first device returned is flagged and used for the tone and speech
                // settings.
                devices[0].NotificationsUnread = true;
                dbMgr.UpdateDevice(devices[0]); //save

                PlayRingtoneAndroid(devices[0].NotificationTone, context);

                //text to speech; device name
                if (devices[0].DeviceNameTextToSpeechEnabled)
                {
                    DependencyService.Get<ITextToSpeech>().Speak(devices[0].DeviceName);
                }

                //text to speech; message
                if (devices[0].NotificationMessageTextToSpeechEnabled)
                {
                    DependencyService.Get<ITextToSpeech>().Speak(notification.NotificationText);
                }
            }
        }

        // Resolves the tone by its title: "Default" plays the system default notification sound.
        // Any other name is looked up by linear scan over the notification ringtones, and the
        // first match plays. If no title matches, the default plays. A null name throws on Equals,
        // and OnReceive catches it.
        void PlayRingtoneAndroid(string ringtoneName, Context context)
        {
            var ringtoneManager = new RingtoneManager(context);
            ringtoneManager.SetType(RingtoneType.Notification);

            // The comparison is case-sensitive, so "default" does not take this branch; it falls
            // to the title scan instead.
            if (ringtoneName.Equals("Default"))
            {
                //do not use GetDefaultManager as it will duplicate/overlap playing notification
                //with crash-alert playback
                var uri = RingtoneManager.GetActualDefaultRingtoneUri(context, RingtoneType.Notification);
                var ringTone = RingtoneManager.GetRingtone(context, uri);
                ringTone.Play();
                return;
            }

            // Reading the cursor supplies the count, and GetRingtone(i) indexes the same rows.
            var cursor = ringtoneManager.Cursor;

            for (int i = 0; i < cursor.Count; i++)
            {
                if (ringtoneManager.GetRingtone(i).GetTitle(context).Equals(ringtoneName))
                {
                    ringtoneManager.GetRingtone(i).Play();
                    return;
                }
            }

            //if ringtone not found then play the default notification ringtone
            var ringtoneUri = RingtoneManager.GetActualDefaultRingtoneUri(context, RingtoneType.Notification);
            var rt = RingtoneManager.GetRingtone(context, ringtoneUri);
            rt.Play();
        }

        void ProcessIOChangeNotification(OneSignalNotification oneNotification)
        {

        }

        void ProcessAirtimeNotification(OneSignalNotification oneNotification)
        {
        }

        void ProcessConfigNotification(OneSignalNotification oneNotification)
        {
            var logText = "Process COnfig Notification broadcast receiver";
            Android.Util.Log.Info(LogTag, logText);

            var dbMgr = new Classes.DatabaseManager();

            //flag that a refresh is required so that all settings and the quick
            //list on the homepage are refreshed when the app is re-opened
            var persistentSettings = dbMgr.GetPersistentSettings("PERSISTENT_SETTING_REFRESH_REQUIRED");
            // If the setting row does not exist, nothing is written, so the flag is never created
            // here.
            if (persistentSettings.Any())
            {
                persistentSettings[0].BooleanField = true;
                dbMgr.UpdatePersistentSetting(persistentSettings[0]);
            }
        }

        // Json.NET matches these properties to JSON names without regard to case, and all of them
        // stay strings even when they hold ids or times.
        class OneSignalNotification
        {
            public string NotificationTitle { get; set; }
            public string NotificationBody { get; set; }
            public string NotificationType { get; set; }
            public string NotificationTime { get; set; }
            public string DeviceId { get; set; }
        }

    }
}
