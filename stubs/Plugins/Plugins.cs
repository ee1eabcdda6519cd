// Stand-ins for the small device plugins: Plugin.Vibrate (the vibrator), Plugin.Messaging (the
// SMS composer), ModernHttpClient (the native HTTP handler), and the Android entry points of
// Plugin.Permissions, Plugin.CurrentActivity and ImageCircle.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Vibrate.Abstractions
{
    public interface IVibrate
    {
        void Vibration(TimeSpan? duration = null);
    }
}

namespace Plugin.Vibrate
{
    public static class CrossVibrate
    {
        public static Abstractions.IVibrate Current { get; } = new Vibrator();

        sealed class Vibrator : Abstractions.IVibrate
        {
            public void Vibration(TimeSpan? duration = null) =>
                Console.WriteLine("[vibrate] " + (duration ?? TimeSpan.FromMilliseconds(500)).TotalMilliseconds + " ms");
        }
    }
}

namespace Plugin.Messaging
{
    public interface ISmsTask
    {
        bool CanSendSms { get; }
        void SendSms(string recipient = null, string message = null);
    }

    public interface IMessaging
    {
        ISmsTask SmsMessenger { get; }
    }

    public static class CrossMessaging
    {
        public static IMessaging Current { get; } = new Messaging();

        sealed class Messaging : IMessaging, ISmsTask
        {
            public ISmsTask SmsMessenger => this;
            public bool CanSendSms => true;
            public void SendSms(string recipient = null, string message = null) => Console.WriteLine("[sms " + recipient + "] " + message);
        }
    }
}

namespace ModernHttpClient
{
    /// <summary>
    /// Real networking. Where BELTELIX_GATEWAY_URL is set, every request goes to that base
    /// address instead, keeping its path and query, so the app reaches a gateway on this machine.
    /// </summary>
    public class NativeMessageHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var gateway = Environment.GetEnvironmentVariable("BELTELIX_GATEWAY_URL");
            if (!string.IsNullOrEmpty(gateway))
                request.RequestUri = new Uri(new Uri(gateway), request.RequestUri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }
    }
}

namespace ImageCircle.Forms.Plugin.Droid
{
    public static class ImageCircleRenderer
    {
        public static void Init()
        {
        }
    }
}
