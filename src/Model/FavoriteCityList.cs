/*
 * Holds one favourite location row, mapped column for column to the FavoriteCityList table.
 */
namespace ZALNEVEL.Model
{
    public class FavoriteCityList
    {
        public FavoriteCityList()
        {
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string CountryCode { get; set; }
    }
}
