/*
 * Wraps an AtomManager as the app's VPN service. The constructor configures the manager from
 * resources, starts a background load of protocols, countries and cities, and hooks its Connected,
 * Disconnected and DialError events to update shared state. Login validates the account through
 * _wlApi, hands the returned VPN credentials to the manager and waits briefly for that inventory.
 * The cached lists then feed Locations, AvailableProtocols and the city, country and protocol
 * choices made by Connect, which therefore needs the inventory loaded first. Status changes are
 * posted to the WPF dispatcher, and while connected a background loop reports the public IP every
 * minute.
 */
using Atom.Core.Models;
using Atom.SDK.Net;
using Atom.SDK.Core;
using Atom.SDK.Core.Models;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZALNEVEL.Enums;
using ZALNEVEL.Extensions;
using ZALNEVEL.Helpers;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Properties;

namespace ZALNEVEL.Services
{
    /// <summary>
    /// Fields are touched from the UI thread, thread-pool tasks and the manager's event handlers.
    /// For that reason the connection flags go through _stateLock, and the inventory lists are
    /// replaced wholesale under _cacheLock rather than changed in place.
    /// </summary>
    public sealed class AtomSdk : ISDK, IDisposable
    {
        private readonly AtomManager _atom;
        private bool _disposed;
        /// <summary>
        /// Connect sets this to the requested or recommended location before dialling. The
        /// Connected handler replaces it with the location the manager reports, which is null if
        /// that lookup fails, and Disconnected clears it.
        /// </summary>
        private ConnectionInformation? _activeConnection;
        /// <summary>
        /// Read and written only in UpdateConnStatus, which sends it as the previous value
        /// alongside the new one.
        /// </summary>
        private ConnectionStatus _lastConnStatus;
        private bool _isConnecting;
        private bool _isConnected;
        /// <summary>
        /// Owned by the public IP loop: StartGeoLoop replaces it, and StopGeoLoop cancels, disposes
        /// and nulls it.
        /// </summary>
        private CancellationTokenSource? _geoCts;
        /// <summary>
        /// Connect installs a fresh source for each attempt through SetCancellationTokenSource, and
        /// Cancel triggers it.
        /// </summary>
        private CancellationTokenSource? _cts;

        // --- Async inventory cache (NEVER call GetCountries/GetCities on UI thread) ---
        private readonly object _stateLock = new();
        private readonly object _cacheLock = new();  // guards reads/writes of _cachedX collections
        /// <summary>
        /// Readers copy or search these lists while holding _cacheLock; writers swap in new lists
        /// instead of mutating the old ones.
        /// </summary>
        private volatile List<Country> _cachedCountries = new();
        private volatile List<City> _cachedCities = new();
        private volatile List<Protocol> _cachedProtocols = new();
        /// <summary>
        /// The prefetch sets this only when countries, cities and protocols are all non-empty; the
        /// blocking loader sets it from countries and cities alone.
        /// </summary>
        private volatile bool _inventoryLoaded;

        // Legacy WL API
        private readonly GalvaLixApi _wlApi = new();

        // --- Locations cache ---
        private readonly object _locLock = new();
        private volatile List<ILocation> _locationsCache = new();
        /// <summary>
        /// Becomes true after the first successful BuildLocationsCache and stays true; later
        /// rebuilds only replace the list.
        /// </summary>
        private volatile bool _locationsBuilt;

        // Raised on the dispatcher after the locations cache is rebuilt
        public event Action? LocationsUpdated;
        // Disconnect awaiter (used during safety timer)
        private readonly object _disconnectLock = new();
        /// <summary>
        /// Disconnect creates this before calling the manager, and the Disconnected handler
        /// completes and clears it. RunContinuationsAsynchronously stops the awaiting code from
        /// running inline inside that event handler.
        /// </summary>
        private TaskCompletionSource<bool>? _disconnectTcs;

        public bool IsDisposed => _disposed;

