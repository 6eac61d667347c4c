/*
 * The home tab: the selected location, connect and disconnect, and the favourite and recent
 * locations read from Db, a click on either connecting to it through MainViewModel.
 */
using System.Threading.Tasks;
using Caliburn.Micro;
using ZALNEVEL.Extensions;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Model;
using ZALNEVEL.Properties;

namespace ZALNEVEL.ViewModels
{
    /// <summary>
    /// This is registered as the first of the three IMainScreenTabItem singletons, and
    /// MainViewModel reads the tabs by index, so it must stay first.
    /// </summary>
    public class HomeViewModel : Screen, IMainScreenTabItem
    {
        private readonly ISDK _sdk;
        private string _selectedLocationCountryCode;
        private string _selectedLocationCountry;
        private string _selectedLocationCity;
        private string _colors;

        public HomeViewModel(ISDK sdk)
        {
            _sdk = sdk;
            // Recents is filled as soon as the object is built, but Favorites stays empty until
            // UpdateFavoriteList is called.
            UpdateRecentList();
        }

        public string Title => "Home";
        public string IconPath => "pack://application:,,,/Resources/Icons/HomeIcon.png";

        /// <summary>
        /// Nothing here sets this property. Connect and ConnectTo dereference it, so calling either
        /// before it is set throws a NullReferenceException.
        /// </summary>
        public MainViewModel MainViewModel { get; set; }

        public BindableCollection<FavoriteCityList> Favorites { get; } = new BindableCollection<FavoriteCityList>();
        public BindableCollection<RecentItems> Recents { get; } = new BindableCollection<RecentItems>();

        public string SelectedLocationCountryCode
        {
            get => _selectedLocationCountryCode;
            set { _selectedLocationCountryCode = value; NotifyOfPropertyChange(() => SelectedLocationCountryCode); }
        }

        public string SelectedLocationCountry
        {
            get => _selectedLocationCountry;
            set { _selectedLocationCountry = value; NotifyOfPropertyChange(() => SelectedLocationCountry); }
        }

        public string SelectedLocationCity
        {
            get => _selectedLocationCity;
            set { _selectedLocationCity = value; NotifyOfPropertyChange(() => SelectedLocationCity); }
        }

        /// <summary>Foreground colour, set by UpdateUi from the dark mode setting.</summary>
        public string Colors
        {
            get => _colors;
            private set { _colors = value; NotifyOfPropertyChange(() => Colors); }
        }

        public void UpdateFavoriteList()
        {
            // The list is cleared before refilling, so calling this again replaces the rows
            // instead of adding duplicates.
            Favorites.Clear();
            Favorites.AddRange(Db.GetFavoriteList());
        }

        public void UpdateRecentList()
        {
            Recents.Clear();
            // Only the top five recent entries from Db are requested, and the list is refreshed
            // the same way by clearing first.
            Recents.AddRange(Db.GetRecentTop(5));
        }

        public void UpdateUi()
        {
            // Dark mode gives "#FFF" for light text, and otherwise "#3A3A3A" for dark grey.
            Colors = Settings.Default.DarkMode ? "#FFF" : "#3A3A3A";
        }

        /// <summary>Dials the location selected on the main screen.</summary>
        public Task Connect() => _sdk.InitiateConnection(MainViewModel.GetSelectedLocationItem(), false);

        public Task disconnectButton() => _sdk.Disconnect();

        /// <summary>Connects to a favourite or recent row by its Id.</summary>
        public Task ConnectTo(object item)
        {
            // A FavoriteCityList gives its Id and a RecentItems gives its Id. Any other object, or
            // null, gives a null id.
            var id = item is FavoriteCityList favorite ? favorite.Id : (item as RecentItems)?.Id;
            // Wrapping the id in a new CityList sends favourite and recent rows down the same
            // GoHomeAsync path.
            return MainViewModel.GoHomeAsync(new CityList { Id = id });
        }
    }
}
