/*
 * Stand-in for the Atom VPN SDK (not served here): the inventory models, configuration and dial
 * properties that AtomSdk, ConnectionInformation and NetworkGeolocation use, with only the members
 * they call.
 */
using System;
using Atom.Core.Models;

namespace Atom.Core.Models
{
    public sealed class Protocol
    {
        public string Name { get; set; }
        public string ProtocolSlug { get; set; }
    }

    public sealed class Country
    {
        public string Name { get; set; }
        public string CountrySlug { get; set; }
    }

    public sealed class City
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CountrySlug { get; set; }
    }

    /// <summary>A dialled or recommended place: a city and the country it lies in.</summary>
    public sealed class Location
    {
        public City City { get; set; }
        public Country Country { get; set; }
    }
}

namespace Atom.SDK.Core
{
    public sealed class AtomConfiguration
    {
        /// <summary>The stand-in dials no hub, so only BaseUrl is kept.</summary>
        public AtomConfiguration(string atomToken, string hubPackageName, string hubClass, string relativeAppDataDir)
        {
        }

        public Uri BaseUrl { get; set; }
    }

    public sealed class Credentials
    {
        public Credentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }
}

namespace Atom.SDK.Core.Models
{
    /// <summary>What to dial: a city or a country, and up to three protocols tried in order.</summary>
    public sealed class VPNProperties
    {
        public VPNProperties(City city, Protocol primaryProtocol)
        {
            City = city;
            PrimaryProtocol = primaryProtocol;
        }

        public VPNProperties(Country country, Protocol primaryProtocol)
        {
            Country = country;
            PrimaryProtocol = primaryProtocol;
        }

        public City City { get; }
        public Country Country { get; }
        public Protocol PrimaryProtocol { get; }
        public Protocol SecondaryProtocol { get; set; }
        public Protocol TertiaryProtocol { get; set; }
        public bool UseSmartDialing { get; set; }
        public bool UseOptimization { get; set; }
        public bool DoCheckInternetConnectivity { get; set; }
        public bool EnableDNSLeakProtection { get; set; }
        public bool EnableIPv6LeakProtection { get; set; }
        public bool EnableIKS { get; set; }
    }
}
