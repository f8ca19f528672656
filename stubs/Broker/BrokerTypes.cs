// Stand-in for the broker program's data classes (Broker.BrokerTypes) that its store plug-ins
// fill and return: products, prices, customers, orders and the command results. Only the members
// that the Shopify plug-in and the example host use are here.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Broker.BrokerTypes
{
    public class IdNamePair
    {
        public string id { get; set; }
        public string name { get; set; }

        public IdNamePair()
        {
        }

        public IdNamePair(string id, string name)
        {
            this.id = id;
            this.name = name;
        }

        // Splits the "id - name" text of a combo item; a text with no separator is its own id.
        public static IdNamePair Parse(string text)
        {
            text = text ?? "";
            int sep = text.IndexOf(" - ", StringComparison.Ordinal);
            if (sep < 0)
                return new IdNamePair(text.Trim(), text.Trim());
            return new IdNamePair(text.Substring(0, sep).Trim(), text.Substring(sep + 3).Trim());
        }
    }

    public class Price
    {
        public decimal price_net { get; set; }
        public decimal price_gross { get; set; }
        public decimal vat_rate { get; set; }

        public void FromGrossToNet(int decimals)
        {
            price_net = Math.Round(price_gross / (1m + vat_rate / 100m), decimals);
        }

        public void FromNetToGross(int decimals)
        {
            price_gross = Math.Round(price_net * (1m + vat_rate / 100m), decimals);
        }
    }

    public class Product
    {
        public long id { get; set; }
        public long? parent_id { get; set; }
        public long? local_id { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
        public string model { get; set; }
        public string description { get; set; }
        public string manufacturer { get; set; }
        public string ean { get; set; }
        public bool enabled { get; set; }
        public bool is_variant { get; set; }
        public decimal? quantity { get; set; }
        public decimal? weight { get; set; }
        public Price Price { get; set; }
        public List<byte[]> images { get; set; }
        public List<string> image_urls { get; set; }
        public XElement ExtendedProperties { get; set; }
    }

    public class ProductListItem
    {
        public long id { get; set; }
        public long? parent_id { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
        public string model { get; set; }
        public bool is_variant { get; set; }
    }

    public class Customer
    {
        public string id { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string postcode { get; set; }
        public string city { get; set; }
        public string country_iso_code { get; set; }
        public string phone { get; set; }
        public string email { get; set; }
        public string vat_id { get; set; }

        // No name, company or street: the shop sent no such person.
        public bool IsEmpty()
        {
            return String.IsNullOrWhiteSpace(first_name) && String.IsNullOrWhiteSpace(last_name)
                && String.IsNullOrWhiteSpace(name) && String.IsNullOrWhiteSpace(address);
        }
    }

    public class OrderPosition
    {
        public enum PositionType
        {
            Product,
            Shipping
        }

        public PositionType type { get; set; }
        public long remote_id { get; set; }
        public long remote_line_id { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
        public string notes { get; set; }
        public decimal quantity { get; set; }
        public Price Price { get; set; }
        public Price OriginalPrice { get; set; }
    }

    public class Order
    {
        public long id { get; set; }
        public string sub_id { get; set; }
        public DateTime date { get; set; }
        public IdNamePair Status { get; set; }
        public string notes { get; set; }
        public string currency { get; set; }
        public decimal total { get; set; }
        public decimal total_discount { get; set; }
        public string payment_method { get; set; }
        public decimal? payment_amount { get; set; }
        public DateTime? payment_date { get; set; }
        public string payment_id { get; set; }
        public bool want_invoice { get; set; }
        public Customer CustomerPayment { get; set; }
        public Customer CustomerShipping { get; set; }
        public List<OrderPosition> Positions { get; set; }
        public Dictionary<string, string> ExtendedProperties { get; set; } = new Dictionary<string, string>();
    }

    public class OrderListItem
    {
        public long id { get; set; }
        public string sub_id { get; set; }
        public DateTime date { get; set; }
        public IdNamePair Status { get; set; }
        public string customer_name { get; set; }
        public string notes { get; set; }
        public string currency { get; set; }
        public decimal total { get; set; }
    }

    public class CommandResult
    {
        public long id { get; set; }
        public bool success { get; set; }
        public string message { get; set; }
    }

    public class LineError
    {
        public long id { get; set; }
        public string error { get; set; }
        public Exception inner_exception { get; set; }
    }

    public class GetProductsListCommandResult
    {
        public List<ProductListItem> ProductListItem { get; set; } = new List<ProductListItem>();
    }

    public class GetOrderListCommandResult
    {
        public List<OrderListItem> Orders { get; set; } = new List<OrderListItem>();
    }

    public class GetOrdersCommandResult
    {
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<LineError> Errors { get; set; } = new List<LineError>();
    }

    public class GetPaymentMethodsCommandResult
    {
        public List<IdNamePair> Payments { get; set; } = new List<IdNamePair>();
    }

    public class GetShippingMethodsCommandResult
    {
        public List<IdNamePair> ShippingMethods { get; set; } = new List<IdNamePair>();
    }
}
