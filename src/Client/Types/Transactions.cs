/*
 * Describes, as nested plain classes, the result of listing transactions for one order: a wrapper
 * around an array of transactions. Each transaction carries its own id, the order id, kind,
 * gateway, status, message, timestamps, amount and currency. It also carries an unsettled total
 * given twice, as presentment money and as shop money. The types have only properties, with
 * lowercase snake-case names.
 */
using System;

namespace Shopify.Client.Types
{
    class Transactions
    {

        public class GetForOrder
        {

            public Transaction[] transactions { get; set; }
            public class Transaction
            {
                public long id { get; set; }
                public long order_id { get; set; }
                public string kind { get; set; }
                public string gateway { get; set; }
                public string status { get; set; }
                public string message { get; set; }
                public DateTime created_at { get; set; }
                public bool test { get; set; }
                public DateTime processed_at { get; set; }
                public decimal amount { get; set; }
                public string currency { get; set; }
                public string payment_id { get; set; }

                /// <summary>
                /// The same unsettled total appears in two currency views, each with its own amount
                /// and currency code.
                /// </summary>
                public Total_Unsettled_Set total_unsettled_set { get; set; }
                public bool manual_payment_gateway { get; set; }
            }

            public class Total_Unsettled_Set
            {
                public Presentment_Money presentment_money { get; set; }
                public Shop_Money shop_money { get; set; }
            }

            /// <summary>
            /// Presentment_Money and Shop_Money have identical members, but they are separate
            /// types, so one cannot be assigned to the other.
            /// </summary>
            public class Presentment_Money
            {
                public decimal amount { get; set; }
                public string currency { get; set; }
            }

            public class Shop_Money
            {
                public decimal amount { get; set; }
                public string currency { get; set; }
            }
        }

    }
}
