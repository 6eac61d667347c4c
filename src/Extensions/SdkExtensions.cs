/*
 * The SDK calls that the view models make on ISDK and its locations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Services;

namespace ZALNEVEL.Extensions
{
    public static class SdkExtensions
    {
        /// <summary>
        /// Dials the given location. Without one, smart dialing lets the SDK choose, and a plain
        /// connect dials the location last passed to SetLocation.
        /// </summary>
        public static Task InitiateConnection(this ISDK sdk, ILocation location, bool useSmartDialing)
            => sdk.Connect(location ?? (useSmartDialing ? null : sdk.SelectedLocation), useSmartDialing);

        public static ILocation GetLocationById(this ISDK sdk, string id)
            => sdk.Locations.FirstOrDefault(x => x.Id == id);

        /// <summary>True for a location that AtomSdk can resolve to a city of its inventory.</summary>
        public static bool HasNode(this ILocation location)
            => location is AtomLocation { AtomCity: not null };

        /// <summary>
        /// The Atom SDK gives its locations no address of their own to ping, and the caller reads
        /// no result.
        /// </summary>
        public static Task Ping(this IEnumerable<ILocation> locations) => Task.CompletedTask;

        /// <summary>Driver install and repair is not available with the Atom SDK.</summary>
        public static Task TapInstallOrRepair(this ISDK sdk) => Task.CompletedTask;
    }
}