        /// <summary>
        /// An empty token is only logged, not rejected, so initialization still proceeds with it.
        /// </summary>
        public AtomSdk()
        {
            var atomSecretKey = Resource.Get<string>("AtomSecretKey");
            var atomApiUrl = Resource.Get<string>("AtomApiURL");
            if (string.IsNullOrWhiteSpace(atomSecretKey))
            {
                Log.Warning("AtomSecretKey is empty. Make sure resources are loaded correctly.");
            }
            var config = new AtomConfiguration(
                atomToken: atomSecretKey,
                hubPackageName: "AtomSDKService",
                hubClass: "AtomSDK",
                relativeAppDataDir: "AtomSDK"
            );
            // When the URL resource is blank, the configuration keeps its own BaseUrl.
            if (!string.IsNullOrWhiteSpace(atomApiUrl))
            {
                config.BaseUrl = new Uri(atomApiUrl);
            }

            // Initialization must come before the prefetch task and the event wiring below, since
            // both use _atom.
            _atom = AtomManager.Initialize(config);

            // Prefetch heavy inventory on a BACKGROUND task
            _ = Task.Run(async () =>
            {
                // Exceptions are logged here so the fire-and-forget task does not fault
                // unobserved. A failure leaves the caches empty until Login loads them.
                try { await PrefetchInventoryAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { Log.Warning(ex, "PrefetchInventoryAsync failed"); }
            });

            // Wire SDK events
            _atom.Connected += (s, e) =>
            {
                // Flags change before the status event is queued, so UI handlers see IsConnected
                // already true.
                IsConnecting = false;
                IsConnected = true;

                // The event args are not read. The location is fetched from the manager instead,
                // and Location may be null while connected if that fetch fails.
                var connected = TryWrapLocationFromEvent(e);
                _activeConnection = new ConnectionInformation
                {
                    Location = connected
                };
                UpdateConnStatus(ConnectionStatus.Connected);
                // Start dynamic public IP monitoring on connect
                StartGeoLoop();
            };

            _atom.Disconnected += (s, e) =>
            {
                // The location is cleared on any disconnect, including one the user did not
                // request.
                IsConnecting = false;
                IsConnected = false;
                _activeConnection = null;
                UpdateConnStatus(ConnectionStatus.Disconnected);
                // Stop public IP polling when disconnected
                StopGeoLoop();

                // unblock any Disconnect() waiter
                lock (_disconnectLock)
                {
                    // TrySetResult tolerates a waiter that has already timed out. Nulling the
                    // field afterwards means a later Disconnected event with no pending call
                    // completes nothing.
                    _disconnectTcs?.TrySetResult(true);
                    _disconnectTcs = null;
                }
            };

            // _activeConnection is left holding the candidate location that Connect stored.
            _atom.DialError += (s, e) =>
            {
                IsConnecting = false;
                IsConnected = false;
                UpdateConnStatus(ConnectionStatus.Failed);
                // Stop public IP polling on dial error
                StopGeoLoop();
            };
        }
        public CancellationTokenSource? GetCancellationTokenSource() => _cts;
        public void SetCancellationTokenSource(CancellationTokenSource cts)
        {
            // Errors while disposing the previous source are ignored, so replacing it cannot fail.
            try { _cts?.Dispose(); } catch { }
            _cts = cts;
        }
        // ---------------- ISDK state ----------------
        public bool IsConnected
        {
            // Locked because the manager's event handlers write these from other threads.
            get { lock (_stateLock) return _isConnected; }
            private set { lock (_stateLock) _isConnected = value; }
        }

        public bool IsConnecting
        {
            get { lock (_stateLock) return _isConnecting; }
            private set { lock (_stateLock) _isConnecting = value; }
        }

        public ConnectionInformation? ActiveConnectionInformation => _activeConnection;

        public ILocation? SelectedLocation { get; private set; }

        public void SetLocation(ILocation location) => SelectedLocation = location;

        /// <summary>
        /// These flags are only stored here; BuildProps reads the leak-protection and kill-switch
        /// choices from Settings.Default.
        /// </summary>
        public bool AllowOnlyVPNConnectivity { get; set; }
        public bool AllowLANTraffic { get; set; }
        public bool DisableDNSLeakProtection { get; set; }
        public bool DisableIPv6LeakProtection { get; set; }
        public bool AllowLocalAdaptersWhenConnected { get; set; }

        public event SDKChangeEventHandler<ConnectionStatus> VpnConnectionStatusChanged;
        public event SDKStateEventHandler<AuthenticationStatus> AuthenticationStatusChanged;
        public event SDKUserLocationEventHandler UserLocationStatusChanged;

        // ---------------- Locations ----------------
        public IEnumerable<ILocation> Locations
        {
            get
            {
                // A built but empty cache falls through to a rebuild. The rebuild returns early
                // while no cities are cached, so callers can still receive an empty list.
                if (_locationsBuilt && _locationsCache is { Count: > 0 })
                    return _locationsCache;

                // Rebuilding here reads only the cached lists and never calls the SDK, so it can
                // run on the UI thread.
                BuildLocationsCache();
                return _locationsCache;
            }
        }

        // ---------------- Protocols ----------------
        public IDictionary<NetworkConnectionType, bool> AvailableProtocols
        {
            get
            {
                List<Protocol> snapshot;
                lock (_cacheLock)
                    snapshot = _cachedProtocols.ToList();

                var slugs = snapshot
                    .Select(p => (p?.ProtocolSlug ?? p?.Name ?? string.Empty).ToLowerInvariant())
                    .ToList();

                // Matching is by substring, so one entry can mark several types. An empty cache
                // leaves only Automatic true.
                var hasWireGuard = slugs.Any(x => x.Contains("wireguard") || x == "wg");
                var hasOpenVpn = slugs.Any(x => x.Contains("openvpn") || x.Contains("ovpn"));
                var hasIkev2 = slugs.Any(x => x.Contains("ikev2") || x.Contains("ike"));

                return new Dictionary<NetworkConnectionType, bool>
                {
                    { NetworkConnectionType.Automatic, true },
                    { NetworkConnectionType.WireGuard, hasWireGuard },
                    { NetworkConnectionType.OpenVPN, hasOpenVpn },
                    { NetworkConnectionType.IKEv2, hasIkev2 }
                };
            }
        }

        // ---------------- Auth ----------------
        public void Login(string username, string password)
        {
            // Blank input throws before any status event, so no InProgress is raised for it.
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username is required.");
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Password is required.");

            AuthenticationStatusChanged?.Invoke(this, AuthenticationStatus.InProgress);

            try
            {
                // Blocks the calling thread on the account check. The username is trimmed, but the
                // password is passed unchanged.
                var result = _wlApi.ValidateAndFetchAccountBlocking(username.Trim(), password);
                if (!result.Success)
                    throw new InvalidOperationException(result.ErrorMessage ?? "Login failed.");

                // The VPN credentials from the account result, not the ones the user typed, are
                // given to the manager.
                _atom.Credentials = new Credentials(
                    userName: result.VpnUsername!,
                    password: result.VpnPassword!
                );

                // If the inventory is still missing after the wait, this returns silently and
                // login still reports Authenticated.
                EnsureInventoryLoadedBlocking(TimeSpan.FromSeconds(10)); // max 10s

                AuthenticationStatusChanged?.Invoke(this, AuthenticationStatus.Authenticated);

                // Refresh inventory in the background after login
                _ = Task.Run(async () =>
                {
                    try { await PrefetchInventoryAsync(CancellationToken.None).ConfigureAwait(false); }
                    catch { /* ignore */ }
                });
            }
            catch
            {
                // Any failure in the block, including credential setup or inventory loading,
                // reports NotAuthenticated and rethrows the original exception with its stack
                // intact.
                AuthenticationStatusChanged?.Invoke(this, AuthenticationStatus.NotAuthenticated);
                throw; // bubble generic error
            }
        }

        public void Logout()
        {
            // Disconnect is not awaited, so NotAuthenticated is raised while the disconnect may
            // still be in progress.
            Disconnect();
            AuthenticationStatusChanged?.Invoke(this, AuthenticationStatus.NotAuthenticated);
        }

        // ---------------- Connect / Disconnect / Cancel ----------------
        public async Task Connect(ILocation location = null, bool useSmartDialing = false, bool useOptimization = false)
        {
            // Each attempt gets its own token source, and the previous one is disposed.
            SetCancellationTokenSource(new CancellationTokenSource());

            // Connecting is reported before planning, so a planning error moves the status from
            // Connecting to Failed.
            UpdateConnStatus(ConnectionStatus.Connecting);

            try
            {
                BuildProtocolPlan(out var primary, out var secondary, out var tertiary);

                // _activeConnection holds the same location that is passed to the manager
                if (location == null)
                {
                    // A null location dials the recommended one. It may be null when the
                    // recommendation fails or has no city, and BuildProps then uses the first
                    // available country.
                    var rec = await GetRecommendedLocationAsILocationAsync();
                    _activeConnection = new ConnectionInformation { Location = rec };
                    location = rec;
                }
                else
                {
                    _activeConnection = new ConnectionInformation { Location = location };
                }
                var props = BuildProps(location, primary, secondary, tertiary, useSmartDialing, useOptimization);

                IsConnected = false;
                IsConnecting = true;

                // The blocking dial runs on the thread pool. After this, the state flags change
                // only through the event handlers or the catch below.
                await Task.Run(() => _atom.Connect(props)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into Failed but not rethrown, so awaiting Connect
                // never throws.
                Log.Error(ex, "AtomSdk.Connect failed");
                IsConnecting = false;
                IsConnected = false;
                UpdateConnStatus(ConnectionStatus.Failed);
            }
        }

        public async Task Disconnect()
        {
            Task waitTask = null;
            try
            {
                // Disconnecting is reported only for an active connection or attempt, but the
                // manager is always told to disconnect.
                if (IsConnected || IsConnecting)
                    UpdateConnStatus(ConnectionStatus.Disconnecting);

                // create/await a Disconnected completion
                lock (_disconnectLock)
                {
                    // Created before calling the manager, so a Disconnected event raised
                    // synchronously inside _atom.Disconnect still finds it.
                    _disconnectTcs = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    waitTask = _disconnectTcs.Task;
                }

                // The wait below returns after 15 seconds even if Disconnected never arrives, and
                // that case is not reported any differently.
                _atom.Disconnect();

                // Safety wait so we never hang forever if event is missed
                await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(15))).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AtomSdk.Disconnect failed");
                UpdateConnStatus(ConnectionStatus.Failed);
            }
        }

