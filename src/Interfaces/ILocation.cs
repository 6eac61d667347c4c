/*
 * A location row of the server list, the region marker it shares with BestAvailableLocation, the
 * best-available row, and the tabs of the main screen.
 */
namespace ZALNEVEL.Interfaces
{
    public interface ILocation
    {
        string Id { get; }
        string City { get; }
        string CityCode { get; }
        string Country { get; }
        string CountryCode { get; }
        string SearchName { get; }
    }

    public interface IRegion
    {
    }

    public interface IBestAvailable
    {
        string SearchName { get; }
    }

    public interface IMainScreenTabItem
    {
    }
}
