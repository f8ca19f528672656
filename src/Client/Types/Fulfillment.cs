/*
 * Shapes the JSON for fulfilling an order. GetFulfillmentOrders gives each fulfillment order's id
 * and, for each of its line items, how many units can still be fulfilled. FulfillOrderRequest
 * nests fulfillment order ids with line item ids and quantities, matching that shape, and
 * GetFulfillments lists existing fulfillments by id.
 */
using System.Collections.Generic;

namespace Shopify.Client.Types.Fulfillment
{
    class GetFulfillmentOrders
    {
        public Fulfillment_Order[] fulfillment_orders { get; set; }

        public class Fulfillment_Order
        {
            public long id { get; set; }
            public Line_Item[] line_items { get; set; }
        }

        public class Line_Item
        {
            public long id { get; set; }
            public int fulfillable_quantity { get; set; }
        }
    }

    class FulfillOrderRequest
    {
        /// <summary>
        /// Created with a fulfillment whose group list starts empty, so groups and line items can
        /// be appended at once and a new request never serializes a null fulfillment.
        /// </summary>
        public Fulfillment fulfillment { get; set; } = new Fulfillment();

        public class Fulfillment
        {
            public List<LineItemsByFulfillmentOrder> line_items_by_fulfillment_order { get; set; } = new List<LineItemsByFulfillmentOrder>();

            public class LineItemsByFulfillmentOrder
            {
                public long fulfillment_order_id { get; set; }
                public List<FulfillmentOrderLineItem> fulfillment_order_line_items { get; set; } = new List<FulfillmentOrderLineItem>();
            }

            public class FulfillmentOrderLineItem
            {
                public long id { get; set; }
                public int quantity { get; set; }
            }
        }
    }

    class GetFulfillments
    {
        public Fulfillment[] fulfillments { get; set; }

        public class Fulfillment
        {
            public long id { get; set; }
        }
    }
}
