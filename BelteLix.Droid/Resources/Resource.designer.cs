// Checked in where Xamarin.Android's build would make it from Resources/ (aapt's R).
namespace BelteLix.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int icon = 0x7f020000;
        }

        public partial class Id
        {
            public const int sliding_tabs = 0x7f050000;
            public const int toolbar = 0x7f050001;
        }

        public partial class Layout
        {
            public const int Tabbar = 0x7f030000;
            public const int Toolbar = 0x7f030001;
        }

        public partial class Style
        {
            public const int main = 0x7f040000;
            public const int splashscreen = 0x7f040001;
        }
    }
}
