/*
 * Keeps a searchable catalogue of VPN locations and turns it into country, city and favourite
 * lists for the view. The SDK's location snapshot goes into a DynamicData source list. The source
 * list is filtered by the throttled Search value and mirrored into a UI-bound collection. A second
 * throttled subscription rebuilds the grouped lists from the source list on a background task, and
 * each newer rebuild cancels the one before it. SDK events update the connection state, the
 * current IP and the visible location. The connect methods hand a chosen row or a recommended
 * location to the SDK or to MainViewModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Caliburn.Micro;
using DynamicData;
using DynamicData.Binding;
using LannoVio;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Extensions;
using ZALNEVEL.Model;
using ZALNEVEL.Properties;

namespace ZALNEVEL.ViewModels
{
    public class ServerViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// The UI-bound mirror of the filtered source list. It is written only by the Bind step on
        /// the dispatcher, so it is read there too.
        /// </summary>
        private readonly ObservableCollectionExtended<ILocation> _items = new ObservableCollectionExtended<ILocation>();

        // Source of locations
        private readonly SourceList<ILocation> _locationsSource = new SourceList<ILocation>();

        /// <summary>
        /// Owned by the most recent list rebuild. Replacing it cancels the previous rebuild, so
        /// only the latest search text can publish lists.
        /// </summary>
        private CancellationTokenSource _updateCts;
        private MainViewModel _mainViewModel;
        private bool darkMode;
        private string colors;
        private ConnectionStatus _connectedState;
        private ListCollectionView _locations;
        private CollectionViewSource _locationsGrouped;
        private ListCollectionView _cities;
        private IPAddress _ipAddress;
        private ListCollectionView _countryLists;
        private ListCollectionView _cityLists;
        private ListCollectionView _favouriteLists;
        private string _searchText;
        private bool _isToggleButtonChecked;
        private string _visibleLocation;
        private string _visibleLocationFlag;
        private string _search;

        public ServerViewModel(ISDK sdk)
        {
            // The SDK is stored before either event is hooked and before RefreshLocationsFromSdk
            // runs, because both read SDK.
            SDK = sdk;
            SDK.VpnConnectionStatusChanged += OnVpnConnectionStatusChanged;
            SDK.UserLocationStatusChanged += SdkOnUserLocationStatusChanged;

            Colors = "#FFF";

            // Single pipeline: filter search -> project to UI collections via DynamicData
            var filter = this.WhenValueChanged(t => t.Search)
                .Throttle(TimeSpan.FromMilliseconds(350))
                .Select(BuildFilter);

            // Rows reach _items only after the throttled filter has produced a predicate.
            // WhenValueChanged supplies the initial Search value, so this happens about 350 ms
            // after construction even with no typing. ClearAndReplace empties the list and refills
            // it on each new predicate. Binding happens on the dispatcher because the view
            // enumerates _items.
            _locationsSource
                .Connect()
                .Filter(filter, ListFilterPolicy.ClearAndReplace)
                .ObserveOnDispatcher()
                .Bind(_items)
                .DisposeMany()
                .Subscribe();

            // Locations is the default view of the same collection that Bind fills, so it follows
            // every filter change without being reassigned.
            Locations = CollectionViewSource.GetDefaultView(_items) as ListCollectionView;

            // Bind from SDK snapshot
            RefreshLocationsFromSdk();

            // Only this SDK type announces catalogue changes. With any other ISDK the lists are
            // built once from the startup snapshot.
            if (SDK is ZALNEVEL.Services.AtomSdk atomSdk)
            {
                atomSdk.LocationsUpdated += OnLocationsUpdated;
            }

            // Uses the same 350 ms throttle as the row filter. Each pause in typing starts one
            // rebuild of the grouped lists and cancels any rebuild still running.
            this.WhenValueChanged(t => t.Search)
                .Throttle(TimeSpan.FromMilliseconds(350))
                .ObserveOnDispatcher()
                .Subscribe(s => { _ = UpdateAllListAsync(s); });

            // Initial build with no search text, started without waiting for it to finish.
            _ = UpdateAllListAsync(null);
        }

        public ISDK SDK { get; }

        public string Hostname { get; }

        public MainViewModel MainViewModel
        {
            get => _mainViewModel;
            set
            {
                if (Equals(_mainViewModel, value)) return;
                _mainViewModel = value;
                OnPropertyChanged(PropertyChangedArgs.MainViewModel);
            }
        }

        public bool DarkMode
        {
            get => darkMode;
            set
            {
                if (darkMode == value) return;
                darkMode = value;
                OnPropertyChanged(PropertyChangedArgs.DarkMode);
            }
        }

        public string Colors
        {
            get => colors;
            set
            {
                if (string.Equals(colors, value, StringComparison.Ordinal)) return;
                colors = value;
                OnPropertyChanged(PropertyChangedArgs.Colors);
            }
        }

        public string Title => "Server";
        public string IconPath => "pack://application:,,,/Resources/Icons/ServerIcon.png";
        public string IconPathSelected => "pack://application:,,,/Resources/driver.png";
        public Style Icon => Helpers.Resource.Get<Style>("HomeIcon");

        public ConnectionStatus ConnectedState
        {
            get => _connectedState;
            set
            {
                if (_connectedState == value) return;
                _connectedState = value;
                OnPropertyChanged(PropertyChangedArgs.ConnectedState);
                // Raises the change through both notification paths, so listeners on either one
                // see it.
                NotifyOfPropertyChange(() => ConnectedState);
            }
        }

        public ListCollectionView Locations
        {
            get => _locations;
            protected set
            {
                if (Equals(_locations, value)) return;
                _locations = value;
                OnPropertyChanged(PropertyChangedArgs.Locations);
            }
        }

        public CollectionViewSource LocationsGrouped
        {
            get => _locationsGrouped;
            private set
            {
                if (Equals(_locationsGrouped, value)) return;
                _locationsGrouped = value;
                OnPropertyChanged(PropertyChangedArgs.LocationsGrouped);
            }
        }

        public ListCollectionView Cities
        {
            get => _cities;
            protected set
            {
                if (Equals(_cities, value)) return;
                _cities = value;
                OnPropertyChanged(PropertyChangedArgs.Cities);
            }
        }

        public IPAddress IPAddress
        {
            get => _ipAddress;
            set
            {
                if (Equals(_ipAddress, value)) return;
                _ipAddress = value;
                OnPropertyChanged(PropertyChangedArgs.IPAddress);
                NotifyOfPropertyChange(() => IPAddress);
            }
        }

        /// <summary>
        /// The setters compare references. The rebuild always assigns a view over a new collection,
        /// so every rebuild notifies the view.
        /// </summary>
        public ListCollectionView countryLists
        {
            get => _countryLists;
            set
            {
                if (ReferenceEquals(_countryLists, value)) return;
                _countryLists = value;
                OnPropertyChanged(PropertyChangedArgs.countryLists);
                NotifyOfPropertyChange(() => countryLists);
            }
        }

        public ListCollectionView cityLists
        {
            get => _cityLists;
            set
            {
                if (ReferenceEquals(_cityLists, value)) return;
                _cityLists = value;
                OnPropertyChanged(PropertyChangedArgs.cityLists);
                NotifyOfPropertyChange(() => cityLists);
            }
        }

        public ListCollectionView favouriteLists
        {
            get => _favouriteLists;
            set
            {
                if (ReferenceEquals(_favouriteLists, value)) return;
                _favouriteLists = value;
                OnPropertyChanged(PropertyChangedArgs.favouriteLists);
                NotifyOfPropertyChange(() => favouriteLists);
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(PropertyChangedArgs.SearchText);
                NotifyOfPropertyChange(() => SearchText);
                // Forwards typed text to Search, which drives both throttled pipelines. Setting
                // Search directly skips SearchText.
                this.Search = _searchText;
            }
        }

        public bool IsToggleButtonChecked
        {
            get => _isToggleButtonChecked;
            set
            {
                if (_isToggleButtonChecked == value) return;
                _isToggleButtonChecked = value;
                OnPropertyChanged(PropertyChangedArgs.IsToggleButtonChecked);
                NotifyOfPropertyChange(() => IsToggleButtonChecked);
            }
        }

        public string VisibleLocation
        {
            get => _visibleLocation;
            set
            {
                if (_visibleLocation == value) return;
                _visibleLocation = value;
                OnPropertyChanged(PropertyChangedArgs.VisibleLocation);
                NotifyOfPropertyChange(() => VisibleLocation);
            }
        }

        public string VisibleLocationFlag
        {
            get => _visibleLocationFlag;
            set
            {
                if (_visibleLocationFlag == value) return;
                _visibleLocationFlag = value;
                OnPropertyChanged(PropertyChangedArgs.VisibleLocationFlag);
                NotifyOfPropertyChange(() => VisibleLocationFlag);
            }
        }

        public string Search
        {
            get => _search;
            set
            {
                if (_search == value) return;
                _search = value;
                OnPropertyChanged(PropertyChangedArgs.Search);
                NotifyOfPropertyChange(() => Search);
            }
        }

        public async Task GoHome(CityList location)
        {
            // Requires MainViewModel to be set. Otherwise this throws when awaited.
            await MainViewModel.GoHomeAsync(location);
        }

        /// <summary>
        /// Picks the selection from the rows currently in _items, which are already filtered by
        /// Search. The saved city is compared to Id, then CityCode, then the saved country is
        /// compared to CountryCode, all ignoring case; the first row is the last resort. Example:
        /// saved city "PAR" with no row whose Id or CityCode is "par", and saved country "fr",
        /// selects the first row with CountryCode "FR". Nothing is selected when _items is empty or
        /// MainViewModel is unset.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            // Preselect based on saved settings, with safe fallbacks.
            var savedCity = ZALNEVEL.Properties.Settings.Default.SelectedCity;
            var savedCountry = ZALNEVEL.Properties.Settings.Default.SelectedCountry;

            ILocation match = null;
            if (!string.IsNullOrWhiteSpace(savedCity))
            {
                match = _items.FirstOrDefault(x =>
                       string.Equals(x.Id, savedCity, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(x.CityCode, savedCity, StringComparison.OrdinalIgnoreCase));
            }

            if (match == null && !string.IsNullOrWhiteSpace(savedCountry))
            {
                match = _items.FirstOrDefault(x => string.Equals(x.CountryCode, savedCountry,
                    StringComparison.OrdinalIgnoreCase));
            }

            if (match == null)
            {
                match = _items.FirstOrDefault(); // first available as final fallback
            }

            if (match != null && MainViewModel != null)
            {
                MainViewModel.SelectedLocationItem = match;
            }

            // Rebuilds the lists with the current search so the view starts with fresh data.
            _ = UpdateAllListAsync(Search);
        }

        public void UpdateAllList(string searchText) => _ = UpdateAllListAsync(searchText);

        /// <summary>
        /// Marks or unmarks a city as favourite, then refreshes the lists here and on the home tab.
        /// </summary>
        public void ToggleFavorite(CityList city)
        {
            if (city.Fav)
                Db.DeleteFavorite(city.Id);
            else
                Db.SaveFavoriteList(new FavoriteCityList { Id = city.Id, Name = city.Name, Code = city.Code, CountryCode = city.CountryCode });
            UpdateAllList(Search);
            MainViewModel?.UpdateHomeFavorites();
        }

        public void UpdateFavoriteList() => _ = UpdateFavoriteListAsync();

        /// <summary>
        /// Builds three lists in stages. It snapshots the source list on the UI thread, groups and
        /// sorts on the thread pool and publishes on the UI thread. Any cancellation or exception
        /// ends the method quietly and leaves the lists published earlier in place.
        /// </summary>
        public async Task UpdateAllListAsync(string searchText)
        {
            // Cancel in-flight update and start a new one
            try
            {
                // Cancel and Dispose sit in a try because an earlier call or OnDeactivate may
                // already have disposed this source.
                _updateCts?.Cancel();
                _updateCts?.Dispose();
            }
            catch { }
            _updateCts = new CancellationTokenSource();
            var token = _updateCts.Token;

            // Snapshot source locations on UI thread
            List<ILocation> snapshot = null;
            try
            {
                // The unfiltered source is copied, because _items may still hold the rows of an
                // earlier search until the separately throttled filter binds. A failure here
                // returns before any list is touched.
                await System.Windows.Application.Current.Dispatcher
                    .InvokeAsync(() => { snapshot = _locationsSource.Items.ToList(); });
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { return; }

            try
            {
                // Offload heavy grouping/projection to background
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    IEnumerable<ILocation> q = snapshot;
                    // The snapshot is the whole source list, so this pass filters it with the text
                    // passed in.
                    if (!string.IsNullOrWhiteSpace(searchText))
                    {
                        var f = BuildFilter(searchText);
                        q = snapshot.Where(f);
                    }

                    token.ThrowIfCancellationRequested();

                    // Favorites set for quick lookup
                    var fav = ZALNEVEL.Model.Db.GetFavoriteList() ?? new List<ZALNEVEL.Model.FavoriteCityList>();
                    // A favourite with a null Id becomes an empty key. Rows with an empty Id are
                    // never flagged, so that key matches nothing.
                    var favSet = new HashSet<string>(fav.Select(x => x.Id ?? string.Empty), StringComparer.OrdinalIgnoreCase);

                    var countryLists = new List<ZALNEVEL.Model.CountryList>();
                    // Rows with a blank CountryCode get no country group but still appear in the
                    // flat city list below. GroupBy uses the default string comparer, so codes
                    // that differ only in case form separate groups.
                    var grouped = q.Where(x => !string.IsNullOrWhiteSpace(x.CountryCode))
                        .GroupBy(x => x.CountryCode)
                        .Select(g =>
                        {
                            // The group's display name and Id come from its first row in snapshot
                            // order, not from the sorted city order.
                            var first = g.FirstOrDefault();
                            var name = first?.Country ?? string.Empty;
                            return new { CountryCode = g.Key, CountryName = name, First = first, Items = g };
                        })
                        .OrderBy(g => g.CountryName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(g => g.CountryCode, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    foreach (var g in grouped)
                    {
                        token.ThrowIfCancellationRequested();
                        // Cities sort by name and then by Id, so duplicate city names keep a
                        // stable order. Fav is set only in this grouped list, not in the flat
                        // list.
                        var cities = g.Items
                            .OrderBy(x => x.City ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(x => x.Id ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .Select(loc => new ZALNEVEL.Model.CityList
                            {
                                Id = loc.Id,
                                Name = loc.City,
                                Code = loc.CityCode,
                                CountryCode = loc.CountryCode,
                                Fav = !string.IsNullOrEmpty(loc.Id) && favSet.Contains(loc.Id)
                            })
                            .ToList();

                        var countryItem = new ZALNEVEL.Model.CountryList
                        {
                            Id = g.First?.Id,
                            Name = g.CountryName,
                            Code = g.CountryCode,
                            CityLists = cities
                        };
                        countryLists.Add(countryItem);
                    }

                    // This flat list contains every filtered row, sorted by country and then city.
                    // Its Fav flags stay at their default.
                    var cityLists = q
                        .OrderBy(x => x.Country ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(x => x.City ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                        .Select(loc => new ZALNEVEL.Model.CityList
                        {
                            Id = loc.Id,
                            Name = loc.City,
                            Code = loc.CityCode,
                            CountryCode = loc.CountryCode
                        })
                        .ToList();

                    return (countryLists, cityLists, fav);
                }, token).ConfigureAwait(false);

                token.ThrowIfCancellationRequested();

                // Apply the result on the UI thread
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, so a rebuild cancelled while it waited for
                    // the dispatcher publishes nothing.
                    token.ThrowIfCancellationRequested();
                    // Each publish wraps new collections rather than editing the current ones.
                    // Each view therefore changes reference and the setters notify.
                    var countryItems = new ObservableCollectionExtended<ZALNEVEL.Model.CountryList>();
                    countryItems.AddRange(result.countryLists);
                    this.countryLists = CollectionViewSource.GetDefaultView(countryItems) as ListCollectionView;

                    var cityItems = new ObservableCollectionExtended<ZALNEVEL.Model.CityList>();
                    cityItems.AddRange(result.cityLists);
                    this.cityLists = CollectionViewSource.GetDefaultView(cityItems) as ListCollectionView;

                    var favItems = new ObservableCollectionExtended<ZALNEVEL.Model.FavoriteCityList>();
                    favItems.AddRange(result.fav);
                    favouriteLists = CollectionViewSource.GetDefaultView(favItems) as ListCollectionView;
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Reloads only the favourites, reading the store on the thread pool and publishing on the
        /// UI thread. It then asks MainViewModel to refresh. A failure keeps the current favourites
        /// and skips that refresh.
        /// </summary>
        private async Task UpdateFavoriteListAsync()
        {
            try
            {
                var fav = await System.Threading.Tasks.Task
                    .Run(() => ZALNEVEL.Model.Db.GetFavoriteList() ?? new List<ZALNEVEL.Model.FavoriteCityList>())
                    .ConfigureAwait(false);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var items = new ObservableCollectionExtended<ZALNEVEL.Model.FavoriteCityList>();
                    items.AddRange(fav);
                    favouriteLists = CollectionViewSource.GetDefaultView(items) as ListCollectionView;
                    MainViewModel?.UpdateHomeFavorites();
                });
            }
            catch (Exception)
            {
                // ignore and keep previous favourites
            }
        }

        /// <summary>
        /// The setters skip notification when a value is unchanged. The explicit notifications make
        /// bindings refresh either way. Dark mode gives "#FFF"; light mode gives "#3A3A3A".
        /// </summary>
        public void UpdateUi()
        {
            DarkMode = Settings.Default.DarkMode;
            Colors = DarkMode ? "#FFF" : "#3A3A3A";
            NotifyOfPropertyChange(() => DarkMode);
            NotifyOfPropertyChange(() => Colors);
        }

        /// <summary>
        /// A blank search returns a predicate that accepts every row, null included. Otherwise the
        /// needle is trimmed once here and not on each row. "  par " becomes "par" and matches a
        /// row whose City is "Paris".
        /// </summary>
        private Func<ILocation, bool> BuildFilter(string searchText)
        {
            // Match the trimmed search text against id/city/country/search name
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return _ => true;
            }

            var needle = searchText.Trim();

            return x =>
            {
                if (x == null)
                {
                    return false;
                }

                // Best-available rows are matched on SearchName alone and skip the HasNode check,
                // so they can stay visible when other rows are hidden.
                if (x is ZALNEVEL.Interfaces.IBestAvailable ba)
                {
                    // For best available, respect its own SearchName case-insensitively
                    return (ba.SearchName ?? string.Empty).CaseInsensitiveContains(needle, StringComparison.CurrentCultureIgnoreCase);
                }

                // Rows for which HasNode() is false are hidden only while a search is active. The
                // blank-search predicate never reaches this check.
                if (!x.HasNode())
                {
                    return false;
                }

                // Multi-dimensional visibility: "location is accessible for me if at least either of it's fields contains key word"
                bool match = (x.Id ?? string.Empty).CaseInsensitiveContains(needle, StringComparison.CurrentCultureIgnoreCase) ||
                             (x.City ?? string.Empty).CaseInsensitiveContains(needle, StringComparison.CurrentCultureIgnoreCase) ||
                             (x.Country ?? string.Empty).CaseInsensitiveContains(needle, StringComparison.CurrentCultureIgnoreCase) ||
                             (x.SearchName ?? string.Empty).CaseInsensitiveContains(needle, StringComparison.CurrentCultureIgnoreCase);
                return match;
            };
        }

        private void OnVpnConnectionStatusChanged(
            ISDK sender,
            ConnectionStatus previous,
            ConnectionStatus current)
        {
            // Only the Connected and Disconnected statuses are recorded. Any other status leaves
            // the last recorded value in place.
            if (current == ConnectionStatus.Connected || current == ConnectionStatus.Disconnected) ConnectedState = current;
        }

        public async Task ConnectFromLocation(ILocation row, object view, MouseButtonEventArgs args)
        {
            // Marks the mouse event handled before the first await, while the event is still
            // routing.
            args.Handled = true; // prevent unbound propagation

            // A best-available row is not passed to the SDK. It calls InitiateConnection(null,
            // true) instead, while an ordinary row is passed with false.
            if (row is IBestAvailable)
            {
                // Attempt to use the recommended location first via SDK extension
                await this.SDK.InitiateConnection(null, true);
                return;
            }

            await this.SDK.InitiateConnection(row, false);
        }

        /// <summary>
        /// Disconnects first and returns to the home view, then looks for a recommended location.
        /// Only the SDK type that offers a recommendation can supply one. Otherwise, or on a null
        /// result, InitiateConnection(null, true) is used. A Disconnect failure propagates because
        /// it sits outside the try.
        /// </summary>
        public async Task QuickConnect()
        {
            await SDK.Disconnect();
            MainViewModel?.GoHome();

            // Resolve the recommended city and update GoHome previews via MainViewModel
            try
            {
                ILocation recommended = null;
                if (SDK is ZALNEVEL.Services.AtomSdk sdkAtom)
                {
                    recommended = await sdkAtom.GetRecommendedLocationAsILocationAsync();
                }

                if (recommended == null)
                {
                    await this.SDK.InitiateConnection(null, true);
                    return;
                }

                // Copies the recommendation into the CityList shape that GoHomeAsync accepts. No
                // Fav flag is set.
                var city = new CityList
                {
                    Id = recommended.Id,
                    Name = recommended.City,
                    Code = recommended.CityCode,
                    CountryCode = recommended.CountryCode
                };
                await this.MainViewModel.GoHomeAsync(city);
            }
            catch (Exception)
            {
                // Any failure while resolving the recommendation or navigating falls back to
                // InitiateConnection(null, true).
                await this.SDK.InitiateConnection(null, true);
            }
        }

        private void SdkOnUserLocationStatusChanged(ISDK sdk, OperationStatus status, NetworkGeolocation args)
        {
            // While there is no connection, the location shows the updating text and the flag and
            // IP are cleared, whatever the event carries.
            if (sdk == null || !sdk.IsConnected)
            {
                VisibleLocation = Properties.Strings.Updating + Properties.Strings.ProgressSuffix;
                VisibleLocationFlag = null;
                IPAddress = null;
                return;
            }

            // The IP is taken even when the location fields are blank. If args is null, the IP
            // becomes null.
            IPAddress = args?.IPAddress;

            if (!string.IsNullOrWhiteSpace(args?.City) &&
                !string.IsNullOrWhiteSpace(args?.Country))
            {
                VisibleLocation = args.City + ", " + args.Country;
                VisibleLocationFlag = args.CountryCode;
                return;
            }

            // Only the country is known, so it is shown alone. If the country is blank too,
            // VisibleLocation and the flag keep their previous values.
            if (string.IsNullOrWhiteSpace(args?.City) &&
                !string.IsNullOrWhiteSpace(args?.Country))
            {
                VisibleLocation = args.Country;
                VisibleLocationFlag = args.CountryCode;
                return;
            }
        }

        /// <summary>
        /// Detaches the catalogue event and cancels any running rebuild. OnActivate attaches the
        /// event again.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            if (SDK is ZALNEVEL.Services.AtomSdk atomSdk)
            {
                atomSdk.LocationsUpdated -= OnLocationsUpdated;
            }
            try
            {
                _updateCts?.Cancel();
                _updateCts?.Dispose();
            }
            catch { }
            // The next UpdateAllListAsync sees null here and creates a new source without
            // cancelling.
            _updateCts = null;
        }

        /// <summary>
        /// Attaches the catalogue event that OnDeactivate detached. Detaching first keeps the
        /// constructor's handler from being added twice.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            if (SDK is ZALNEVEL.Services.AtomSdk atomSdk)
            {
                atomSdk.LocationsUpdated -= OnLocationsUpdated;
                atomSdk.LocationsUpdated += OnLocationsUpdated;
            }
        }

        private void OnLocationsUpdated()
        {
            // The source list is replaced first. The rebuild then uses the current Search so the
            // visible lists keep the active search.
            RefreshLocationsFromSdk();
            // Rebuild lists to reflect new data
            _ = UpdateAllListAsync(this.Search);
        }

        private void RefreshLocationsFromSdk()
        {
            // A null catalogue becomes empty and null rows are dropped, so the filter never
            // receives a null from this path.
            var sdkLocations = SDK.Locations ?? Enumerable.Empty<ILocation>();
            var itemsToAdd = new List<ILocation> { new ZALNEVEL.Services.BestAvailableLocation() };
            itemsToAdd.AddRange(sdkLocations.Where(x => x != null));
            // Clear and AddRange run in one Edit, so subscribers receive a single change set and
            // never see an empty list in between.
            _locationsSource.Edit(updater =>
            {
                updater.Clear();
                updater.AddRange(itemsToAdd);
            });
        }
    }
}
