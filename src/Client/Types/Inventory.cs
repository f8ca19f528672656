/*
 * Pairs each inventory item id from an inventory answer with its SKU.
 */
namespace Shopify.Client.Types.Inventory
{
    class GetInventory
    {
        public Inventory_Items[] inventory_items { get; set; }

        public class Inventory_Items
        {
            public long id { get; set; }
            public string sku { get; set; }
        }
    }
}
