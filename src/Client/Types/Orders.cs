/*
 * Maps the REST order JSON. GetOrders holds a list and GetOrder a single order, and both use the
 * same Order class, so one order reads the same either way. Amounts come twice: plain decimals,
 * and price sets that give the shop-currency and presentment-currency amounts side by side. The
 * customer's default address is kept apart from the order's billing and shipping addresses. Line
 * items and shipping lines each carry their own tax lines, while note attributes hold free name
 * and value pairs. Shopify sends no single order status, so Order derives one from the cancel and
 * close dates.
 */
using System;

namespace Shopify.Client.Types.Orders
{
    class GetOrders
    {
        public Order[] orders { get; set; }

        public class Order
        {
            public enum Status
            {
                open,
                closed,
                cancelled
            }

            public long id { get; set; }
            public string name { get; set; }
            public string email { get; set; }
            public string note { get; set; }
            /// <summary>
            /// Always present in an order, so it is not nullable, unlike the close and cancel
            /// dates, which stay null until those events happen.
            /// </summary>
            public DateTime created_at { get; set; }
            public DateTime? closed_at { get; set; }
            public DateTime? cancelled_at { get; set; }
            public string financial_status { get; set; }
            public string fulfillment_status { get; set; }
            public string currency { get; set; }
            public string presentment_currency { get; set; }
            /// <summary>
            /// The total in the shop's currency; total_price_set gives the same total in both
            /// currencies.
            /// </summary>
            public decimal total_price { get; set; }
            public Price_Set total_price_set { get; set; }
            public Price_Set total_discounts_set { get; set; }
            /// <summary>
            /// An order can list several gateway names.
            /// </summary>
            public string[] payment_gateway_names { get; set; }
            public Customer customer { get; set; }
            public Address billing_address { get; set; }
            public Address shipping_address { get; set; }
            public Line_Item[] line_items { get; set; }
            public Shipping_Line[] shipping_lines { get; set; }
            public Note_Attribute[] note_attributes { get; set; }

            // Shopify has no status field: a cancelled order has cancelled_at, an archived one closed_at.
            public Status status
            {
                // Cancellation wins over closing: an order with both cancelled_at and closed_at
                // set reports cancelled, one with only closed_at reports closed, and one with
                // neither reports open.
                get
                {
                    if (cancelled_at != null)
                        return Status.cancelled;
                    return closed_at != null ? Status.closed : Status.open;
                }
            }
        }

        public class Customer
        {
            public long id { get; set; }
            public string email { get; set; }
            public string phone { get; set; }
            public string first_name { get; set; }
            public string last_name { get; set; }
            public Address default_address { get; set; }
        }

        public class Address
        {
            public string first_name { get; set; }
            public string last_name { get; set; }
            public string company { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string zip { get; set; }
            public string city { get; set; }
            public string country_code { get; set; }
            public string phone { get; set; }
        }

        public class Line_Item
        {
            public long id { get; set; }
            /// <summary>
            /// Nullable because a line item can come without a product id.
            /// </summary>
            public long? product_id { get; set; }
            public string title { get; set; }
            public string name { get; set; }
            public string variant_title { get; set; }
            public string sku { get; set; }
            public int quantity { get; set; }
            /// <summary>
            /// Starts at quantity and drops as units are fulfilled.
            /// </summary>
            public int fulfillable_quantity { get; set; }
            public string fulfillment_status { get; set; }
            public decimal price { get; set; }
            public Price_Set price_set { get; set; }
            /// <summary>
            /// Nullable so a missing discount stays null instead of zero.
            /// </summary>
            public decimal? total_discount { get; set; }
            public Price_Set total_discount_set { get; set; }
            public Tax_Line[] tax_lines { get; set; }
        }

        public class Shipping_Line
        {
            public string title { get; set; }
            public string phone { get; set; }
            public decimal price { get; set; }
            public Price_Set price_set { get; set; }
            public Price_Set discounted_price_set { get; set; }
            public Tax_Line[] tax_lines { get; set; }
        }

        public class Tax_Line
        {
            public string title { get; set; }
            public decimal rate { get; set; }
        }

        public class Price_Set
        {
            public Money shop_money { get; set; }
            public Money presentment_money { get; set; }
        }

        public class Money
        {
            /// <summary>
            /// Nullable, so a money object without an amount reads as null.
            /// </summary>
            public decimal? amount { get; set; }
        }

        public class Note_Attribute
        {
            public string name { get; set; }
            public string value { get; set; }
        }
    }

    class GetOrder
    {
        /// <summary>
        /// The single-order answer wraps the order under an "order" key.
        /// </summary>
        public GetOrders.Order order { get; set; }
    }
}
