/*
 * An Atom SDK city, with the name of its country, as a location of the server list.
 */
using System.Globalization;
using Atom.Core.Models;
using ZALNEVEL.Interfaces;

namespace ZALNEVEL.Services
{
    public sealed class AtomLocation : ILocation
    {
        public AtomLocation(City city, string countryName)
        {
            AtomCity = city;
            Id = city.Id.ToString(CultureInfo.InvariantCulture);
            Name = city.Name;
            CountryCode = city.CountrySlug;
            Country = countryName;
        }

        public City AtomCity { get; }
        public string Id { get; }
        public string Name { get; }
        public string City => Name;
        public string CityCode => Id;
        public string Country { get; }
        public string CountryCode { get; }
        public string SearchName => $"{Name} {Country}";
    }
}