        public void Cancel()
        {
            try
            {
                // The token is cancelled first and the manager second. If the first call throws,
                // the second is skipped and the error is only logged.
                _cts?.Cancel();
                _atom.Cancel();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AtomSdk.Cancel failed");
            }
        }

        public void Dispose()
        {
            // Only the connect token source and the IP loop are released; the manager and its
            // event subscriptions are left in place.
            if (_disposed) return;
            _disposed = true;
            try { _cts?.Dispose(); } catch { }
            StopGeoLoop();
        }
        // ---------------- Helpers ----------------
        private VPNProperties BuildProps(
            ILocation? location,
            Protocol? primary,
            Protocol? secondary,
            Protocol? tertiary,
            bool useSmartDialing,
            bool useOptimization)
        {
            VPNProperties props;

            // Only AtomLocation carries data to resolve. Any other ILocation, or null, dials the
            // first available country.
            if (location is AtomLocation al)
            {
                var city = ResolveCity(al);
                if (city != null)
                {
                    // A resolved city takes priority; the country constructor is used only when no
                    // city matches.
                    props = new VPNProperties(city, primary);
                }
                else
                {
                    // Fallback: use country constructor
                    var country = ResolveCountryFromLocation(al) ?? GetAnyCountry();
                    props = new VPNProperties(country, primary);
                }
            }
            else
            {
                var country = GetAnyCountry();
                props = new VPNProperties(country, primary);
            }

            props.SecondaryProtocol = secondary;
            props.TertiaryProtocol = tertiary;
            props.UseSmartDialing = useSmartDialing;
            props.UseOptimization = useOptimization;
            // Both leak protections and the kill switch come from saved Settings, with the Disable
            // flags inverted.
            props.DoCheckInternetConnectivity = false;
            props.EnableDNSLeakProtection = !Settings.Default.DisableDNSLeakProtection;
            props.EnableIPv6LeakProtection = !Settings.Default.DisableIPv6LeakProtection;
            props.EnableIKS = Settings.Default.KillSwitch;
            return props;
        }
        private void BuildProtocolPlan(out Protocol? primary, out Protocol? secondary, out Protocol? tertiary)
        {
            List<Protocol> snapshot;
            lock (_cacheLock)
                snapshot = _cachedProtocols.ToList();
            if (snapshot == null || snapshot.Count == 0)
                throw new InvalidOperationException("No protocols available from Atom SDK.");

            primary = null; secondary = null; tertiary = null;

            var protoSel = Settings.Default.ConnectionProtocol;     // NetworkConnectionType
            var ovpnProto = Settings.Default.OpenVpnProtocol;       // NetworkProtocolType

            // Each variable keeps the last matching protocol in list order, so with two UDP
            // entries the later one wins.
            Protocol wg = null, ike = null, udp = null, tcp = null;

            foreach (var p in snapshot)
            {
                var name = "";

                // Here the name is preferred over the slug, the reverse of AvailableProtocols.
                if (p.Name != null)
                    name = p.Name.ToLower();

                else if (p.ProtocolSlug != null)
                    name = p.ProtocolSlug.ToLower();
                // The checks are independent, so a name containing both "ike" and "udp" fills both
                // slots.
                if (name.Contains("wireguard")) wg = p;
                if (name.Contains("ike")) ike = p;       // ikev2/ipsec
                if (name.Contains("udp")) udp = p;
                if (name.Contains("tcp")) tcp = p;
            }

            // Any slot can be null when no protocol matches. For example, choosing WireGuard with
            // no wireguard entry leaves primary null.
            if (protoSel == NetworkConnectionType.WireGuard)
            {
                primary = wg;
                secondary = udp;   // WG over UDP
                tertiary = ike;
            }
            else if (protoSel == NetworkConnectionType.IKEv2)
            {
                primary = ike;
                secondary = udp;   // IKEv2/IPsec typically UDP
                tertiary = tcp;
            }
            else if (protoSel == NetworkConnectionType.OpenVPN)
            {
                // Picks UDP or TCP from the OpenVpnProtocol setting; any value other than UDP
                // picks TCP.
                primary = (ovpnProto == NetworkProtocolType.UDP) ? udp : tcp;
                secondary = ike;
                tertiary = null;
            }
            else // Automatic
            {
                primary = wg ?? udp ?? ike;  // prefer WireGuard first, else UDP, else IKE
                secondary = udp;   // fallbacks
                tertiary = ike;
            }
        }

