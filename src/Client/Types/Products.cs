/*
 * Three product shapes. CreateProduct wraps one product, with its variants and images, under a
 * "product" key, and its ids are nullable so a product being built has none yet. GetProducts lists
 * each product's id and title with its variants, and each variant carries the inventory item id
 * that stock changes need. Get reads one product with its handle, vendor, description and image
 * URLs, and keeps its variants untyped.
 */
namespace Shopify.Client.Types.Products
{
    class CreateProduct
    {
        /// <summary>
        /// Created with an empty product, so the body is ready to fill field by field.
        /// </summary>
        public Product product { get; set; } = new Product();

        public class Product
        {
            public long? id { get; set; }
            public string title { get; set; }
            public bool published { get; set; }
            public string vendor { get; set; }
            public string body_html { get; set; }
            public Image[] images { get; set; }
            public Variant[] variants { get; set; }
        }

        public class Image
        {
            /// <summary>
            /// Image data sent inline as text in the body, whereas Get reads images back only as
            /// src URLs.
            /// </summary>
            public string attachment { get; set; }
        }

        public class Variant
        {
            public long? id { get; set; }
            public string sku { get; set; }
            public bool taxable { get; set; }
            public decimal price { get; set; }
            /// <summary>
            /// Nullable, so it stays null when no compare-at price is set.
            /// </summary>
            public decimal? compare_at_price { get; set; }
            public int inventory_quantity { get; set; }
            public string barcode { get; set; }
            public long? inventory_item_id { get; set; }
        }
    }

    class GetProducts
    {
        public Product[] products { get; set; }

        public class Product
        {
            public long id { get; set; }
            public string title { get; set; }
            public Variant[] variants { get; set; }
        }

        public class Variant
        {
            public long id { get; set; }
            public string title { get; set; }
            public long inventory_item_id { get; set; }
        }
    }

    class Get
    {
        public Product product { get; set; }

        public class Product
        {
            public long id { get; set; }
            public string title { get; set; }
            public string handle { get; set; }
            public string vendor { get; set; }
            public string body_html { get; set; }
            /// <summary>
            /// Typed as object, so each variant's JSON is kept as read, with no fixed shape.
            /// </summary>
            public object[] variants { get; set; }
            public Image[] images { get; set; }
        }

        public class Image
        {
            public string src { get; set; }
        }
    }
}
