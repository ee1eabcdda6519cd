// Stand-in for Android's ringtone, text-to-speech and AndroidX notification API (Mono.Android,
// AndroidX.Core), as the Droid head calls it. The speaker is the console.
using System;
using Android.Content;
using Android.OS;

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public class AudioAttributes : Java.Lang.Object
    {
    }

    public class Ringtone : Java.Lang.Object
    {
        readonly string title;

        internal Ringtone(string title)
        {
            this.title = title;
        }

        public string GetTitle(Context context) => title;

        public void Play() => Console.WriteLine("[ringtone] " + title);
    }

    /// <summary>The phone's notification sounds: a short fixed list, the first the default.</summary>
    public class RingtoneManager : Java.Lang.Object
    {
        static readonly string[] NotificationTitles = { "Chime", "Bell", "Pop", "Ripple", "Siren" };

        public RingtoneManager(Context context)
        {
        }

        public ICursor Cursor => new ListCursor(NotificationTitles.Length);

        /// <summary>
        /// The type is ignored in this stub, whereas Android's RingtoneManager lists only sounds of
        /// the type set here.
        /// </summary>
        public void SetType(RingtoneType type)
        {
        }

        public Ringtone GetRingtone(int position) => new Ringtone(NotificationTitles[position]);

        /// <summary>
        /// Gives one fixed uri for any type in this stub, whereas Android returns the sound the
        /// person set as the default for that type.
        /// </summary>
        public static Android.Net.Uri GetActualDefaultRingtoneUri(Context context, RingtoneType type) => Android.Net.Uri.Parse("content://media/notification/0");

        // The default notification sound is the only one reached by its uri.
        public static Ringtone GetRingtone(Context context, Android.Net.Uri ringtoneUri) => new Ringtone(NotificationTitles[0]);

        sealed class ListCursor : ICursor
        {
            public ListCursor(int count) { Count = count; }
            public int Count { get; }
            public void Close() { }
        }
    }
}

namespace Android.Content
{
    public interface ICursor
    {
        int Count { get; }
        void Close();
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Error = -1,
        Success = 0
    }

    public enum QueueMode
    {
        Flush = 0,
        Add = 1
    }

    /// <summary>The engine speaks once it is ready; before that, nothing is heard.</summary>
    public class TextToSpeech : Java.Lang.Object
    {
        bool ready;

        public interface IOnInitListener
        {
            void OnInit(OperationResult status);
        }

        /// <summary>The engine is ready once the main thread gets to it, and then says so.</summary>
        public TextToSpeech(Context context, IOnInitListener listener)
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                ready = true;
                listener.OnInit(OperationResult.Success);
            });
        }

        /// <summary>
        /// The rate is ignored and 0 (success) is returned, whereas Android applies the rate to
        /// later speech.
        /// </summary>
        public int SetSpeechRate(float speechRate) => 0;

        public int SetLanguage(Java.Util.Locale loc) => 0;

        public int Speak(string text, QueueMode queueMode, Bundle @params, string utteranceId)
        {
            if (!ready)
                return -1;
            Console.WriteLine("[speech] " + text);
            return 0;
        }

        public int Speak(string text, QueueMode queueMode, System.Collections.Generic.IDictionary<string, string> @params)
        {
            if (!ready)
                return -1;
            Console.WriteLine("[speech] " + text);
            return 0;
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationManagerCompat : Java.Lang.Object
    {
        readonly Android.App.NotificationManager manager;

        NotificationManagerCompat(Android.App.NotificationManager manager)
        {
            this.manager = manager;
        }

        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat((Android.App.NotificationManager)context.GetSystemService(Context.NotificationService));

        public void Cancel(int id)
        {
            lock (manager.Shown)
                manager.Shown.Remove(id);
        }

        public void CancelAll()
        {
            lock (manager.Shown)
                manager.Shown.Clear();
        }
    }
}
