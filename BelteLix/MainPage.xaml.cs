/*
 * Shows the app's main content page, whose layout comes from XAML.
 */
using Xamarin.Forms;

namespace BelteLix
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
