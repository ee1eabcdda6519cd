/*
 * Builds a OneSignal notification whose additional data carries a type, device id and send time,
 * and hands it to OneSignal.Current.Receive inside phone.Main, so tests can act as the push
 * service.
 */
using System.Collections.Generic;
using Com.OneSignal;
using Com.OneSignal.Abstractions;

namespace BelteLix.Tests
{
    /// <summary>Pushes as the push service delivers them to the running app.</summary>
    static class Pushes
    {
        /// <summary>
        /// Shared by every delivery and pre-incremented, so the first push gets id 1 and each later
        /// one the next integer.
        /// </summary>
        static int notificationId;

        public static void Deliver(Phone phone, string type, int deviceId, string timeSent, string body) => phone.Main(() =>
            OneSignal.Current.Receive(new OSNotification
            {
                androidNotificationId = ++notificationId,
                payload = new OSNotificationPayload
                {
                    body = body,
                    additionalData = new Dictionary<string, object> { ["NOTIFICATION_TYPE"] = type, ["DEVICE_ID"] = deviceId, ["TIME_SENT"] = timeSent }
                }
            }));
    }
}
