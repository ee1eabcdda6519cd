// Stand-in for Android's OS, runtime and system-service API (Mono.Android), as the Droid head
// calls it. The phone's screen and speaker are the console.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        O = 26,
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at Tiramisu (33) in this stub, whereas Android reports the API level of the
            /// device it runs on.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    /// <summary>
    /// The main thread: one thread that runs everything posted to it in order, with a
    /// SynchronizationContext so awaits on it come back to it, as Android's main looper does.
    /// </summary>
    public sealed class Looper
    {
        static readonly Lazy<Looper> main = new Lazy<Looper>(() => new Looper());
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        public static Looper MainLooper => main.Value;

        public Thread Thread => thread;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        internal void Post(Action action) => queue.Add(action);

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception from a posted action is logged here and the loop goes on,
                    // whereas on Android an uncaught exception on the main thread ends the app.
                    Android.Util.Log.Info("AndroidRuntime", "FATAL EXCEPTION: main " + ex);
                }
            }
        }

        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper looper;
            public LooperContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action)
        {
            looper.Post(action);
            // Always true in this stub, whereas Android's Handler returns false when the looper is
            // quitting and the action will not run.
            return true;
        }
    }

    public class PowerManager : Java.Lang.Object
    {
        /// <summary>Packages the person exempted in the system's battery dialog, kept with the phone's data.</summary>
        internal static string ExemptedFile => System.IO.Path.Combine(((Android.App.Application)Android.App.Application.Context).DataDir, "battery-optimization-exempted");

        public bool IsIgnoringBatteryOptimizations(string packageName) =>
            System.IO.File.Exists(ExemptedFile) && System.Array.IndexOf(System.IO.File.ReadAllLines(ExemptedFile), packageName) >= 0;
    }

    public static class Environment
    {
        public const string DirectoryNotifications = "Notifications";

        /// <summary>Shared storage lies in the app's data folder on this phone.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(System.IO.Path.Combine(((Android.App.Application)Android.App.Application.Context).DataDir, "storage", type));
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Info(string tag, string msg)
        {
            Console.WriteLine("[log " + tag + "] " + msg);
            return 0;
        }
    }
}

namespace Android.Views
{
    public enum WindowFeatures
    {
        ActionBar = 8
    }

    public class Window
    {
        public bool RequestFeature(WindowFeatures featureId) => true;
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short,
        Long
    }

    public class Toast
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => Console.WriteLine("[toast] " + text);
    }
}

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        public static readonly Locale English = new Locale();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}
