// Stand-in for the OneSignal push SDK (Com.OneSignal): the app's registration with the push
// service and the hand-over of a received push to the handler the app registers.
using System;
using System.Collections.Generic;
using Com.OneSignal.Abstractions;

namespace Com.OneSignal.Abstractions
{
    public enum OSInFocusDisplayOption
    {
        None,
        InAppAlert,
        Notification
    }

    public class OSNotificationPayload
    {
        public string body;
        public Dictionary<string, object> additionalData;
    }

    public class OSNotification
    {
        public int androidNotificationId;
        public OSNotificationPayload payload;
    }

    public delegate void NotificationReceived(OSNotification notification);

    public delegate void IdsAvailableCallback(string playerID, string pushToken);
}

namespace Com.OneSignal
{
    public class OneSignal
    {
        public static OneSignal Current { get; } = new OneSignal();

        // This phone's registration with the push service, made once per process.
        readonly string playerId = Guid.NewGuid().ToString();
        NotificationReceived notificationReceived;

        public class Builder
        {
            readonly OneSignal oneSignal;

            internal Builder(OneSignal oneSignal)
            {
                this.oneSignal = oneSignal;
            }

            public Builder InFocusDisplaying(OSInFocusDisplayOption display) => this;

            public Builder HandleNotificationReceived(NotificationReceived handler)
            {
                oneSignal.notificationReceived = handler;
                return this;
            }

            public void EndInit()
            {
            }
        }

        public Builder StartInit(string appId) => new Builder(this);

        public void IdsAvailable(IdsAvailableCallback callback) => callback(playerId, "push-token-" + playerId);

        /// <summary>The push service delivers a push to the app while it runs.</summary>
        public void Receive(OSNotification notification) => notificationReceived?.Invoke(notification);
    }
}
