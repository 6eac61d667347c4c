/*
 * Stand-in for the Atom VPN SDK's manager (not served here). It holds a small inventory of
 * protocols, countries and cities. Connect dials the city, or else the country, and the first of
 * the protocols that the properties carry which the inventory knows; it raises Connected, or
 * DialError when no account is set or the properties name nothing it can dial. Disconnect and
 * Cancel raise Disconnected. No tunnel is opened: the dial only records what was chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Atom.Core.Models;
using Atom.SDK.Core;
using Atom.SDK.Core.Models;

namespace Atom.SDK.Net
{
    public sealed class AtomManager
    {
        private static readonly Protocol[] Protocols =
        {
            new Protocol { Name = "WireGuard", ProtocolSlug = "wireguard" },
            new Protocol { Name = "OpenVPN UDP", ProtocolSlug = "openvpn-udp" },
            new Protocol { Name = "OpenVPN TCP", ProtocolSlug = "openvpn-tcp" },
            new Protocol { Name = "IKEv2", ProtocolSlug = "ikev2" },
        };

        private static readonly Country[] Countries =
        {
            new Country { Name = "Germany", CountrySlug = "DE" },
            new Country { Name = "Japan", CountrySlug = "JP" },
            new Country { Name = "United States", CountrySlug = "US" },
        };

        private static readonly City[] Cities =
        {
            new City { Id = 1, Name = "Frankfurt", CountrySlug = "DE" },
            new City { Id = 2, Name = "Berlin", CountrySlug = "DE" },
            new City { Id = 3, Name = "Tokyo", CountrySlug = "JP" },
            new City { Id = 4, Name = "New York", CountrySlug = "US" },
            new City { Id = 5, Name = "Los Angeles", CountrySlug = "US" },
            new City { Id = 6, Name = "Chicago", CountrySlug = "US" },
        };

        private readonly object _lock = new object();
        private Location _connected;

        private AtomManager() { }

        public static AtomManager Initialize(AtomConfiguration configuration) => new AtomManager();

        public Credentials Credentials { get; set; }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler DialError;

        public List<Protocol> GetProtocols() => Protocols.ToList();
        public List<Country> GetCountries() => Countries.ToList();
        public List<City> GetCities() => Cities.ToList();

        public Location GetConnectedLocation()
        {
            lock (_lock) return _connected;
        }

        /// <summary>Recommends the first city of the country with the most cities.</summary>
        public Location GetRecommendedLocation()
        {
            var country = Countries
                .OrderByDescending(c => Cities.Count(x => x.CountrySlug == c.CountrySlug))
                .First();
            return new Location { Country = country, City = Cities.First(x => x.CountrySlug == country.CountrySlug) };
        }

        /// <summary>
        /// A city is matched by Id; a country by slug, landing in its first city. The dial uses
        /// the first protocol of primary, secondary and tertiary that the inventory knows.
        /// </summary>
        public void Connect(VPNProperties properties)
        {
            var city = properties.City != null
                ? Cities.FirstOrDefault(x => x.Id == properties.City.Id)
                : Cities.FirstOrDefault(x => string.Equals(x.CountrySlug, properties.Country?.CountrySlug, StringComparison.OrdinalIgnoreCase));
            var protocol = new[] { properties.PrimaryProtocol, properties.SecondaryProtocol, properties.TertiaryProtocol }
                .FirstOrDefault(p => p != null && Protocols.Any(x => x.ProtocolSlug == p.ProtocolSlug));

            if (Credentials == null || city == null || protocol == null)
            {
                DialError?.Invoke(this, EventArgs.Empty);
                return;
            }

            lock (_lock)
                _connected = new Location { City = city, Country = Countries.First(x => x.CountrySlug == city.CountrySlug) };
            Connected?.Invoke(this, EventArgs.Empty);
        }

        public void Disconnect()
        {
            lock (_lock) _connected = null;
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel() => Disconnect();
    }
}
