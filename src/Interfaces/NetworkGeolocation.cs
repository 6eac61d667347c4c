/*
 * Groups an IP address with its Atom location and the country, country code and city names, as
 * settable properties.
 */
using System.Net;
using Atom.Core.Models;

namespace ZALNEVEL.Interfaces
{
    public sealed class NetworkGeolocation
    {
        public IPAddress IPAddress { get; set; }
        public Location RealLocation { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public string City { get; set; }
    }
}
