/*
 * Holds one recently used location's identifiers, display name and its numeric connection time.
 */
namespace ZALNEVEL.Model
{
    public class RecentItems
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string CountryCode { get; set; }
        public long ConnectedTime { get; set; }
    }
}
