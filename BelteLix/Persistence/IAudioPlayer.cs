/*
 * Contract for playing a named audio file, such as a tone file.
 */
namespace BelteLix.Persistence
{
    public interface IAudioPlayer
    {
        void PlayAudioFile(string fileName); 
  
    }
}
