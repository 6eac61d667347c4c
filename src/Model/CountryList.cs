/*
 * Describes a country by Id, name and code, and holds its cities as CityList entries.
 */
using System.Collections.Generic;

namespace ZALNEVEL.Model
{
    public class CountryList
    {
        public CountryList() { }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public List<CityList> CityLists { get; set; }
    }
}
