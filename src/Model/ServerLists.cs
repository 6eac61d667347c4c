/*
 * Holds one server's address, display names and a favourite flag.
 */
namespace ZALNEVEL.Model
{
    class ServerLists
    {
        public string Ip { get; set; }
        public string Name { get; set; }
        public string CountryName { get; set; }
        public bool Fav { get; set; }
    }
}
