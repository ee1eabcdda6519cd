/*
 * Turns OneSignal push notifications into local effects. A normal notification is stored for the
 * device named by its DEVICE_ID, marks that device unread, signals the UI on the main thread and,
 * on Android, plays a tone and may speak. An airtime notification overwrites the device's airtime
 * text and raises AirtimeNotificationReceived. A config notification asks the app's comms manager
 * to fetch configs. A static queue of shown notification ids is shared by all instances.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Com.OneSignal.Abstractions;
using System.Collections.Concurrent;

using BelteLix.Persistence;
using SQLite;

namespace BelteLix.Classes
{
    public class NotificationManager
    {
        public const String NOTIFICATION_TAG = "NOTIFICATION";

        public const String ACTIVATION_RESULT_TAG = "PlaceHolder";
        public const String IOSTATUS_TAG = "IOSTATUS";

        public const String AIRTIME_TAG = "AIRTIME";

        public const String CONFIG_TAG = "CONFIG";

        DatabaseManager dbManager;

        public event EventHandler IOStatusNotificationReceived;
        /// <summary>
        /// Copying the delegate first means a subscriber leaving between the check and the call
        /// can't make it null.
        /// </summary>
        protected virtual void RaiseIOStatusNotificationReceived()
        {
            EventHandler handler = IOStatusNotificationReceived;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler AirtimeNotificationReceived;
        protected virtual void RaiseAirtimeNotificationReceived()
        {
            EventHandler handler = AirtimeNotificationReceived;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler ConfigNotificationReceived;
        protected virtual void RaiseConfigNotificationReceived()
        {
            EventHandler handler = ConfigNotificationReceived;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler NotificationReceived;

        public NotificationManager()
        {
            dbManager = new DatabaseManager();
        }

        protected virtual void RaiseNotificationReceived()
        {
            EventHandler handler = NotificationReceived;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Static, so every instance enqueues into and dequeues from the same queue.
        /// </summary>
        static private Queue<int> shownNotificationIds = new Queue<int>();

        /// <summary>
        /// Expects additionalData to hold DEVICE_ID and TIME_SENT. An unknown device ends the
        /// method after the shown-id bookkeeping, before anything is stored.
        /// </summary>
        public void ProcessNotification(OSNotification osNotification)
        {
            var app = Application.Current as App;

            app.AppMsgCount++;

            shownNotificationIds.Enqueue(osNotification.androidNotificationId);

            // Once AppMsgCount exceeds 2, each arrival passes the oldest queued id to ClearNot. On
            // the third arrival the queue holds three ids and the first is cleared, leaving two.
            if (app.AppMsgCount > 2)
                DependencyService.Get<IClearNotf>().ClearNot(shownNotificationIds.Dequeue());

            Dictionary<string,Object> additionalData = osNotification.payload.additionalData;

            String DeviceId = additionalData["DEVICE_ID"].ToString();
            // Split on spaces: the first part is stored as the date and the second as the time, so
            // at least one space is needed.
            String[] NotificationTime = additionalData["TIME_SENT"].ToString().Split(' ');

            String message = osNotification.payload.body;

            List<Device> deviceList = dbManager.GetDevices(DeviceIdOptional: Int32.Parse(DeviceId));

            if (deviceList.Count == 0)
                return;

            Notification notification = new Notification()
            {
                NotificationText = message,
                FK_DeviceId = deviceList[0].DeviceId,
                NotificationTime = NotificationTime[1],
                NotificationDate = NotificationTime[0],
                NotificationDetail = deviceList[0].DeviceName,
                NotificationReadFlag = 0
            };

            // duplicate check
            var dupCheck = dbManager.GetNotifications(NotificationTextOptional: notification.NotificationText, NotificationTimeOptional: notification.NotificationTime, NotificationDateOptional: notification.NotificationDate, FkDeviceIdOptional: notification.FK_DeviceId);

            // All four filters are set, so GetNotifications uses its substring branch; a match for
            // the same device stops everything that follows.
            if (dupCheck.Count > 0)
                return;

            dbManager.AddNotification(notification);
         
            deviceList[0].NotificationsUnread = true;

            // If the first attempt throws, the code below runs while UpdateDevice keeps retrying.
            dbManager.UpdateDevice(deviceList[0]);

            // Subscribers update the UI, so the message and the table event are sent on the main
            // thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                MessagingCenter.Send<NotificationManager>(this, "NotificationsUnreadChanged");
                app.commsManager.raiseNotificationDbEvent();
            });

            // play ringtone
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                  // Speech runs only for the flags set on this device, with the device name spoken
                  // first.
                  DependencyService.Get<ICustomNotification>().PlayRingtoneAndroid(deviceList[0].NotificationTone);

                  // Text to speech
                   if (deviceList[0].DeviceNameTextToSpeechEnabled)
                      DependencyService.Get<ITextToSpeech>().Speak(deviceList[0].DeviceName);

                   if (deviceList[0].NotificationMessageTextToSpeechEnabled)
                     DependencyService.Get<ITextToSpeech>().Speak(notification.NotificationText);
            }
        }

        public void ProcessActivationResult()
        {
        }

        public void ProcessIOChangeNotification(OSNotification osNotification)
        {
        }

        /// <summary>
        /// Stores the body as the device's airtime and prefixes TIME_SENT with 'Last Updated: '. An
        /// unknown DEVICE_ID returns before any change. The event is raised on the calling thread.
        /// </summary>
        public void ProcessAirtimeNotification(OSNotification osNotification) 
        {
            OSNotificationPayload payload = osNotification.payload;
            Dictionary<string, Object> additionalData = payload.additionalData;

            int deviceId = Convert.ToInt32(additionalData["DEVICE_ID"].ToString());
                     
            String timeSent = additionalData["TIME_SENT"].ToString();

            List<Device> deviceList = dbManager.GetDevices(DeviceIdOptional: deviceId);

            if (deviceList.Count == 0)
                return;    
         
            String message = payload.body;

            deviceList[0].DeviceAirtime = message;
            deviceList[0].DeviceAirtimeLastUpdated = "Last Updated: " + timeSent;

            dbManager.UpdateDevice(deviceList[0]);

            RaiseAirtimeNotificationReceived();

            // play ringtone
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                // Plays a file named after the tone with '.mp3' appended, so tone 'chime' plays
                // 'chime.mp3'.
                string ringtoneName = deviceList[0].NotificationTone + ".mp3";
                DependencyService.Get<IAudioPlayer>().PlayAudioFile(ringtoneName);
            }
        }

        /// <summary>
        /// Ignores the notification's content; the fetch is queued on the main thread, and this
        /// method returns before it runs.
        /// </summary>
        public void ProcessConfigNotification(OSNotification osNotification)
        {
            var app = Application.Current as App;

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                app.commsManager.RequestConfigsFromServer();
            });
        }
    }
}
