/*
 * Shop locations, each with its id and whether it is active.
 */
namespace Shopify.Client.Types
{
    class Locations
    {
        public Location[] locations { get; set; }

        public class Location
        {
            public long id { get; set; }
            public bool active { get; set; }
        }
    }
}
