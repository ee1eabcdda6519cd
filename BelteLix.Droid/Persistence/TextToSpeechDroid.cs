/*
 * Speaks text with Android's text-to-speech engine. The engine is created on the first Speak call,
 * and the pending text is spoken once its init callback reports success.
 */
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;
using Xamarin.Forms;
using Android.Content;
using Android.Speech.Tts;
using Android.OS;
using Application = Android.App.Application;
using Java.Util;

[assembly: Dependency(typeof(TextToSpeechDroid))]
namespace BelteLix.Droid.Persistence
{
    /// <summary>
    /// Deriving from Java.Lang.Object lets this class implement the Java listener interface that is
    /// passed to the engine.
    /// </summary>
    public class TextToSpeechDroid : Java.Lang.Object, ITextToSpeech, TextToSpeech.IOnInitListener
    {
        global::Android.Speech.Tts.TextToSpeech speaker;
        string toSpeak;
        string OnInitToSpeak;

        public async void InitialiseTTS()
        {
        }


        public async void Speak(string text)
        {

            toSpeak = text;

            if (speaker == null)
            {              
                // The first text is parked for OnInit because the engine cannot speak until
                // initialisation completes.
                OnInitToSpeak = text;
                toSpeak = null;
                speaker = new TextToSpeech(Application.Context, this);

            }
            else
            {
                // Flush drops anything still being spoken. The four-argument overload exists from
                // API 21 on.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    speaker.Speak(toSpeak, QueueMode.Flush, null, null);
                }
                else
                {
                    speaker.Speak(toSpeak, QueueMode.Flush, null);
                }
            }
        }

        public void OnInit(OperationResult status)
        {
            if (status.Equals(OperationResult.Success))
            {
                // A rate of 0.85 is slower than the engine's normal rate of 1.0.
                speaker.SetSpeechRate(0.85f);
                speaker.SetLanguage(Locale.English);

                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    speaker.Speak(OnInitToSpeak, QueueMode.Flush, null, null);
                    // Text from a later Speak call made before init finished is queued with Flush,
                    // so it replaces the first text.
                    if(toSpeak != null)
                        speaker.Speak(toSpeak, QueueMode.Flush, null, null);

                }
                else
                {
                    speaker.Speak(OnInitToSpeak, QueueMode.Flush, null);
                    if (toSpeak != null)
                        speaker.Speak(toSpeak, QueueMode.Flush, null);

                }
            }
        }
    }


}
