/*
 * Writes messages to the Android log at info level under a fixed tag, and counts calls in a static
 * field shared by every instance.
 */
using Android.OS;
using Xamarin.Forms;
using Android.Widget;
using Android.Util;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;

[assembly: Dependency(typeof(JasperLogger))]
namespace BelteLix.Droid.Persistence
{
    public class JasperLogger : IJasperLogger
    {
        private const string LogTag = "JasperLoggerTag";

        private static int messageCount;

        public void LogInfo(string message)
        {
            messageCount++;

            Log.Info(LogTag, message);
        }
    }
}