        /// <summary>
        /// Tries, in order: the City stored on the location, a numeric id looked up in the cache
        /// and then the SDK, and finally a match on name and country slug in the cache. Returns
        /// null when all of these fail.
        /// </summary>
        private City? ResolveCity(AtomLocation al)
        {
            if (al == null) return null;

            // An AtomLocation that carries its Atom City uses it directly
            if (al.AtomCity != null && al.AtomCity.Id > 0 && !string.IsNullOrWhiteSpace(al.AtomCity.Name))
                return al.AtomCity;

            // Try by CityCode / Id string as int
            if (int.TryParse(al.CityCode, out var cityId) || int.TryParse(al.Id, out cityId))
            {
                lock (_cacheLock)
                {
                    var hit = _cachedCities.FirstOrDefault(x => x.Id == cityId);
                    if (hit != null) return hit;
                }

                // Called outside the lock, so a slow SDK response does not hold up other cache
                // readers.
                var fromSdk = _atom.GetCities()?.FirstOrDefault(x => x.Id == cityId);
                if (fromSdk != null) return fromSdk;
            }

            // Missing values become empty strings, so a location with no name matches only a city
            // whose name is empty.
            var name = al.Name ?? string.Empty;
            var cc = al.CountryCode ?? string.Empty;
            lock (_cacheLock)
                return _cachedCities.FirstOrDefault(x =>
                    string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.CountrySlug, cc, StringComparison.OrdinalIgnoreCase));
        }

