using Xamarin.Forms;

namespace BelteLix.Tests
{
    /// <summary>Where the drawer's pages stand on the screen.</summary>
    static class Drawer
    {
        public static NavigationDrawerPage Page(Phone phone) => (NavigationDrawerPage)phone.App.MainPage;

        public static NavigationDrawerPageDetail Detail(Phone phone) => (NavigationDrawerPageDetail)((NavigationPage)Page(phone).Detail).CurrentPage;
    }
}
