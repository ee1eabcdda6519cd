/*
 * Registers an Android IAudioPlayer with the Xamarin.Forms DependencyService, so shared code that
 * resolves that interface gets an instance of this class.
 */
using System;
using Android.Media;
using Xamarin.Forms;
using Application = Android.App.Application;
using Environment = Android.OS.Environment;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;


[assembly: Dependency(typeof(AudioPlayer))]
namespace BelteLix.Droid.Persistence
{
    public class AudioPlayer : IAudioPlayer
    {
        public AudioPlayer()
        {
        }

        public void PlayAudioFile(string fileName)
        {
        }
    }
}