        private Country? ResolveCountryFromLocation(AtomLocation al)
        {
            if (al == null) return null;
            var slug = al.CountryCode ?? string.Empty;
            if (string.IsNullOrWhiteSpace(slug)) return null;

            lock (_cacheLock)
                return _cachedCountries.FirstOrDefault(c =>
                    string.Equals(c.CountrySlug, slug, StringComparison.OrdinalIgnoreCase));
        }

        private Country GetAnyCountry()
        {
            lock (_cacheLock)
            {
                var first = _cachedCountries.FirstOrDefault();
                if (first != null) return first;
            }
            // Falls back to a direct SDK call when the cache is empty and throws if that also
            // returns nothing, which Connect turns into Failed.
            var any = _atom.GetCountries()?.FirstOrDefault();
            if (any == null)
                throw new InvalidOperationException("No countries available from Atom SDK.");
            return any;
        }

        /// <summary>
        /// The argument is ignored. Any exception, including one from a null connected location,
        /// yields null.
        /// </summary>
        private ILocation? TryWrapLocationFromEvent(object e)
        {
            try
            {
                var conn = _atom.GetConnectedLocation();
                return new AtomLocation(conn.City, conn.Country?.Name);
            }
            catch { }
            return null;
        }

        private void UpdateConnStatus(ConnectionStatus current)
        {
            // Not locked. The previous and current pair is captured before dispatching, so the
            // queued handler sees the values of this call.
            var previous = _lastConnStatus;
            _lastConnStatus = current;
            // Marshal event to UI thread if present
            if (Application.Current?.Dispatcher is { } dispatcher)
                dispatcher.BeginInvoke(new Action(() => VpnConnectionStatusChanged?.Invoke(this, previous, current)));
        }

