using Newtonsoft.Json;

namespace Shopify.Client.Types.Mutations
{
    // One quantity of the inventorySetQuantities input.
    class UpdateInventoryLevels
    {
        public string inventoryItemId { get; set; }
        public string locationId { get; set; }
        public int quantity { get; set; }

        // The broker product the change comes from, to mark it failed on a userError; not sent.
        [JsonIgnore]
        public Broker.BrokerTypes.Product product { get; set; }
    }
}
