/*
 * Shows a fixed list of country names in a list view declared in the page's XAML and exposes that
 * list view to other code. The constructor first runs InitializeComponent, which loads the XAML
 * and assigns the listViewCountries field, and only then builds the collection and binds it,
 * because before that call the field is still null.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;

namespace BelteLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CountriesPage : ContentPage
    {
        /// <summary>
        /// ItemsSource is bound to this instance once, in the constructor, so assigning a new
        /// collection here later does not change what the list view shows.
        /// </summary>
        public ObservableCollection<String> Items { get; set; }
        public CountriesPage()
        {
            InitializeComponent();
            // Entries appear in exactly this order because nothing sorts them: South Africa first,
            // then the rest alphabetically.
            Items = new ObservableCollection<String> {
                "South Africa",
                "Angola",
                "Australia",
                "Bahrain",
                "Barbados",
                "Benin",
                "Botswana",
                "Brazil",
                "Burkina Faso",
                "Burundi",
                "Cameroon",
                "Chile",
                "China",
                "Colombia",
                "Costa Rica",
                "Cyprus",
                "Democratic Republic of Congo",
                "Dominican Republic",
                "Ecuador",
                "Egypt",
                "Equatorial Guinea",
                "Ethiopia",
                "France",
                "Gabon",
                "Germany",
                "Ghana",
                "Greece",
                "Ireland",
                "Italy",
                "Ivory Coast",
                "Jamaica",
                "Jordan",
                "Kenya",
                "Kuwait",
                "Lesotho",
                "Malawi",
                "Malaysia",
                "Mali",
                "Mauritius",
                "Mexico",
                "Mozambique",
                "Myanmar",
                "Namibia",
                "New Caledonia",
                "New Zealand",
                "Nigeria",
                "Pakistan",
                "Panama",
                "Philippines",
                "Qatar",
                "Republic of the Congo",
                "Reunion Island",
                "Rwanda",
                "Senegal",
                "Seychelles",
                "Sierra Leone",
                "Somaliland",
                "Spain",
                "Sudan",
                "Swaziland",
                "Sweden",
                "Tanzania",
                "Thailand",
                "Uganda",
                "United Arab Emirates",
                "United Kingdom",
                "Vanuatu",
                "Venezuela",
                "Vietnam",
                "Zambia",
                "Zimbabwe"
            };
            // Because the source is an ObservableCollection, later Add or Remove calls on Items
            // update the list rows.
            listViewCountries.ItemsSource = Items;
        }
        /// <summary>
        /// Returns the same ListView instance the page displays, so other code can work with the
        /// live control.
        /// </summary>
        public ListView Countries
        {
            get { return listViewCountries; }
        }
    }
}