        private async Task PrefetchInventoryAsync(CancellationToken token)
        {
            // Yield once so callers can pre-subscribe if needed
            await Task.Yield();

            // All three lists are fetched without holding the lock and then swapped in together,
            // so readers never see a mix of old and new lists.
            var protocols = _atom.GetProtocols() ?? new List<Protocol>();
            var countries = _atom.GetCountries() ?? new List<Country>();
            var cities = _atom.GetCities() ?? new List<City>();

            bool loaded;
            lock (_cacheLock)
            {
                _cachedProtocols = protocols.ToList();
                _cachedCountries = countries.ToList();
                _cachedCities = cities.ToList();
                loaded = _cachedCountries.Count > 0 && _cachedCities.Count > 0 && _cachedProtocols.Count > 0;
                _inventoryLoaded = loaded;
            }

            // Build locations once inventory is in
            if (loaded)
                BuildLocationsCache();
        }
        private void BuildLocationsCache()
        {
            lock (_locLock)
            {
                // Reads the volatile field without _cacheLock, so it sees the latest list
                // reference.
                if (_cachedCities is null || _cachedCities.Count == 0)
                    return;

                // Make a dictionary for quick country-name lookup
                var countriesBySlug = (_cachedCountries ?? new List<Country>())
                    .Where(c => !string.IsNullOrWhiteSpace(c.CountrySlug))
                    .ToDictionary(c => c.CountrySlug!, c => c, StringComparer.OrdinalIgnoreCase);

                // Build the UI-friendly list from AtomLocation
                var list = _cachedCities
                    .Select(city =>
                    {
                        // A city whose slug matches no country is kept, with a null country name.
                        countriesBySlug.TryGetValue(city.CountrySlug ?? string.Empty, out var country);
                        return (ILocation)new AtomLocation(city, country?.Name);
                    })
                    .ToList();

                _locationsCache = list;
                _locationsBuilt = true;
            }

            // Notify VMs/UI on dispatcher
            var app = System.Windows.Application.Current;
            if (app == null) return;
            var d = app.Dispatcher;
            if (d == null) return;
            d.BeginInvoke(new Action(() =>
            {
                try { LocationsUpdated?.Invoke(); }
                catch { /* ignore UI errors */ }
            }));
        }

