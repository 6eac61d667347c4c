/*
 * The protocol and transport choices that AtomSdk dials with, and what the program does at start.
 */
namespace ZALNEVEL.Enums
{
    public enum NetworkConnectionType
    {
        Automatic,
        WireGuard,
        OpenVPN,
        IKEv2
    }

    public enum NetworkProtocolType
    {
        UDP,
        TCP
    }

    /// <summary>
    /// NoAction connects nothing, LastLocation dials the saved location, FirstLocation dials the
    /// first location of the SDK's list.
    /// </summary>
    public enum StartupType
    {
        NoAction,
        LastLocation,
        FirstLocation
    }
}
