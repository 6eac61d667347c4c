/*
 * Main screen conductor that owns the home, server and settings tabs and keeps connection state,
 * visible location and theme colours in bindable properties. The constructor wires each tab back
 * to this object, subscribes to SDK status events, restores the saved location and applies the
 * theme. OnInitialize then starts any configured startup connection, and QuickConnect or GoHomeAsync
 * select a location, record it in the recent list and hand the connect call to the home tab. The
 * selected location and kill switch live in application settings and are saved as soon as they
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Caliburn.Micro;
using ZALNEVEL.Enums;
using ZALNEVEL.Extensions;
using ZALNEVEL.Helpers;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Model;
using ZALNEVEL.Properties;
using ZALNEVEL.Services;
using LannoVio;
using DynamicData;
using Logger = ZALNEVEL.Services.Logger;

namespace ZALNEVEL.ViewModels
{
    public class MainViewModel : Conductor<IMainScreenTabItem>.Collection.OneActive
    {

        
        /// <summary>
        /// Static, so every instance shares one value, which starts as an empty string rather than
        /// null.
        /// </summary>
        public static string LoginUserName { get; set; } = "";

        private readonly ISDK _sdk;
        private ConnectionStatus _vpnConnectionStatus;
        public IDialogManager Dialog { get; } = null;

        /// <summary>
        /// Routes a property name through the base class's event-args overload, so every setter
        /// below raises PropertyChanged the same way.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public ConnectionStatus VpnConnectionStatus
        {
            get => _vpnConnectionStatus;
            // Like the other setters here, it returns early on an equal value, so bindings only
            // see real changes.
            set
            {
                if (_vpnConnectionStatus == value)
                {
                    return;
                }

                _vpnConnectionStatus = value;
                OnPropertyChanged(nameof(VpnConnectionStatus));
            }
        }
        private bool _darkMode = false;

        public bool DarkMode
        {
            get => _darkMode;
            set
            {
                if (_darkMode == value)
                {
                    return;
                }

                _darkMode = value;
                OnPropertyChanged(nameof(DarkMode));
            }
        }
        /// <summary>
        /// Background colour string, assigned only by UpdateUi from the dark mode setting.
        /// </summary>
        private string _background;

        public string Background
        {
            get => _background;
            set
            {
                if (string.Equals(_background, value, StringComparison.Ordinal))
                {
                    return;
                }

                _background = value;
                OnPropertyChanged(nameof(Background));
            }
        }
        private IPAddress _ipAddress;

        public IPAddress IPAddress
        {
            get => _ipAddress;
            set
            {
                // IPAddress overrides Equals to compare addresses, so two instances with the same
                // address count as unchanged.
                if (Equals(_ipAddress, value))
                {
                    return;
                }

                _ipAddress = value;
                OnPropertyChanged(nameof(IPAddress));
            }
        }
        /// <summary>
        /// Foreground colour string, paired with Background in UpdateUi.
        /// </summary>
        private string _foreground;

        public string Foreground
        {
            get => _foreground;
            set
            {
                if (string.Equals(_foreground, value, StringComparison.Ordinal))
                {
                    return;
                }

                _foreground = value;
                OnPropertyChanged(nameof(Foreground));
            }
        }
        private string _visibleLocation = null;

        public string VisibleLocation
        {
            get => _visibleLocation;
            set
            {
                if (string.Equals(_visibleLocation, value, StringComparison.Ordinal))
                {
                    return;
                }

                _visibleLocation = value;
                OnPropertyChanged(nameof(VisibleLocation));
            }
        }
        private GeneralSettingsViewModel _generalSetting;

        public GeneralSettingsViewModel generalSetting
        {
            get => _generalSetting;
            set
            {
                if (Equals(_generalSetting, value))
                {
                    return;
                }

                _generalSetting = value;
                OnPropertyChanged(nameof(generalSetting));
            }
        }


        private HomeViewModel _homeViewModel;

        public HomeViewModel HomeViewModel
        {
            get => _homeViewModel;
            set
            {
                if (Equals(_homeViewModel, value))
                {
                    return;
                }

                _homeViewModel = value;
                OnPropertyChanged(nameof(HomeViewModel));
            }
        }

        private SettingsViewModel _settingsViewModel;

        public SettingsViewModel SettingsViewModel
        {
            get => _settingsViewModel;
            set
            {
                if (Equals(_settingsViewModel, value))
                {
                    return;
                }

                _settingsViewModel = value;
                OnPropertyChanged(nameof(SettingsViewModel));
            }
        }


        private ServerViewModel _serverViewModel;

        public ServerViewModel ServerViewModel
        {
            get => _serverViewModel;
            set
            {
                if (Equals(_serverViewModel, value))
                {
                    return;
                }

                _serverViewModel = value;
                OnPropertyChanged(nameof(ServerViewModel));
            }
        }

        /// <summary>
        /// Holds the country code reported with the visible location, not a resolved image.
        /// </summary>
        private string _visibleLocationFlag = null;


        public string VisibleLocationFlag
        {
            get => _visibleLocationFlag;
            set
            {
                if (string.Equals(_visibleLocationFlag, value, StringComparison.Ordinal))
                {
                    return;
                }

                _visibleLocationFlag = value;
                OnPropertyChanged(nameof(VisibleLocationFlag));
            }
        }

        private int _selectedIndex = 0;

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }
        private string _selectedLocation = null;

        public string SelectedLocation
        {
            get => _selectedLocation;
            set
            {
                if (string.Equals(_selectedLocation, value, StringComparison.Ordinal))
                {
                    return;
                }

                _selectedLocation = value;
                OnPropertyChanged(nameof(SelectedLocation));
            }
        }

        /// <summary>
        /// Reacts to settings change notifications. Turning the kill switch off also clears
        /// BlockLANTraffic and saves, so LAN blocking is never left on without the kill switch. A
        /// dark mode change re-applies colours and then saves.
        /// </summary>
        public void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Settings.Default.KillSwitch))
            {
                _sdk.AllowOnlyVPNConnectivity = Settings.Default.KillSwitch;
                if (!Settings.Default.KillSwitch)
                {
                    Settings.Default.BlockLANTraffic = false;
                    Settings.Default.Save();
                }
            }

            if (e.PropertyName == nameof(Settings.Default.DarkMode))
            {
                UpdateUi();
                Settings.Default.Save();
            }
        }


        private ILocation _selectedLocationItem = null;


        public ILocation SelectedLocationItem
        {
            get => _selectedLocationItem;
            // A null value is ignored, so this setter cannot clear the selection. Any other new
            // value is passed to the SDK and its id and country code are saved right away, so a
            // restart restores the same location.
            set
            {
                if (Equals(_selectedLocationItem, value))
                {
                    return;
                }
                if(value == null)
                {
                    return;
                }
                _selectedLocationItem = value;
                OnPropertyChanged(nameof(SelectedLocationItem));
                _sdk.SetLocation(value);
                Settings.Default.SelectedCity = value.Id;
                Settings.Default.SelectedCountry = value.CountryCode;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Resolves the city through the SDK by id, shows the home tab, records the city in the
        /// recent list, fills the home tab's labels and then connects. If the SDK has no location
        /// for that id, nothing after the lookup runs.
        /// </summary>
        public async Task GoHomeAsync(CityList location)
        {
            var found = _sdk.GetLocationById(location.Id);
            SelectedLocationItem = found;
            if (found != null)
            {
                // The home tab is assumed to be the first item, which the constructor's casts
                // require.
                ActivateItem(Items.First());
                var activeviewmodel = ActiveItem as HomeViewModel;
                // ConnectedTime is stored as Unix milliseconds in UTC.
                Db.TouchRecent(new RecentItems
                {
                    Id = _selectedLocationItem.Id,
                    Name = _selectedLocationItem.City,
                    Code = _selectedLocationItem.CityCode,
                    CountryCode = _selectedLocationItem.CountryCode,
                    ConnectedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, 5);
                activeviewmodel.UpdateRecentList();
                HomeViewModel = activeviewmodel;
                activeviewmodel.UpdateFavoriteList();
                activeviewmodel.SelectedLocationCountryCode = _selectedLocationItem.CountryCode;
                activeviewmodel.SelectedLocationCountry = _selectedLocationItem.Country;
                // For example, City "Paris" and CityCode "FR1" give "Paris, server- FR1".
                activeviewmodel.SelectedLocationCity = $"{_selectedLocationItem.City}, server- {_selectedLocationItem.CityCode}";

                // The connect call comes last, so the labels and lists are already updated when it
                // starts.
                await activeviewmodel.Connect();
            }
        }
        public void GoServer()
        {
            // Index 1 holds the server tab, as the constructor's casts require.
            ActivateItem(Items[1]);
        }

        public ILocation GetSelectedLocationItem()
        {
            return _selectedLocationItem;
        }

        /// <summary>
        /// Writes the field directly. It raises no change notification, does not call the SDK and
        /// saves no setting.
        /// </summary>
        public void SetSelectedLocationItem(ILocation location)
        {
            _selectedLocationItem = location;
        }

        /// <summary>
        /// The injected tabs must come in the order home, server, settings, because the casts on
        /// indexes 0, 1 and 2 throw InvalidCastException otherwise. Both child references are
        /// assigned before UpdateUi, which calls into them.
        /// </summary>
        public MainViewModel(IEnumerable<IMainScreenTabItem> tabs, ISDK sdk, IDialogManager dialogManager)
        {
            Items.AddRange(tabs);
            var serverTab = (ServerViewModel)Items[1];
            serverTab.MainViewModel = this;
            var homeTab = (HomeViewModel)Items[0];
            homeTab.MainViewModel = this;
            var settingsTab = (SettingsViewModel)Items[2];
            settingsTab.mainViewModel = this;
            ServerViewModel = serverTab;
            _sdk = sdk;
            _sdk.VpnConnectionStatusChanged += OnVpnConnectionStatusChanged;
            _sdk.UserLocationStatusChanged += SdkOnUserLocationStatusChanged;
            Dialog = dialogManager;
            Settings.Default.PropertyChanged += OnSettingsPropertyChanged;
            HomeViewModel = homeTab;
            homeTab.UpdateFavoriteList();

            var saved = Settings.Default.SelectedCity;
            if (!string.IsNullOrWhiteSpace(saved))
            {
                // The saved value is tried first as a location id and then as a city code. If both
                // fail, no location is selected.
                var target = sdk.GetLocationById(saved) ?? sdk.Locations.FirstOrDefault(x => x.CityCode == saved);
                if (target != null)
                {
                    // Going through the setter also sends the location to the SDK and saves the
                    // settings again.
                    SelectedLocationItem = target;
                }
            }

            UpdateUi();

        }

        /// <summary>
        /// NoAction skips the connection. LastLocation passes null to let the SDK choose, and any
        /// other startup type connects to the first location in the SDK's list. The location ping
        /// runs after any startup connection finishes, whatever the startup type.
        /// </summary>
        protected override async void OnInitialize()
        {
            base.OnInitialize();

            if (Settings.Default.StartupType != StartupType.NoAction)
            {
                if (Settings.Default.StartupType == StartupType.LastLocation)
                {
                    await _sdk.InitiateConnection(null, false);
                }
                else
                {
                    await _sdk.InitiateConnection(_sdk.Locations.First(), false);
                }
            }
            await _sdk.Locations.Ping();
        }

        /// <summary>
        /// Sets the IP first. For City "Paris" and Country "France" the text becomes "Paris,
        /// France". With only a country it shows the country. In every other case, including null
        /// args or a city without a country, it shows the updating text and clears the flag and IP.
        /// </summary>
        private void SdkOnUserLocationStatusChanged(ISDK sender, OperationStatus status, NetworkGeolocation args)
        {
            IPAddress = args?.IPAddress;
            if (args?.City != null && args?.Country != null)
            {
                VisibleLocation = args.City + ", " + args.Country;
                VisibleLocationFlag = args.CountryCode;
                return;
            }
            if (args?.City == null)
            {
                if (args?.Country != null)
                {
                    VisibleLocation = args.Country;
                    VisibleLocationFlag = args.CountryCode;
                    return;
                }
            }
            VisibleLocation = $"{Strings.Updating}{Strings.ProgressSuffix}";
            VisibleLocationFlag = null;
            IPAddress = null;
        }

        /// <summary>
        /// Only the current status is kept, and the previous one is ignored.
        /// </summary>
        private void OnVpnConnectionStatusChanged(ISDK sender, ConnectionStatus previous, ConnectionStatus current)
        {
            VpnConnectionStatus = current;
        }

        /// <summary>
        /// Reads dark mode from settings and picks one of two colour pairs. It then pushes the
        /// change to the home and server tabs, so both must already be assigned.
        /// </summary>
        public void UpdateUi()
        {
            DarkMode = Settings.Default.DarkMode;
            if (DarkMode)
            {
                Background = "#404040";
                Foreground = "#FAFAFA";

            }
            else
            {
                Background = "#fafafa";
                Foreground = "#3A3A3A";
            }

            // Propagate visual updates to child view models
            HomeViewModel.UpdateUi();
            ServerViewModel.UpdateUi();
        }

        public void OpenSettingsTab()
        {
            SelectedIndex = 2;
        }

        /// <summary>
        /// The information message is shown before the SDK repair call is awaited.
        /// </summary>
        public async Task InstallOrRepairDrivers()
        {
            Dialog.ShowMessageBox(
                "Driver install/repair is not available with Atom SDK. If you cannot connect, please reinstall the app or contact support.",
                "Information", MessageBoxOptions.Ok);
            await _sdk.TapInstallOrRepair();
        }

        /// <summary>
        /// Shows the home tab and refreshes its favourites.
        /// </summary>
        public void GoHome()
        {
            
            ActivateItem(Items.First());
            // The cast yields null if the first item is not a HomeViewModel.
            var activeviewmodel = ActiveItem as HomeViewModel;
            activeviewmodel.UpdateFavoriteList();
        }

        /// <summary>
        /// Refreshes favourites on the stored home tab without activating it.
        /// </summary>
        public void UpdateHomeFavorites()
        {
            HomeViewModel.UpdateFavoriteList();
        }

        /// <summary>
        /// Backed directly by application settings, so the value survives restarts. Each change is
        /// saved before the notification is raised.
        /// </summary>
        public bool KillSwitch
        {
            get => Settings.Default.KillSwitch;
            set
            {
                if (KillSwitch == value)
                {
                    return;
                }

                Settings.Default.KillSwitch = value;
                Settings.Default.Save();
                OnPropertyChanged(nameof(KillSwitch));
            }
        }

        /// <summary>
        /// Disconnects first, outside the try, so a failing disconnect still propagates to the
        /// caller. A recommended location is only requested when the SDK is the concrete AtomSdk
        /// type. Without one, the SDK is asked to connect with null and true.
        /// </summary>
        public async Task QuickConnect()
        {
            await _sdk.Disconnect();
            try
            {
        
                ActivateItem(Items.First());
                ILocation loc = null;
                if (_sdk is AtomSdk atom)
                {
                    loc = await atom.GetRecommendedLocationAsILocationAsync();
                }
                if (loc == null)
                {
                    await _sdk.InitiateConnection(null, true);
                    return;
                }

                // Builds a CityList only to pass the id on, since GoHomeAsync looks the location
                // up again by id.
                var cityItem = new CityList
                {
                    Id = loc.Id,
                    Name = loc.City,
                    Code = loc.CityCode,
                    CountryCode = loc.CountryCode,
                    Fav = false
                };
                await GoHomeAsync(cityItem);
            }
            catch (Exception)
            {
                await _sdk.InitiateConnection(null, true);
            }
        }

        public void Website()
        {
            // Using ProcessExtensions.LaunchUrl to open hyperlink 
            Resource.Get<Uri>("WebsiteUrl").LaunchUrl();
        }
    }
}
