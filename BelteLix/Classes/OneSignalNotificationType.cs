/*
 * Numbers two push notification kinds: normal and activation result.
 */
namespace BelteLix.Classes
{
    public enum OneSignalNotificationType
    {
        NOTIFICATION_TYPE_NORMAL_NOTIFICATION = 0,
        NOTIFICATION_TYPE_ACTIVATION_RESULT = 1
    
    };
}
