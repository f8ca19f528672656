/*
 * An order's metafields answer, as key and value string pairs.
 */
namespace Shopify.Client.Types.Metafields
{
    class GetOrder
    {
        public Metafield[] metafields { get; set; }

        public class Metafield
        {
            public string key { get; set; }
            public string value { get; set; }
        }
    }
}
