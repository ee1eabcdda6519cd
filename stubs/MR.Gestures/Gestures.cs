// Stand-in for MR.Gestures: Forms views with gesture events. On a phone its renderer raises
// them from touches; here the Raise methods are that renderer's part, and a test taps through them.
// Each says whether the view took the touch: one with no handler for it leaves it to the views
// around it.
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

        public bool RaiseTapping() { Tapping?.Invoke(this, new TapEventArgs()); return Tapping != null; }
        public bool RaiseDoubleTapped() { DoubleTapped?.Invoke(this, new TapEventArgs()); return DoubleTapped != null; }
        public bool RaiseLongPressing() { LongPressing?.Invoke(this, new LongPressEventArgs()); return LongPressing != null; }
    }

    public class StackLayout : Xamarin.Forms.StackLayout
    {
        public event EventHandler<LongPressEventArgs> LongPressing;

        public bool RaiseLongPressing() { LongPressing?.Invoke(this, new LongPressEventArgs()); return LongPressing != null; }
    }

    public class Image : Xamarin.Forms.Image
    {
        public event EventHandler<TapEventArgs> Tapping;

        public bool RaiseTapping() { Tapping?.Invoke(this, new TapEventArgs()); return Tapping != null; }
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
