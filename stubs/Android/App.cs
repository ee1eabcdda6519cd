// Stand-in for Android's application, activity, content and notification API (Mono.Android), as
// the Droid head calls it, with the part of the Android system that starts an app: its process
// (package from the apk's manifest, a data folder), the main activity's lifecycle and broadcasts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        static Application current;

        internal Assembly Apk { get; private set; }
        internal string DataDir { get; private set; }
        internal string Package { get; private set; }
        internal string VersionName { get; private set; }
        internal readonly NotificationManager Notifications = new NotificationManager();

        public static Context Context => current;

        /// <summary>
        /// What Android does when it starts an app's process, here on a fresh phone: the package
        /// and version come from the manifest the apk carries, and the data folder is the app's
        /// own (its personal files folder is Documents there).
        /// </summary>
        public static Application Start(Assembly apk, string dataFolder)
        {
            var manifest = XDocument.Load(apk.GetManifestResourceStream(
                apk.GetManifestResourceNames().First(name => name.EndsWith("AndroidManifest.xml"))));
            XNamespace android = "http://schemas.android.com/apk/res/android";
            Directory.CreateDirectory(Path.Combine(dataFolder, "Documents"));
            System.Environment.SetEnvironmentVariable("HOME", Path.GetFullPath(dataFolder));
            current = new Application
            {
                Apk = apk,
                DataDir = Path.GetFullPath(dataFolder),
                Package = (string)manifest.Root.Attribute("package"),
                VersionName = (string)manifest.Root.Attribute(android + "versionName")
            };
            return current;
        }

        /// <summary>Launches the apk's MainLauncher activity: OnCreate, OnStart, OnResume.</summary>
        public Activity LaunchMainActivity(Bundle savedInstanceState = null)
        {
            var type = Apk.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)Activator.CreateInstance(type);
            Instrumentation.RunOnMainSync(() =>
            {
                activity.PerformCreate(savedInstanceState);
                activity.PerformStart();
                activity.PerformResume();
            });
            return activity;
        }

        internal override Application App => this;
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();

        public bool IsFinishing { get; private set; }

        internal override Application App => (Application)Application.Context;

        /// <summary>
        /// The body is empty, so the theme id is ignored, whereas Android applies the theme to the
        /// activity.
        /// </summary>
        public void SetTheme(int resid)
        {
        }

        /// <summary>
        /// This only sets the flag and prints. No OnPause, OnStop or OnDestroy follows, as it would
        /// on Android once an activity finishes.
        /// </summary>
        public void FinishAffinity()
        {
            IsFinishing = true;
            Console.WriteLine("[activity] finished");
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
        }

        // The system's calls into the activity's lifecycle, made on the main thread.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformRestart() { OnRestart(); OnStart(); }
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
        public void PerformDestroy() => OnDestroy();
    }

    /// <summary>
    /// Runs code on the main thread and waits for it, as Android's instrumentation does; on the
    /// main thread itself it runs at once.
    /// </summary>
    public static class Instrumentation
    {
        public static void RunOnMainSync(Action action)
        {
            // On the main thread the action runs inline here, whereas Android's runOnMainSync
            // throws when called from the main thread.
            if (System.Threading.Thread.CurrentThread == Looper.MainLooper.Thread)
            {
                action();
                return;
            }
            var done = new TaskCompletionSource<bool>();
            new Handler(Looper.MainLooper).Post(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
        Max = 5
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Public = 1
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// Only the id is kept, and the name and importance Android stores on the channel are
        /// dropped. The setters below also do nothing here.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
        }

        public string Id { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }

        public void EnableVibration(bool vibration) { }
        public void EnableLights(bool lights) { }
        public void SetBypassDnd(bool bypassDnd) { }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }

    public class PendingIntent : Java.Lang.Object
    {
        /// <summary>
        /// Every argument is ignored and a blank object comes back, unlike Android, which ties the
        /// pending intent to the given intent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title;
        internal string Text;
        internal string ChannelId;

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context)
            {
            }

            /// <summary>
            /// Only the title, text and channel id are kept. The content intent, icon, defaults and
            /// time are ignored, where Android's builder records them.
            /// </summary>
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetDefaults(NotificationDefaults defaults) => this;
            public Builder SetWhen(long when) => this;
            public Builder SetChannelId(string channelId) { notification.ChannelId = channelId; return this; }
            public Notification Build() => notification;
        }
    }

    /// <summary>
    /// The status bar: the notifications it shows, by id. From API 26 it posts only a notification
    /// on a channel the app created; any other it drops with a warning in the log.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        internal readonly Dictionary<int, Notification> Shown = new Dictionary<int, Notification>();
        readonly HashSet<string> channels = new HashSet<string>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
                channels.Add(channel.Id);
        }

        public void Notify(int id, Notification notification)
        {
            bool onChannel;
            lock (channels)
                onChannel = notification.ChannelId != null && channels.Contains(notification.ChannelId);
            if ((int)Android.OS.Build.VERSION.SdkInt >= 26 && !onChannel)
            {
                Android.Util.Log.Info("NotificationService", "No Channel found for channelId=" + notification.ChannelId);
                return;
            }
            lock (Shown)
                Shown[id] = notification;
            Console.WriteLine("[notification] " + notification.Title + ": " + notification.Text);
        }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        internal abstract Android.App.Application App { get; }

        public string PackageName => App.Package;

        public PackageManager PackageManager => new PackageManager(App);

        public Android.Content.Res.AssetManager Assets => new Android.Content.Res.AssetManager(App);

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case NotificationService: return App.Notifications;
                case PowerService: return new PowerManager();
                default: return null;
            }
        }

        /// <summary>Another app's screen opens; the battery dialog's answer is taken as yes.</summary>
        public void StartActivity(Intent intent)
        {
            Console.WriteLine("[activity] " + intent.Action + " " + intent.Data);
            if (intent.Action == Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations)
                File.AppendAllLines(PowerManager.ExemptedFile, new[] { PackageName });
        }

        /// <summary>Delivers the intent, on the main thread, to each receiver whose filter takes its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            foreach (var type in App.Apk.GetTypes().Where(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action))))
            {
                var receiver = (BroadcastReceiver)Activator.CreateInstance(type);
                new Handler(Looper.MainLooper).Post(() => receiver.OnReceive(App, intent));
            }
        }
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// This sets no target, where Android makes an explicit intent for the given class.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
        }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }
}

namespace Android.Content.Res
{
    /// <summary>The apk's Assets folder, beside the apk.</summary>
    public class AssetManager : Java.Lang.Object
    {
        readonly Android.App.Application app;

        internal AssetManager(Android.App.Application app)
        {
            this.app = app;
        }

        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Path.GetDirectoryName(app.Apk.Location), "Assets", fileName));
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public enum LaunchMode
    {
        SingleInstance = 3
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        readonly Android.App.Application app;

        internal PackageManager(Android.App.Application app)
        {
            this.app = app;
        }

        /// <summary>
        /// The package name and flags are ignored and this app's version is returned, whereas
        /// Android throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, [Android.Runtime.GeneratedEnum] PackageInfoFlags flags) => new PackageInfo { VersionName = app.VersionName };
    }
}
