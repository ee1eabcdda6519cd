/*
 * Speech contract; NotificationManager calls Speak with a device name or notification text.
 */
using System;

namespace BelteLix.Persistence
{
    public interface ITextToSpeech
    {
        void InitialiseTTS();

        void Speak(String text);
    }
}
