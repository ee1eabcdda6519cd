/*
 * ClearNot takes the notification ids that NotificationManager queues.
 */
namespace BelteLix.Persistence
{
    public interface IClearNotf
    {
        void ClearNot(int NotID);
        void ClearAllNot();
    }
}
