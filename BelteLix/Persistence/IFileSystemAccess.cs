/*
 * Contract for creating a notifications directory and copying a named file.
 */
namespace BelteLix.Persistence
{
    public interface IFileSystemAccess
    {
        void CreateNotificationsDirectory();
        void CopyNotificationFile(string filename);
    }
}
