/*
 * The VPN service as the view models see it, with the status enums and event delegates it raises.
 * AtomSdk implements it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZALNEVEL.Enums;

namespace ZALNEVEL.Interfaces
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Failed
    }

    public enum OperationStatus
    {
        Succeeded,
        Failed
    }

    public enum AuthenticationStatus
    {
        NotAuthenticated,
        InProgress,
        Authenticated
    }

    public delegate void SDKChangeEventHandler<T>(ISDK sender, T previous, T current);

    public delegate void SDKStateEventHandler<T>(ISDK sender, T state);

    public delegate void SDKUserLocationEventHandler(ISDK sender, OperationStatus status, NetworkGeolocation args);

    public interface ISDK
    {
        bool IsConnected { get; }
        bool AllowOnlyVPNConnectivity { get; set; }
        IEnumerable<ILocation> Locations { get; }
        IDictionary<NetworkConnectionType, bool> AvailableProtocols { get; }

        /// <summary>The location last passed to SetLocation, which a connect without one dials.</summary>
        ILocation SelectedLocation { get; }

        event SDKChangeEventHandler<ConnectionStatus> VpnConnectionStatusChanged;
        event SDKStateEventHandler<AuthenticationStatus> AuthenticationStatusChanged;
        event SDKUserLocationEventHandler UserLocationStatusChanged;

        void Login(string username, string password);
        void SetLocation(ILocation location);
        Task Connect(ILocation location = null, bool useSmartDialing = false, bool useOptimization = false);
        Task Disconnect();
    }
}
