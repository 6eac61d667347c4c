/*
 * Supplies a fixed Best Available entry usable as a location, a region or a best-available choice.
 * It has a constant id, empty country and city codes, and no load value.
 */
using ZALNEVEL.Interfaces;

namespace ZALNEVEL.Services
{
    public sealed class BestAvailableLocation : IBestAvailable, ILocation, IRegion
    {
        public string Id => "best";
        public string Name => "Best Available";

        public string City => "Best Available";
        public string Country => string.Empty;
        public string CountryCode => string.Empty;
        public string CityCode => string.Empty;
        public string CityDisplay => City;

        public string SearchName => "Best Available";

        public int? Load => null;
    }
}
