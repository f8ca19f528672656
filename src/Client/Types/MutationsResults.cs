/*
 * Shapes the GraphQL answers. Each result type derives from MutationResult, so every answer
 * carries the errors array and the throttle status (available points, restore rate, maximum). Node
 * turns a global id string into its number. GetProductsBySku reads variants with their product and
 * inventory item ids. UpdateProducts keeps the payloads in a dictionary because each aliased
 * update comes back under its own key. UpdateInventoryLevels reads the user errors of one
 * inventory set call.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Shopify.Client.Types.MutationsResults
{
    // The body of every GraphQL answer: errors, and the cost extension that paces the next call.
    public class MutationResult
    {
        /// <summary>
        /// Set when the object is constructed, which for a deserialized answer is the moment the
        /// reply is parsed. It is never read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public DateTime ts { get; } = DateTime.Now;
        public Error[] errors { get; set; }
        public Extensions extensions { get; set; }

        public class Error
        {
            public string message { get; set; }
        }

        public class Extensions
        {
            public Cost cost { get; set; }
        }

        public class Cost
        {
            public ThrottleStatus throttleStatus { get; set; }
        }

        public class ThrottleStatus
        {
            /// <summary>
            /// All three are nullable, so an answer without a cost extension leaves them null
            /// instead of zero.
            /// </summary>
            public int? currentlyAvailable { get; set; }
            public decimal? restoreRate { get; set; }
            public decimal? maximumAvailable { get; set; }
        }

        public class UserError
        {
            public string message { get; set; }
        }
    }

    public class Node
    {
        public string id { get; set; }

        // "gid://shopify/ProductVariant/123" -> 123
        public long GetIdAsLong()
        {
            // An id with no slash gives LastIndexOf -1, so the whole string is parsed. A null id
            // or a non-numeric tail throws.
            return Convert.ToInt64(id.Substring(id.LastIndexOf('/') + 1));
        }
    }

    public class GetProductsBySku : MutationResult
    {
        public Data data { get; set; }

        public class Data
        {
            public Connection productVariants { get; set; }
        }

        public class Connection
        {
            public Edge[] edges { get; set; }
        }

        public class Edge
        {
            public Variant node { get; set; }
        }

        public class Variant : Node
        {
            public string sku { get; set; }
            public Node product { get; set; }
            public Node inventoryItem { get; set; }
        }
    }

    // productVariantsBulkUpdate under the aliases updateProduct{N}, N the item's index in the bulk update.
    public class UpdateProducts : MutationResult
    {
        /// <summary>
        /// Keyed by alias, for example updateProduct0 and updateProduct1, each mapping to that
        /// item's user errors.
        /// </summary>
        public Dictionary<string, Payload> data { get; set; }

        public class Payload
        {
            public UserError[] userErrors { get; set; }
        }
    }

    public class UpdateInventoryLevels : MutationResult
    {
        public Data data { get; set; }

        public class Data
        {
            public Payload inventorySetQuantities { get; set; }
        }

        public class Payload
        {
            public UserError[] userErrors { get; set; }
        }
    }
}
