/*
 * Carries one city's Id, name, codes and a Fav flag, as settable properties without logic.
 */
namespace ZALNEVEL.Model
{
    public class CityList
    {
        public CityList() { }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string CountryCode { get; set; }
        public bool Fav { get; set; }
    }
}
