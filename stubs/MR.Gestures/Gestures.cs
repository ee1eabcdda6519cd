// Stand-in for MR.Gestures: Forms views with gesture events. On a phone its renderer raises
// them from touches; here the Raise methods are that renderer's part, and a test taps through them.
using System;

namespace MR.Gestures
{
    public class TapEventArgs : EventArgs
    {
    }

    public class LongPressEventArgs : TapEventArgs
    {
    }

    public class AbsoluteLayout : Xamarin.Forms.AbsoluteLayout
    {
        public event EventHandler<TapEventArgs> Tapping;
        public event EventHandler<TapEventArgs> DoubleTapped;
        public event EventHandler<LongPressEventArgs> LongPressing;

        public void RaiseTapping() => Tapping?.Invoke(this, new TapEventArgs());
        public void RaiseDoubleTapped() => DoubleTapped?.Invoke(this, new TapEventArgs());
        public void RaiseLongPressing() => LongPressing?.Invoke(this, new LongPressEventArgs());
    }

    public class StackLayout : Xamarin.Forms.StackLayout
    {
        public event EventHandler<LongPressEventArgs> LongPressing;

        public void RaiseLongPressing() => LongPressing?.Invoke(this, new LongPressEventArgs());
    }

    public class Image : Xamarin.Forms.Image
    {
        public event EventHandler<TapEventArgs> Tapping;

        public void RaiseTapping() => Tapping?.Invoke(this, new TapEventArgs());
    }

    public class Button : Xamarin.Forms.Button
    {
    }
}

namespace MR.Gestures.Android
{
    /// <summary>The licence key is only stored; no key is made or checked here.</summary>
    public static class Settings
    {
        public static string LicenseKey { get; set; }
    }
}
