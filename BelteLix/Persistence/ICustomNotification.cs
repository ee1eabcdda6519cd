/*
 * Contract for listing and playing ringtones; PlayRingtoneAndroid receives the device's
 * NotificationTone when a notification arrives on Android.
 */
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace BelteLix.Persistence
{
    public interface ICustomNotification
    {
        Task<ObservableCollection<ToneSelectionPage.ToneContainer>> GetRingtones(string selectedTone);
        void PlayRingtoneAndroid(string ringtoneName);
        void PlayRingtoneOnSelection(string ringtoneName, int ringtonePosition);
    }
}