        private void EnsureInventoryLoadedBlocking(TimeSpan timeout)
        {
            if (_inventoryLoaded) return;

            var start = DateTime.UtcNow;
            // Retries every 100 ms. The timeout is checked only between attempts, so one slow SDK
            // call can overrun it.
            while (!_inventoryLoaded && (DateTime.UtcNow - start) < timeout)
            {
                try
                {
                    var protocols = _atom.GetProtocols() ?? new List<Protocol>();
                    var countries = _atom.GetCountries() ?? new List<Country>();
                    var cities = _atom.GetCities() ?? new List<City>();

                    lock (_cacheLock)
                    {
                        _cachedProtocols = protocols.ToList();
                        _cachedCountries = countries.ToList();
                        _cachedCities = cities.ToList();
                        // Only countries and cities are required here, so login can finish with an
                        // empty protocol list.
                        _inventoryLoaded = _cachedCountries.Count > 0 && _cachedCities.Count > 0;
                    }

                    if (_inventoryLoaded) break;
                }
                catch { /* ignore and retry until timeout */ }

                // Sleeps on the calling thread, which is Login's thread.
                Thread.Sleep(100);
            }
        }
        // ---------------- Public IP monitor (Geo loop) ----------------
        private void StartGeoLoop()
        {
            // Stops any previous loop first, so only one loop runs after each connect.
            StopGeoLoop();
            _geoCts = new CancellationTokenSource();
            // The token is captured locally, so the loop keeps watching its own source after
            // _geoCts is replaced or nulled.
            var token = _geoCts.Token;

            _ = Task.Run(async () =>
            {
                // The first check runs immediately, and later checks follow every 60 seconds.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Continuously re-check public IP every 60s
                        var ip = await TryGetPublicIpAsync(token).ConfigureAwait(false);
                        // TryGetPublicIpAsync returns null instead of throwing, so a failed lookup
                        // is still reported as Succeeded with a null address.
                        var geo = new NetworkGeolocation
                        {
                            IPAddress = ip,
                            City = null,      // skip city/country geo lookups to avoid SDK calls
                            Country = null,
                            CountryCode = null
                        };
                        UserLocationStatusChanged?.Invoke(this, OperationStatus.Succeeded, geo);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the loop without raising any event.
                        break;
                    }
                    catch
                    {
                        // An exception thrown by a Succeeded handler lands here and is reported as
                        // Failed.
                        UserLocationStatusChanged?.Invoke(this, OperationStatus.Failed, null);
                    }

                    try
                    {
                        // Poll interval: 60 seconds
                        await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, token);
        }

        private void StopGeoLoop()
        {
            try
            {
                // Exceptions from cancelling or disposing are swallowed, and the field is cleared
                // either way.
                _geoCts?.Cancel();
                _geoCts?.Dispose();
            }
            catch { }
            _geoCts = null;
        }

        /// <summary>
        /// Never throws: cancellation, timeouts, HTTP errors and malformed bodies all return null.
        /// </summary>
        private static async Task<IPAddress?> TryGetPublicIpAsync(CancellationToken token)
        {
            try
            {
                // Each call creates a new client with a 10-second timeout.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(10);
                // Queries a public IP echo service that answers with a small JSON object.
                using var resp = await http.GetAsync(Resource.Get("PublicIpURL", "https://api.ipify.org?format=json"), token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return null;

                // naive extraction to avoid extra deps
                var key = "\"ip\"";
                // Finds the "ip" key, then takes the text between the first two quotes after the
                // following colon. For example, in {"ip":"x"} that is x, which must then parse as
                // an IP address.
                var jsonStart = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (jsonStart < 0) return null;
                var colon = json.IndexOf(':', jsonStart);
                if (colon < 0) return null;
                var firstQuote = json.IndexOf('"', colon + 1);
                if (firstQuote < 0) return null;
                var secondQuote = json.IndexOf('"', firstQuote + 1);
                if (secondQuote < 0) return null;

                var ipStr = json.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Trim();
                return IPAddress.TryParse(ipStr, out var ip) ? ip : null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns null instead of throwing when the call fails, returns nothing, or gives a
        /// recommendation without a city.
        /// </summary>
        public async Task<ILocation?> GetRecommendedLocationAsILocationAsync()
        {
            try
            {
                // The blocking SDK call runs on the thread pool.
                var rec = await Task.Run(() => _atom.GetRecommendedLocation()).ConfigureAwait(false);
                if (rec is null) return null;

                // If rec has a City, use it with the cached country name
                if (rec.City != null)
                {
                    string country = null;
                    // The country name comes from the cache; it is null while the cache is empty,
                    // and AtomLocation receives null.
                    lock (_cacheLock)
                        country = _cachedCountries.FirstOrDefault(c => string.Equals(c.CountrySlug, rec.City.CountrySlug, StringComparison.OrdinalIgnoreCase))?.Name;
                    return new AtomLocation(rec.City, country);
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GetRecommendedLocationAsILocationAsync failed");
                return null;
            }
        }

        /// <summary>
        /// Completes synchronously despite returning a Task. IPAddress is always null, and
        /// RealLocation exposes the manager's own object.
        /// </summary>
        public Task<NetworkGeolocation?> GetNetworkGeolocation()
        {
            try
            {
                var conn = _atom.GetConnectedLocation();
                if (conn is null) return Task.FromResult<NetworkGeolocation?>(null);
                return Task.FromResult<NetworkGeolocation?>(new NetworkGeolocation
                {
                    RealLocation = conn,
                    IPAddress = null, // geo by IP not available without extra lookup
                    City = conn.City?.Name,
                    Country = conn.Country?.Name,
                    CountryCode = conn.Country?.CountrySlug
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GetNetworkGeolocation failed");
                return Task.FromResult<NetworkGeolocation?>(null);
            }
        }
    }
}
