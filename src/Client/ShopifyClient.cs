/*
 * Wraps one shop's Shopify Admin API for a broker layer. REST calls go through Request, which
 * throttles with RateLimit, checks the status, deserializes the JSON and extracts the next-page
 * query from the Link header; GraphQL lookups and batched mutations go through GraphQLClient.
 * Product writes resolve each local symbol to remote product, variant and inventory-item ids
 * through a static per-shop SKU cache, which GetProductList rebuilds and the SKU lookups extend,
 * including negative entries for missing SKUs. Order reads map Shopify orders, customers, lines,
 * shipping and discounts into broker Order objects, and fulfillment methods create, track or
 * cancel fulfillments. Open must run before any request.
 */
using Broker.BrokerTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using Shopify;
using Shopify.Client.Types;
using Shopify.Client.Types.Fulfillment;
using Shopify.Client.Types.Inventory;
using Shopify.Client.Types.Metafields;
using Shopify.Client.Types.Mutations;
using Shopify.Client.Types.MutationsResults;
using Shopify.Client.Types.ProductVariants;
using Shopify.Client.Types.Products;
using static Shopify.Client.Types.Transactions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Shopify.Client
{
    /// <summary>
    /// Holds one shop's context and REST client per instance, while the location and SKU caches are
    /// static and keyed by shop_url, so all instances for the same shop share them.
    /// </summary>
    public class ShopifyClient : IDisposable
    {
        private Context context;
        private RestClient client;

        /// <summary>
        /// Location lists cached per shop URL for the life of the process; no code here refreshes
        /// an entry once it is loaded, apart from GetLocations overwriting it.
        /// </summary>
        private static Dictionary<string, Locations> _Locations = new Dictionary<string, Locations>();
        /// <summary>
        /// Loads the shop's locations with one REST call on first access and then serves the cached
        /// object; both stock update paths read it to pick target locations.
        /// </summary>
        private Locations Locations
        {
            get {
                if (!_Locations.ContainsKey(context.shop_url))
                    GetLocations();

                return _Locations[context.shop_url];
            }
        }


        public bool is_opened { get; private set; }
        /// <summary>
        /// Throttle state; it starts as RateLimit(0, 40) and is replaced from the call-limit header
        /// after each response, then consulted by DelayIfNeeded before the next call.
        /// </summary>
        private RateLimit rateLimit = new RateLimit(0, 40);
        private static DateTime last_request = DateTime.MinValue;

        /// <summary>
        /// Pseudo-statuses understood by GetOrderList: "any" matches every order, and "none" as the
        /// only requested status returns an empty list.
        /// </summary>
        public static readonly string OrderStatus_Any = "any";
        public static readonly string OrderStatus_None = "none";

        /// <summary>
        /// Each pair holds the status value the API returns and its display label. The three arrays
        /// share no id, so GetOrdersById and GetOrderList can merge them and look a status up by id
        /// alone.
        /// </summary>
        public static readonly IdNamePair[] FulfillmentStatuses = new IdNamePair[]
        {
            new IdNamePair("fulfilled", "Zrealizowane"),
            new IdNamePair("unfulfilled", "Niezrealizowane"),
            new IdNamePair("unshipped", "Niewysłane"),
            new IdNamePair("partial", "Częściowo zrealizowane"),
            new IdNamePair("scheduled", "Zaplanowano"),
            new IdNamePair("on_hold", "Wstrzymano"),
            new IdNamePair("request_declined", "Żądanie odrzucone")
        };

        public static readonly IdNamePair[] OrderStatuses = new IdNamePair[]
        {
            new IdNamePair("open", "Otwarte"),
            new IdNamePair("closed", "Zarchiwizowane"),
            new IdNamePair("cancelled", "Anulowane")
        };

        public static readonly IdNamePair[] FinancialStatuses = new IdNamePair[]
        {
            new IdNamePair("authorized", "Autoryzowane"),
            new IdNamePair("expired", "Wygasłe"),
            new IdNamePair("overdue", "Zaległe"),
            new IdNamePair("paid", "Zapłacone"),
            new IdNamePair("partially_paid", "Częściowo zapłacone"),
            new IdNamePair("partially_refunded", "Koszty częściowo zwrócone"),
            new IdNamePair("pending", "W oczekiwaniu"),
            new IdNamePair("refunded", "Koszty zwrócone"),
            new IdNamePair("unpaid", "Niezapłacone"),
            new IdNamePair("voided", "Unieważnione")
        };

        /// <summary>
        /// Static SKU cache per shop URL, shared by all instances; entries with exists set to false
        /// record SKUs the shop lacks, so later lookups skip querying for them again.
        /// </summary>
        private static Dictionary<string, List<SkuMapping>> skuMappings = new Dictionary<string, List<SkuMapping>>();
        /// <summary>
        /// Creates an empty list for a shop on first read; the setter replaces the whole list,
        /// which GetProductList uses to discard stale and negative entries before rebuilding.
        /// </summary>
        private List<SkuMapping> skuMapping
        {
            get {
                if (!skuMappings.ContainsKey(context.shop_url))
                    skuMappings[context.shop_url] = new List<SkuMapping>();

                return skuMappings[context.shop_url];
            }
            set { skuMappings[context.shop_url] = value; }
        }
        /// <summary>
        /// Links one SKU to its remote product, variant and inventory-item ids; a SKU can have
        /// several entries when several variants share it.
        /// </summary>
        private class SkuMapping
        {
            /// <summary>
            /// Always marks the entry as existing; negative entries are built by overriding exists
            /// through an object initializer, with all three ids set to zero.
            /// </summary>
            public SkuMapping(string sku, long product_id, long variant_id, long inventory_id)
            {
                this.sku = sku;
                this.product_id = product_id;
                this.variant_id = variant_id;
                this.inventory_id = inventory_id;
                exists = true;
            }

            public string sku { get; set; }
            public long product_id { get; set; }
            public long variant_id { get; set; }
            public long inventory_id { get; set; }
            public bool exists { get; set; } = true;
        }

        public ShopifyClient(Context context)
        {
            this.context = context;
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// Must run before any Request call, because client stays null until here; it points
        /// RestSharp at the context endpoint with HTTP basic authentication from the API key and
        /// password.
        /// </summary>
        public void Open()
        {
            client = new RestClient(context.GetEndpointUrl())
            {
                Authenticator = new HttpBasicAuthenticator(context.api_key, context.api_password)
            };
            is_opened = true;
        }
        /// <summary>
        /// Issues one access-scopes request only for its side effect: Request throws on a transport
        /// error, a non-success status or unparsable JSON, so a normal return means the connection
        /// and credentials work.
        /// </summary>
        public void Test()
        {
            Request<AccessScopes>(context.shop_url.TrimEnd('/') + "/admin/oauth/access_scopes.json");
        }
        /// <summary>
        /// Creates a single-variant product through the REST products endpoint and records its ids
        /// in the SKU cache, returning the new product id. The duplicate check only consults cached
        /// mappings, so it catches an existing SKU only after GetProductList or a lookup has loaded
        /// it.
        /// </summary>
        public long CreateProduct(Product product)
        {
            if (String.IsNullOrWhiteSpace(product.symbol))
                throw new Exception("Pusty symbol produktu");

            var prds_skus = skuMapping
                .Where(m => string.Compare(product.symbol, m.sku, StringComparison.CurrentCultureIgnoreCase) == 0 && m.exists);
            if (prds_skus.Any())
                throw new Exception("Istnieje już produkt o symbolu '" + product.symbol + "' " + "(#" + string.Join(", ", prds_skus.Select(e => e.inventory_id)) + ")");

            var condition = new Types.Products.CreateProduct();
            condition.product.title = product.name;
            condition.product.published = product.enabled;
            condition.product.vendor = product.manufacturer ?? "";
            condition.product.body_html = product.description;

            // Images are sent inline as base64 attachments, one per byte array, rather than as
            // URLs.
            if (product.images != null && product.images.Any())
                condition.product.images = product.images.Select(img => new Types.Products.CreateProduct.Image()
                {
                    attachment = Convert.ToBase64String(img)
                }).ToArray();

            condition.product.variants = new Types.Products.CreateProduct.Variant[1];
            condition.product.variants[0] = new Types.Products.CreateProduct.Variant();
            condition.product.variants[0].sku = product.symbol;
            condition.product.variants[0].taxable = true;
            // Price mode picks gross or net as the variant price. The int cast truncates quantity,
            // so 3.7 becomes 3, and a null quantity becomes 0.
            condition.product.variants[0].price = context.price_mode == Context.PriceMode.brutto ? product.Price.price_gross : product.Price.price_net;
            condition.product.variants[0].inventory_quantity = (int)(product.quantity ?? 0);
            condition.product.variants[0].barcode = product.ean;
            if (product.ExtendedProperties != null)
            {
                // An individual price whose mark equals compare_price_name acts as a sale price.
                // It is treated as net and grossed up in brutto mode: 80 with 23% VAT becomes
                // 98.40. Only when it is positive and below the normal price does the normal price
                // move to compare_at_price and the sale price replace it; a missing mark yields 0
                // and changes nothing.
                if (!String.IsNullOrEmpty(context.compare_price_name))
                {
                    decimal? compare_price = Convert.ToDecimal((product.ExtendedProperties.Element("ExtendedPrices")
                        .Elements("IndividualPrice").Where(ip => ip.Element("mark").Value == context.compare_price_name)
                        .FirstOrDefault())
                        ?.Element("price")?.Value ?? "0");
                    if (compare_price != null)
                    {
                        if (context.price_mode == Context.PriceMode.brutto)
                            compare_price = Math.Round((decimal)compare_price * ((product.Price.vat_rate / 100m) + 1m), 2);

                        if (compare_price < (context.price_mode == Context.PriceMode.brutto ? product.Price.price_gross : product.Price.price_net) && compare_price > 0)
                        {
                            condition.product.variants[0].compare_at_price = condition.product.variants[0].price;
                            condition.product.variants[0].price = (decimal)compare_price;
                        }
                    }
                }
            }

            Types.Products.CreateProduct result = Request<Types.Products.CreateProduct>("products.json", Method.POST, condition);

            // Negative entries for this SKU are dropped before the real mapping is added, so later
            // lookups see the new product instead of a cached absence; the ids come from the first
            // returned variant.
            skuMapping.RemoveAll(m => m.exists == false && string.Compare(m.sku, product.symbol, StringComparison.CurrentCultureIgnoreCase) == 0);
            skuMapping.Add(new SkuMapping(product.symbol, (long)result.product.id, (long)result.product.variants.First().id, (long)result.product.variants.First().inventory_item_id));

            return (long)result.product.id;
        }
        /// <summary>
        /// Resolves one SKU to its mappings, querying GraphQL only when the cache has no entry at
        /// all for it, positive or negative. Matching ignores case, and the returned sequence
        /// excludes negative entries, so an unknown SKU yields an empty result rather than an
        /// exception.
        /// </summary>
        private IEnumerable<SkuMapping> GetProductBySKU(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                throw new ArgumentNullException("sku");

            var prds_skus = skuMapping.Where(m => String.Compare(m.sku, sku, true) == 0);
            if (!prds_skus.Any())
            {
                string query = @"
                query ($q: String!) {
                  productVariants(first: 20, query: $q) {
                    edges {
                      node {
                        id
                        sku        
                        product { id }
                        inventoryItem { id }
                      }
                    }
                  }
                }";

                // Backslashes are escaped first, then single and double quotes, so the SKU can sit
                // inside the single-quoted sku:'...' search term without the newly added
                // backslashes being escaped a second time.
                string clean_sku = sku.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
                var graphql = new GraphQLClient(context);
                var page = graphql.Execute<GetProductsBySku>(query, new { q = $"sku:'{clean_sku}'" });
                if (page?.data?.productVariants?.edges?.Any() == true)
                {
                    foreach (var e in page.data.productVariants.edges)
                    {
                        var node = e.node;

                        // GetIdAsLong turns the global ids into numeric REST ids; a variant
                        // without an inventory item gets inventory id 0.
                        long product_id = node.product.GetIdAsLong();
                        long variant_id = node.GetIdAsLong();
                        long inventory_id = node.inventoryItem?.GetIdAsLong() ?? 0;

                        skuMapping.Add(new SkuMapping(node.sku, product_id, variant_id, inventory_id) { exists = true });
                    }
                }
                else
                {
                    // Records the SKU as absent so repeated lookups skip the GraphQL round trip
                    // until the cache list is replaced.
                    skuMapping.Add(new SkuMapping(sku, 0, 0, 0) { exists = false });
                }

                // Re-reads the cache so the entries just added, compared with the requested SKU
                // while ignoring case, form the result.
                prds_skus = skuMapping.Where(m => String.Compare(m.sku, sku, true) == 0);
            }


            return prds_skus.Where(m => m.exists);
        }

        /// <summary>
        /// Bulk counterpart of GetProductBySKU: SKUs with any cache entry, negative ones included,
        /// are served from the cache, and the rest are looked up in GraphQL batches. Each requested
        /// SKU that a batch does not return gets a negative entry, and only existing mappings are
        /// returned. A null or empty input throws ArgumentNullException.
        /// </summary>
        private IEnumerable<SkuMapping> GetProductsBySKU(IEnumerable<string> skus)
        {
            var result = new List<SkuMapping>();

            var skus_to_request = new List<string>();

            if (skus == null || !skus.Any())
                throw new ArgumentNullException("sku");

            foreach (var sku in skus)
            {
                var mapping = skuMapping.Where(m => String.Compare(m.sku, sku, true) == 0);

                if (mapping.Any())
                {
                    result.AddRange(mapping);
                }
                else
                {
                    skus_to_request.Add(sku);
                }
            }

            if (skus_to_request.Any())
            {
                // Batches of 20 SKUs are OR-joined into one search query; 45 uncached SKUs give
                // ceil(45 / 20) = 3 batches of 20, 20 and 5, each allowing up to 250 returned
                // variants.
                int batch_size = 20;

                int batch_count = (int)Math.Ceiling((decimal)skus_to_request.Count() / (decimal)batch_size);

                for (int i = 0; i < batch_count; i++)
                {
                    var skus_batch = skus_to_request.Skip(i * batch_size).Take(batch_size);

                    string query = @"query ($q: String!) {
                      productVariants(first: 250, query: $q) {
                        edges {
                          node {
                            id
                            sku        
                            product { id }
                            inventoryItem { id }
                          }
                        }
                      }
                    }";

                    var clean_skus = skus_batch.Select(sku => sku.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\""));
                    var graphql = new GraphQLClient(context);
                    // Builds a search term like sku:'A' OR sku:'B' from the escaped SKUs of this
                    // batch.
                    var page = graphql.Execute<GetProductsBySku>(query, new { q = $"sku:'{string.Join("' OR sku:'", clean_skus)}'" });
                    List<SkuMapping> matched_skus_page = new List<SkuMapping>();
                    if (page?.data?.productVariants?.edges?.Any() == true)
                    {
                        foreach (var e in page.data.productVariants.edges)
                        {
                            var node = e.node;
                            var sku = node.sku;

                            long product_id = node.product.GetIdAsLong();
                            long variant_id = node.GetIdAsLong();
                            long inventory_id = node.inventoryItem?.GetIdAsLong() ?? 0;

                            var mapping = new SkuMapping(sku, product_id, variant_id, inventory_id) { exists = true };

                            matched_skus_page.Add(mapping);
                        }
                    }

                    skuMapping.AddRange(matched_skus_page);
                    result.AddRange(matched_skus_page);

                    // Only SKUs of this batch that matched no returned variant, compared while
                    // ignoring case, are recorded as absent.
                    foreach (var sku in skus_batch.Where(sku => !matched_skus_page.Any(m => string.Compare(m.sku, sku, true) == 0)))
                    {
                        skuMapping.Add(new SkuMapping(sku, 0, 0, 0) { exists = false });
                    }
                }
            }

            var prds_skus = result.Where(m => m.exists);

            return prds_skus;
        }

        /// <summary>
        /// Updates every remote variant sharing the symbol through REST, with one request per kind
        /// of change, and returns their product / variant id pairs. A symbol absent from the shop
        /// raises KeyNotFoundException before anything is sent.
        /// </summary>
        public string UpdateProduct(Product product,
            bool update_stock,
            bool update_price,
            bool update_ean,
            bool update_name,
            bool update_desc)
        {
            List<string> ret = new List<string>();

            if (String.IsNullOrEmpty(product.symbol))
                throw new ArgumentNullException("product.symbol");

            var prds_skus = GetProductBySKU(product.symbol)?.ToList();
            if (prds_skus == null || !prds_skus.Any())
                throw new KeyNotFoundException("W sklepie nie istnieje produkt o symbolu '" + product.symbol + "'");

            foreach (var remote_item in prds_skus)
            {
                Dictionary<string, object> condition_variants_update = new Dictionary<string, object>();
                Dictionary<string, object> condition_product_update = new Dictionary<string, object>();
                Dictionary<string, object> condition_stock_update = new Dictionary<string, object>();

                // Same sale-price rule as CreateProduct, except that when the sale price does not
                // apply, compare_at_price is sent as null so an earlier strikethrough price is
                // cleared.
                if (update_price)
                {
                    condition_variants_update["price"] = context.price_mode == Context.PriceMode.brutto ? product.Price.price_gross : product.Price.price_net;

                    if (product.ExtendedProperties != null)
                    {
                        if (!String.IsNullOrEmpty(context.compare_price_name))
                        {
                            decimal? compare_price = Convert.ToDecimal((product.ExtendedProperties.Element("ExtendedPrices")
                                .Elements("IndividualPrice").Where(ip => ip.Element("mark").Value == context.compare_price_name)?
                                .FirstOrDefault()?.Element("price")?.Value) ?? "0");
                            if (compare_price != null)
                            {
                                if (context.price_mode == Context.PriceMode.brutto)
                                    compare_price = Math.Round((decimal)compare_price * ((product.Price.vat_rate / 100m) + 1m), 2); 

                                if (compare_price < (context.price_mode == Context.PriceMode.brutto ? product.Price.price_gross : product.Price.price_net) && compare_price > 0)
                                {
                                    condition_variants_update["compare_at_price"] = condition_variants_update["price"];
                                    condition_variants_update["price"] = (decimal)compare_price;
                                }
                                else
                                {
                                    condition_variants_update["compare_at_price"] = null;
                                }
                            }
                        }
                    }
                }

                if (update_ean)
                {
                    condition_variants_update["barcode"] = product.ean;
                }

                // Quantity is rounded to a whole number and null becomes 0; the inventory item id
                // is stored now, and the location id is added per location below.
                if (update_stock)
                {
                    condition_stock_update["inventory_item_id"] = remote_item.inventory_id;
                    condition_stock_update["available"] = Math.Round(product.quantity ?? 0, 0);
                }

                if (update_name)
                {
                    condition_product_update["title"] = product.name;
                }
                if (update_desc)
                {
                    condition_product_update["body_html"] = product.description;
                }

                // Each request carries only the fields whose flags were set plus the id, so
                // untouched fields keep their remote values.
                if (condition_variants_update.Any())
                {
                    condition_variants_update["id"] = remote_item.variant_id;
                    this.Request<object>(String.Format("variants/{0}.json", remote_item.variant_id), Method.PUT, new { variant = condition_variants_update });
                }

                if (condition_product_update.Any())
                {
                    condition_product_update["id"] = remote_item.product_id;
                    this.Request<object>(String.Format("products/{0}.json", remote_item.product_id), Method.PUT, new { product = condition_product_update });
                }

                // More than one entry means both the item id and available were set, that is,
                // update_stock was requested. The level is then set at every active location,
                // limited to only_these_locations when that list is non-empty, with one POST per
                // location reusing the same dictionary.
                if (condition_stock_update.Count > 1)
                {
                    foreach (var loc in Locations.locations)
                    {
                        if (context.only_these_locations?.Any() == true) // zaktualizuj lokalizacje tylko z tych zdefiniowanych w context-cie
                        {
                            if (!context.only_these_locations.Contains(loc.id))
                                continue;
                        }

                        if (loc.active)
                        {
                            condition_stock_update["location_id"] = loc.id;
                            this.Request<JObject>("inventory_levels/set.json", Method.POST, condition_stock_update);
                        }
                    }
                }

                ret.Add(String.Format("{0} / {1}", remote_item.product_id, remote_item.variant_id));
            }

            // Joins the id pairs with a semicolon-comma separator; two variants give a result like
            // 11 / 21;, 11 / 22.
            return string.Join(";, ", ret);
        }

        /// <summary>
        /// Resolves all symbols once, builds every variant and stock change while recording one
        /// CommandResult per product, and then sends the changes as GraphQL mutations in batches of
        /// 50. Errors raised while building mark only that product, while userErrors returned by a
        /// batch are mapped back to the products that contributed to it.
        /// </summary>
        public List<CommandResult> UpdateProducts_Bulk(IEnumerable<Product> products,
            bool update_quantity,
            bool update_price,
            bool update_ean)
        {
            List<CommandResult> ret = new List<CommandResult>();

            var skus_to_update = GetProductsBySKU(products.Where(p => !string.IsNullOrWhiteSpace(p.symbol)).Select(p => p.symbol));

            List<Dictionary<string, object>> bulk_update = new List<Dictionary<string, object>>();
            List<Product> bulk_update_products = new List<Product>(); // produkt lokalny każdej pozycji bulk_update, aby przy błędzie oznaczyć go jako niepowodzenie
            List<Types.Mutations.UpdateInventoryLevels> bulk_update_stock = new List<Types.Mutations.UpdateInventoryLevels>();

            foreach (Product product in products)
            {
                // Results start as successful; any exception inside the try, including a null
                // quantity when quantity updates are on, turns only this product's result into a
                // failure, and the finally still adds it.
                var result = new CommandResult() { id = product.local_id.Value, success = true };

                try
                {
                    if (String.IsNullOrWhiteSpace(product.symbol))
                        throw new Exception("Pusty symbol produktu");

                    var prds_skus = skus_to_update.Where(m => string.Compare(m.sku, product.symbol, StringComparison.CurrentCultureIgnoreCase) == 0);

                    if (prds_skus == null || !prds_skus.Any())
                        throw new Exception("W sklepie nie istnieje produkt o symbolu '" + product.symbol + "'");

                    result.message = String.Join("; ", prds_skus.Select(ri => String.Format("{0} / {1}", ri.product_id, ri.variant_id)));


                    // Variants that share one inventory item are processed once, keeping the first
                    // mapping of each group.
                    foreach (var remote_item in prds_skus.GroupBy(ri => ri.inventory_id).Select(ri => ri.First()))
                    {
                        Dictionary<string, object> condition_product = new Dictionary<string, object>();

                        Dictionary<string, object> condition_variants_update = new Dictionary<string, object>();

                        condition_product["productId"] = String.Format("gid://shopify/Product/{0}", remote_item.product_id);

                        if (update_quantity)
                        {
                            var inventory_items = prds_skus.Where(ri => ri.sku == remote_item.sku).Select(ri => ri.inventory_id).Distinct();
                            foreach (long inventory_id in inventory_items)
                            {
                                // Targets every active location, narrowed to only_these_locations
                                // when that list is non-empty; Distinct avoids repeated location
                                // ids.
                                foreach (long location_id in Locations.locations
                                    .Where(l => l.active && (context.only_these_locations?.Any() != true || context.only_these_locations.Contains(l.id)))
                                    .Select(l => l.id).Distinct())
                                {
                                    var inventory_mutation = new Types.Mutations.UpdateInventoryLevels()
                                    {
                                        inventoryItemId = String.Format("gid://shopify/InventoryItem/{0}", inventory_id),
                                        locationId = String.Format("gid://shopify/Location/{0}", location_id),
                                        quantity = (int)product.quantity.Value,
                                        // id produktu lokalnego przypisany do tej zmiany stanu magazynowego, potrzebuje mi on w przypadku gdyby wystąpił błąd przy zmianie stanu, aby linie produktu oznaczyć jako niepowodzenie
                                        product = product
                                    };

                                    // Each item-location pair appears once in the stock list: when
                                    // two products resolve to the same pair, the later product's
                                    // quantity and owner overwrite the earlier ones, so the last
                                    // one wins.
                                    var existing_mutation = bulk_update_stock
                                                .FirstOrDefault(m => m.inventoryItemId == inventory_mutation.inventoryItemId &&
                                                               m.locationId == inventory_mutation.locationId);

                                    if (existing_mutation != null)
                                    {
                                        existing_mutation.quantity = inventory_mutation.quantity;
                                        existing_mutation.product = inventory_mutation.product;
                                    }
                                    else
                                    {
                                        bulk_update_stock.Add(inventory_mutation);
                                    }
                                }
                            }
                        }

                        // Same sale-price rule as UpdateProduct, but with the GraphQL field name
                        // compareAtPrice.
                        if (update_price)
                        {
                            condition_variants_update["price"] = context.price_mode == Context.PriceMode.brutto ? product.Price.price_gross : product.Price.price_net;

                            if (product.ExtendedProperties != null)
                            {
                                if (!String.IsNullOrEmpty(context.compare_price_name))
                                {
                                    decimal? compare_price = Convert.ToDecimal((product.ExtendedProperties.Element("ExtendedPrices")
                                        .Elements("IndividualPrice").Where(ip => ip.Element("mark").Value == context.compare_price_name)?
                                        .FirstOrDefault()?.Element("price")?.Value) ?? "0");
                                    if (compare_price != null)
                                    {
                                        if (context.price_mode == Context.PriceMode.brutto)
                                            compare_price = Math.Round((decimal)compare_price * ((product.Price.vat_rate / 100m) + 1m), 2);

                                        if (compare_price < (context.price_mode == Context.PriceMode.brutto ? product.Price.price_gross : product.Price.price_net) && compare_price > 0)
                                        {
                                            condition_variants_update["compareAtPrice"] = condition_variants_update["price"];
                                            condition_variants_update["price"] = (decimal)compare_price;
                                        }
                                        else
                                        {
                                            condition_variants_update["compareAtPrice"] = null;
                                        }
                                    }
                                }
                            }
                        }

                        if (update_ean)
                        {
                            condition_variants_update["barcode"] = product.ean;
                        }

                        if (condition_variants_update.Any())
                        {
                            condition_variants_update["id"] = String.Format("gid://shopify/ProductVariant/{0}", remote_item.variant_id);
                            if (!condition_product.ContainsKey("variants"))
                                condition_product["variants"] = new List<Dictionary<string, object>>();

                            (condition_product["variants"] as List<Dictionary<string, object>>).Add(condition_variants_update);
                        }

                        // productId alone is one entry, so only products with at least one variant
                        // change are queued; bulk_update_products is filled at the same index so
                        // errors can be traced back to a product.
                        if (condition_product.Count > 1)
                        {
                            bulk_update.Add(condition_product);
                            bulk_update_products.Add(product);
                        }
                    }
                }
                catch (Exception e)
                {
                    result.success = false;
                    result.message = e.Message;
                }
                finally
                {
                    ret.Add(result);
                }
            }

            var graphql = new GraphQLClient(context);
            if (bulk_update.Any())
            {
                // Each mutation gets the alias updateProduct followed by a running index that is
                // not reset between batches, so it equals the position in bulk_update and
                // bulk_update_products. With 120 items, the second batch holds aliases
                // updateProduct50 to updateProduct99.
                int batch_size = 50; 

                int batch_count = (int)Math.Ceiling((decimal)bulk_update.Count() / (decimal)batch_size);
                int batch_index = 0;
                for (int i = 0; i < batch_count; i++)
                {
                    var items_batch = bulk_update.Skip(i * batch_size).Take(batch_size);

                    StringBuilder batch = new StringBuilder();
                    batch.AppendLine(@"mutation UpdateProducts {");
                    foreach (var item in items_batch)
                    {
                        batch.AppendLine(String.Format("updateProduct{0}: productVariantsBulkUpdate(", batch_index));

                        var serialized_item = GraphQLSerializer.Serialize(item);
                        batch.AppendLine(serialized_item);

                        batch.AppendLine(@")");
                        batch.AppendLine(@"{product { id }productVariants { id sku }userErrors { message }}");
                        batch.AppendLine(@"");

                        batch_index++;
                    }
                    batch.AppendLine("}");

                    var results = graphql.Execute<UpdateProducts>(batch.ToString()); 
                    if (results?.data != null)
                    {
                        foreach (var updated in results.data.Where(d => d.Value?.userErrors?.Any() == true))
                        {
                            // Strips the alias prefix to recover the index: the key
                            // updateProduct73 points to bulk_update_products[73], and every result
                            // with that product's local id is marked failed with its distinct
                            // error messages.
                            var affected_product = bulk_update_products[int.Parse(updated.Key.Substring("updateProduct".Length))];
                            foreach (var targeted_result in ret.Where(r => r.id == affected_product.local_id))
                            {
                                targeted_result.success = false;
                                targeted_result.message = String.Join(". ", updated.Value.userErrors.Select(e => e.message).Distinct());
                            }
                        }
                    }
                }
            }
            if (bulk_update_stock.Any())
            {
                int batch_size = 50; 

                int batch_count = (int)Math.Ceiling((decimal)bulk_update_stock.Count / (decimal)batch_size);

                for (int i = 0; i < batch_count; i++)
                {
                    var items_batch = bulk_update_stock.Skip(i * batch_size).Take(batch_size).ToList();

                    // All stock changes of a batch go into one inventorySetQuantities input named
                    // after the enum member of product_quantity_update_mode, with reason
                    // correction and the compare check switched off, so quantities are overwritten
                    // whatever their current value.
                    var condition = new
                    {
                        name = context.product_quantity_update_mode.ToString("F"),
                        reason = "correction",
                        ignoreCompareQuantity = true,
                        quantities = items_batch
                    };

                    var results = graphql.Execute<Types.MutationsResults.UpdateInventoryLevels>(@"
mutation InventorySet($input: InventorySetQuantitiesInput!) {
  inventorySetQuantities(input: $input) {
    inventoryAdjustmentGroup {
      createdAt
      reason
      changes { name delta }
    }
    userErrors { message }
  }
}", new { input = condition });
                    // userErrors belong to the whole batch, so every product owning any of its up
                    // to 50 changes is marked failed with the same joined message.
                    if (results?.data?.inventorySetQuantities?.userErrors?.Any() == true)
                    {
                        var err = String.Join(". ", results.data.inventorySetQuantities.userErrors
                            .Select(e => e.message).Distinct());

                        var affected_items = items_batch.Select(p => p.product)?.Select(p => p.local_id)?.Distinct();
                        foreach (var affected_product_id in affected_items)
                        {
                            foreach (var targeted_result in ret.Where(r => r.id == affected_product_id))
                            {
                                targeted_result.success = false;
                                targeted_result.message = err;
                            }
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Returns the order's metafields as key to value; entries with an empty key are skipped,
        /// and a repeated key keeps the last value.
        /// </summary>
        public Dictionary<string, string> GetOrderMetafields(long order_id)
        {
            var result = new Dictionary<string, string>();

            var metafields = this.Request<GetOrder>(String.Format("orders/{0}/metafields", order_id)).metafields;

            if (metafields?.Any() == true)
            {
                foreach (var metafield in metafields)
                {
                    if (!String.IsNullOrEmpty(metafield.key))
                    {
                        result[metafield.key] = metafield.value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Needs two REST calls, the variant and then its product, to build a broker Product keyed
        /// by the variant id with the product as parent.
        /// </summary>
        public Product GetProductByVariantId(long variant_id)
        {
            Product result = new Product();

            var variant = this.Request<Types.ProductVariants.Get>(String.Format("variants/{0}.json", variant_id)).variant;
            var product = this.Request<Types.Products.Get>(String.Format("products/{0}.json", variant.product_id)).product;

            result.id = variant_id;
            result.parent_id = product.id;
            result.symbol = variant.sku;

            result.name = product.title;

            // The first option is appended to the name unless it is Default Title, the value
            // Shopify gives products without real options, so a single-variant product keeps its
            // plain title.
            if (!String.IsNullOrEmpty(variant.option1) && variant.option1 != "Default Title")
                result.name = result.name + " - " + variant.option1;

            result.model = product.handle;
            result.is_variant = product.variants.Count() > 1;

            result.manufacturer = product.vendor;

            result.quantity = variant.inventory_quantity;

            result.Price = new Price();
            // The variant carries no rate, so taxable variants get the context default and others
            // keep the Price default; the price is then taken as gross or net by price_mode and
            // the other side is derived to 2 decimals.
            if (variant.taxable)
            {
                result.Price.vat_rate = context.default_vat_rate;
            }

            if (context.price_mode == Context.PriceMode.brutto)
            {
                result.Price.price_gross = variant.price ?? 0;
                result.Price.FromGrossToNet(2);
            }
            else
            {
                result.Price.price_net = variant.price ?? 0;
                result.Price.FromNetToGross(2);
            }

            result.description = product.body_html;
            result.weight = variant.weight;
            result.ean = variant.barcode;

            if (product.images?.Any() == true)
            {
                result.image_urls = new List<string>();
                result.image_urls.AddRange(product.images.Select(i => i.src));
            }

            return result;
        }

        /// <summary>
        /// Derives shipping methods from past orders: each order's shipping line titles are joined
        /// into one name, and distinct names, compared while ignoring case, become both id and
        /// label. At most max_pages pages of 250 orders are read, so the default covers up to 2500
        /// orders.
        /// </summary>
        public GetShippingMethodsCommandResult GetShippingMethods(int max_pages = 10)
        {
            GetShippingMethodsCommandResult ret = new GetShippingMethodsCommandResult();
            ret.ShippingMethods = new List<IdNamePair>();

            List<string> methods = new List<string>();

            String next_page = "status=any&limit=250";

            int page_index = 0;

            while (!String.IsNullOrEmpty(next_page))
            {
                var orders = this.Request<Types.Orders.GetOrders>("orders.json?" + next_page, Method.GET, out next_page);

                foreach (var order in orders.orders)
                {
                    if (order.shipping_lines != null && order.shipping_lines.Any())
                    {
                        string shipping_method_name = string.Join("; ", order.shipping_lines.Select(sl => sl.title));

                        if (!methods.Contains(shipping_method_name, StringComparer.CurrentCultureIgnoreCase))
                        {
                            methods.Add(shipping_method_name);
                        }
                    }
                }

                page_index++;
                if (page_index >= max_pages)
                    break;
            }

            ret.ShippingMethods.AddRange(methods.Select(n => new IdNamePair(n, n)));

            return ret;
        }

        /// <summary>
        /// Rebuilds the SKU cache from scratch while listing products. Each page of 250 products is
        /// followed by inventory-item requests in batches of 20 ids, because the SKU is read from
        /// the inventory item; variants with no matching inventory item are left out of both the
        /// list and the cache.
        /// </summary>
        public GetProductsListCommandResult GetProductList()
        {
            GetProductsListCommandResult ret = new GetProductsListCommandResult();

            skuMapping = new List<SkuMapping>();

            string next_page = "limit=250&fields=id,variants,title";

            var inventory_items = new List<Types.Inventory.GetInventory.Inventory_Items>();
            var all_products = new List<Types.Products.GetProducts.Product>();
            while (!String.IsNullOrEmpty(next_page))
            {
                var products = this.Request<GetProducts>("products.json?" + next_page, Method.GET, out next_page).products;

                var inventory_ids = products.SelectMany(p => p.variants.Select(v => v.inventory_item_id)).Distinct();
                int batch_size = 20;
                int batch_count = (int)Math.Ceiling((decimal)inventory_ids.Count() / (decimal)batch_size);
                for (int i = 0; i < batch_count; i++)
                {
                    var ids_batch = inventory_ids.Skip(i * batch_size).Take(batch_size);

                    var inventory = this.Request<GetInventory>("inventory_items.json?ids=" + String.Join(",", ids_batch));

                    inventory_items.AddRange(inventory.inventory_items);
                }

                all_products.AddRange(products);
            }

            foreach (var product in all_products)
            {
                foreach (var variant in product.variants)
                {
                    var inventory = inventory_items.Where(ii => ii.id == variant.inventory_item_id)?.FirstOrDefault();

                    if (inventory != null)
                    {
                        ProductListItem pi = new ProductListItem();

                        pi.symbol = inventory.sku;
                        pi.id = variant.id;
                        // Only products with more than one variant get a parent id and a model,
                        // both set from the product id, so variants of one product can be grouped.
                        pi.is_variant = product.variants.Count() > 1;
                        if (pi.is_variant)
                        {
                            pi.parent_id = product.id;
                            pi.model = product.id.ToString();
                        }

                        // The variant title is appended only when it differs from the product
                        // title, is non-empty and is not Default Title; product Shirt with variant
                        // Red gives Shirt - Red.
                        if (product.title != variant.title && !String.IsNullOrEmpty(variant.title) && variant.title != "Default Title")
                        {
                            pi.name = product.title + " - " + variant.title;
                        }
                        else
                        {
                            pi.name = product.title;
                        }

                        skuMapping.Add(new SkuMapping(inventory.sku, product.id, variant.id, inventory.id));

                        ret.ProductListItem.Add(pi);
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// Fulfills everything still fulfillable. An order already marked fulfilled returns at
        /// once; otherwise one fulfillment covers each fulfillment order's lines with a positive
        /// fulfillable quantity, each at its full remaining quantity. Fulfillment orders with
        /// nothing left are omitted, and if none remain no request is sent.
        /// </summary>
        public void TryFulfillOrder(long order_id)
        {
            var order = this.Request<Types.Orders.GetOrder>(String.Format("orders/{0}.json", order_id))?.order;

            if (order == null)
                throw new Exception(String.Format("Brak informacji o zamówieniu #{0}", order_id));

            if (order.fulfillment_status == "fulfilled") // już zrealizowane
                return;


            var fulfillment_orders = this.Request<Types.Fulfillment.GetFulfillmentOrders>(String.Format("orders/{0}/fulfillment_orders.json", order_id))?.fulfillment_orders;

            if (fulfillment_orders == null || !fulfillment_orders.Any())
                throw new Exception(String.Format("Brak fulfillment orders dla zamówienia #{0}", order_id));


            var condition = new Types.Fulfillment.FulfillOrderRequest();

            foreach (var fo in fulfillment_orders)
            {
                var items_condition = new Types.Fulfillment.FulfillOrderRequest.Fulfillment.LineItemsByFulfillmentOrder()
                {
                    fulfillment_order_id = fo.id
                };

                foreach (var li in fo.line_items)
                {
                    if (li.fulfillable_quantity > 0)
                    {
                        items_condition.fulfillment_order_line_items.Add(new Types.Fulfillment.FulfillOrderRequest.Fulfillment.FulfillmentOrderLineItem()
                        {
                            id = li.id,
                            quantity = li.fulfillable_quantity // wszystko co można zrealizować
                        });
                    }
                }

                if (items_condition.fulfillment_order_line_items.Any())
                    condition.fulfillment.line_items_by_fulfillment_order.Add(items_condition);
            }

            // realizuj wszystko
            if (condition.fulfillment.line_items_by_fulfillment_order.Any())
            {
                this.Request<JObject>("fulfillments.json", Method.POST, condition);
            }
        }


        /// <summary>
        /// Returns the raw order JSON so callers can read fields by path, with metafields attached
        /// under order._metafields; an exception while attaching them is swallowed and the order
        /// comes back without them, but a failing metafield request still propagates.
        /// </summary>
        public JObject GetOrder(long id)
        {
            JObject jOrder = this.Request<JObject>(String.Format("orders/{0}.json", id));
            if (jOrder == null)
                throw new Exception("jOrder == null");

            var metafields = GetOrderMetafields(id);

            if (metafields != null && metafields.Any())
            {
                try
                {
                    jOrder["order"]["_metafields"] = JObject.FromObject(metafields);
                }
                catch { }

            }
            return jOrder;
        }

        /// <summary>
        /// Loads each order separately and maps it into a broker Order; any exception for one id is
        /// recorded in Errors under that id, and the loop goes on with the next id.
        /// </summary>
        public GetOrdersCommandResult GetOrdersById(IEnumerable<long> order_ids)
        {
            GetOrdersCommandResult result = new GetOrdersCommandResult();

            List<IdNamePair> all_statuses = new List<IdNamePair>(OrderStatuses);
            all_statuses.AddRange(FulfillmentStatuses);
            all_statuses.AddRange(FinancialStatuses);

            foreach (var id in order_ids)
            {
                try
                {
                    Broker.BrokerTypes.Order order = new Broker.BrokerTypes.Order();

                    // pobierz z shopify
                    var jOrder = GetOrder(id);

                    var shopify_order = jOrder?.ToObject<Types.Orders.GetOrder>()?.order;

                    // When the VAT id field path ends with address2, that address line holds the
                    // VAT id, so every address below is built from address1 only.
                    bool vat_id_in_address2 = String.IsNullOrEmpty(context.vat_id_field) ? false
                        : context.vat_id_field.EndsWith("address2");

                    if (shopify_order == null)
                        throw new Exception("order == null");

                    order.id = shopify_order.id;
                    order.sub_id = shopify_order.name;

                    order.notes = shopify_order.note;

                    IdNamePair status = new IdNamePair();

                    // The status comes from the field chosen by order_statuses_source; for
                    // financial and fulfillment status an unknown or null value falls back to
                    // unpaid or unfulfilled, while the status source has no fallback.
                    if (context.order_statuses_source == Context.OrderStatusesSource.status)
                    {
                        status = all_statuses.Where(s => String.Compare(s.id, shopify_order.status.ToString("F"), true) == 0).FirstOrDefault();
                    }
                    else if (context.order_statuses_source == Context.OrderStatusesSource.financial_status)
                    {
                        status = all_statuses.Where(s => String.Compare(s.id, shopify_order.financial_status, true) == 0).FirstOrDefault();

                        if (status == null)
                            status = all_statuses.Where(s => String.Compare(s.id, "unpaid", true) == 0).FirstOrDefault(); // domyślnie status niezapłacony
                    }
                    else if (context.order_statuses_source == Context.OrderStatusesSource.fulfillment_status)
                    {
                        status = all_statuses.Where(s => String.Compare(s.id, shopify_order.fulfillment_status, true) == 0).FirstOrDefault();

                        if (status == null)
                            status = all_statuses.Where(s => String.Compare(s.id, "unfulfilled", true) == 0).FirstOrDefault(); // domyślnie status nie zrealizowany
                    }

                    order.Status = status;

                    order.date = shopify_order.created_at;
                    order.currency = shopify_order.currency;

                    // With use_presentment_money, the currency and total switch to the presentment
                    // values whenever those are present and the amount is positive.
                    if (context.use_presentment_money && !String.IsNullOrEmpty(shopify_order.presentment_currency))
                        order.currency = shopify_order.presentment_currency;

                    order.total = shopify_order.total_price;

                    if (context.use_presentment_money && shopify_order.total_price_set?.presentment_money?.amount > 0)
                        order.total = shopify_order.total_price_set.presentment_money.amount.Value;

                    order.payment_method = shopify_order.payment_gateway_names?.LastOrDefault() ?? "";

                    // płatności
                    var transactions = this.Request<GetForOrder>(String.Format("orders/{0}/transactions.json", shopify_order.id))?.transactions?
                        .Where(t => String.Compare(t.status, "success", true) == 0 && t.test == false && (t.kind == "sale" || t.kind == "capture"))?
                        .OrderBy(t => t.created_at);

                    if (transactions != null && transactions.Any())
                    {
                        order.payment_amount = transactions.Sum(t => t.amount);
                        order.payment_date = transactions.LastOrDefault().created_at;
                        order.payment_id = transactions.LastOrDefault().payment_id;
                    }

                    order.notes = shopify_order.note ?? "";

                    // klient
                    if (shopify_order.customer == null)
                        throw new Exception("Brak danych klienta");

                    // The billing address falls back to the customer's default address; having
                    // neither aborts this order with an error.
                    var billing_address = shopify_order.billing_address ?? shopify_order.customer.default_address;
                    if (billing_address == null)
                        throw new Exception("Brak danych płatnika");


                    Customer invoice_to = new Customer(); // płatnik

                    invoice_to.id = shopify_order.customer.id.ToString();
                    invoice_to.first_name = billing_address.first_name;
                    invoice_to.last_name = billing_address.last_name;
                    invoice_to.name = billing_address.company;

                    // Address lines are joined with a space and one pass of double-space
                    // replacement; a null address2 just leaves a trailing space.
                    if (vat_id_in_address2)
                    {
                        invoice_to.address = (billing_address.address1 ?? "").Replace("  ", " ");
                    }
                    else
                    {
                        invoice_to.address = (billing_address.address1 + " " + billing_address.address2).Replace("  ", " ");
                    }
                    invoice_to.postcode = billing_address.zip;
                    invoice_to.city = billing_address.city;

                    invoice_to.country_iso_code = billing_address.country_code;
                    invoice_to.phone = billing_address.phone ?? shopify_order.customer.phone ?? shopify_order.customer.default_address?.phone;
                    invoice_to.email = shopify_order.customer.email;
                    // A configured vat_id_field is a JSON path into the raw order; otherwise the
                    // VAT id is read from the named note attribute, which gives null when that
                    // name is not configured.
                    if (!String.IsNullOrEmpty(context.vat_id_field))
                    {
                        invoice_to.vat_id = jOrder.SelectToken(context.vat_id_field)?.ToString();
                    }
                    else
                    {
                        invoice_to.vat_id = GetNoteAttributeByName(context.vat_id_note_field_name, shopify_order);
                    }

                    // Built from the customer's default address as the last fallback, used when
                    // both billing and shipping data turn out empty.
                    Customer default_customer = new Customer();

                    if (shopify_order.customer.default_address != null)
                    {
                        default_customer.id = shopify_order.customer.id.ToString();
                        default_customer.first_name = shopify_order.customer.default_address.first_name;
                        default_customer.last_name = shopify_order.customer.default_address.last_name;
                        default_customer.name = shopify_order.customer.default_address.company;
                        if (vat_id_in_address2)
                        {
                            default_customer.address = (shopify_order.customer.default_address.address1 ?? "").Replace("  ", " ");
                        }
                        else
                        {
                            default_customer.address = (shopify_order.customer.default_address.address1 + " " + shopify_order.customer.default_address.address2).Replace("  ", " ");
                        }
                        default_customer.postcode = shopify_order.customer.default_address.zip;
                        default_customer.city = shopify_order.customer.default_address.city;

                        default_customer.country_iso_code = shopify_order.customer.default_address.country_code;
                        default_customer.phone = shopify_order.customer.default_address.phone ?? shopify_order.customer.phone;
                        default_customer.email = shopify_order.customer.email;

                    }

                    if (!String.IsNullOrEmpty(context.vat_id_field))
                    {
                        default_customer.vat_id = jOrder.SelectToken(context.vat_id_field)?.ToString();
                    }
                    else
                    {
                        default_customer.vat_id = GetNoteAttributeByName(context.vat_id_note_field_name, shopify_order);
                    }

                    // wczytanie niestandardowych pól
                    TryFetchCustomerFromAttributes(invoice_to, shopify_order);

                    // odbiorca
                    Customer ship_to = new Customer();

                    ship_to.id = shopify_order.customer.id.ToString();
                    // Without a shipping address only the customer id is set, leaving the rest for
                    // IsEmpty below to judge.
                    if (shopify_order.shipping_address != null)
                    {
                        ship_to.first_name = shopify_order.shipping_address.first_name;
                        ship_to.last_name = shopify_order.shipping_address.last_name;
                        ship_to.name = shopify_order.shipping_address.company;


                        if (vat_id_in_address2)
                        {
                            ship_to.address = (shopify_order.shipping_address.address1 ?? "").Replace("  ", " ");
                        }
                        else
                        {
                            ship_to.address = (shopify_order.shipping_address.address1 + " " + shopify_order.shipping_address.address2).Replace("  ", " ");
                        }
                        ship_to.postcode = shopify_order.shipping_address.zip;
                        ship_to.city = shopify_order.shipping_address.city;

                        ship_to.country_iso_code = shopify_order.shipping_address.country_code;
                        ship_to.phone = shopify_order.shipping_address.phone ?? shopify_order.customer.phone ?? shopify_order.customer.default_address?.phone;
                        ship_to.email = shopify_order.customer.email;

                    }


                    // A billing record without any personal name borrows it from the shipping
                    // record, as happens with a company-only billing address.
                    if (String.IsNullOrEmpty(invoice_to.first_name) && String.IsNullOrEmpty(invoice_to.last_name))
                    {
                        invoice_to.first_name = ship_to.first_name;
                        invoice_to.last_name = ship_to.last_name;
                    }

                    order.CustomerPayment = invoice_to;
                    order.CustomerShipping = ship_to;


                    // Each side falls back to the other when empty and to the default customer
                    // when both are empty; the shipping side is settled first, from the original
                    // invoice_to.
                    if (order.CustomerShipping.IsEmpty())
                        order.CustomerShipping = invoice_to.IsEmpty() ? default_customer : invoice_to;

                    if (order.CustomerPayment.IsEmpty())
                        order.CustomerPayment = ship_to.IsEmpty() ? default_customer : ship_to;


                    // Without a configured attribute name, an invoice is wanted when the payer has
                    // both a VAT id and a company name; otherwise the named note attribute must
                    // equal yes, ignoring case.
                    if (String.IsNullOrEmpty(context.want_invoice_entity_name))
                    {
                        order.want_invoice = !String.IsNullOrWhiteSpace(invoice_to.vat_id) && !String.IsNullOrWhiteSpace(invoice_to.name);
                    }
                    else
                    {
                        order.want_invoice = (string.Compare(GetNoteAttributeByName(context.want_invoice_entity_name, shopify_order) ?? "", "yes", true) == 0);
                    }

                    #region pobieranie pozycji zamówienia

                    order.Positions = new List<OrderPosition>();

                    // Accumulates line-level discounts so the order-level discount below counts
                    // only the remainder.
                    decimal sum_of_discounted_items_total = 0;

                    foreach (var item in shopify_order.line_items)
                    {
                        Broker.BrokerTypes.OrderPosition pos = new Broker.BrokerTypes.OrderPosition();
                        pos.type = OrderPosition.PositionType.Product;
                        pos.remote_id = item.product_id ?? 0;
                        pos.remote_line_id = item.id;
                        pos.name = item.title;

                        // pos.name starts as the line title and is replaced by the full name or
                        // the variant title when order_product_name_source selects them.
                        if (context.order_product_name_source == Context.OrderProductNameSources.Name)
                        {
                            pos.name = item.name;
                        }
                        if (context.order_product_name_source == Context.OrderProductNameSources.VariantTitle)
                        {
                            pos.name = item.variant_title;
                        }

                        pos.notes = item.variant_title ?? "";
                        pos.quantity = item.quantity;
                        pos.symbol = item.sku;

                        pos.Price = new Price();
                        // The single line price is stored on both sides first; order_prices then
                        // decides which side it is, and the other side is recomputed below.
                        pos.Price.price_net = item.price;
                        pos.Price.price_gross = item.price;

                        if (context.use_presentment_money && item.price_set?.presentment_money?.amount > 0)
                        {
                            pos.Price.price_net = item.price_set.presentment_money.amount.Value;
                            pos.Price.price_gross = item.price_set.presentment_money.amount.Value;
                        }

                        // With several tax lines, vat_rate_entity_name must be set and selects the
                        // first line whose title contains it, ignoring case; if none contains it
                        // the rate becomes 0. Rates come as fractions, so 0.23 becomes 23.
                        var lines_tax_line = item.tax_lines.FirstOrDefault();
                        if (item.tax_lines.Count() > 1)
                        {
                            if (String.IsNullOrWhiteSpace(context.vat_rate_entity_name))
                                throw new Exception("Pozycja zawiera kilka stawek podatkowych: " + String.Join(", ", item.tax_lines.Select(tl => tl.title))
                                    + ". Ustaw wartość ShopifyVatRateEntityName.");

                            lines_tax_line = item.tax_lines.Where(tl => (tl.title ?? "").ToUpper()
                                .Contains(context.vat_rate_entity_name.ToUpper())).FirstOrDefault();
                        }

                        pos.Price.vat_rate = (lines_tax_line?.rate ?? 0) * 100;

                        if (context.order_prices == Context.OrderPrices.IncludingTax)
                        {
                            pos.Price.FromGrossToNet(2);
                        }
                        else
                        {
                            pos.Price.FromNetToGross(2);
                        }

                        // The line's total discount is spread per unit and subtracted on the tax
                        // side chosen by order_prices, after the undiscounted price is kept in
                        // OriginalPrice. A discount of 10 on quantity 4 gives 2.50 per unit, so a
                        // gross price of 50 becomes 47.50, and 10 is added to the running sum.
                        if (item.total_discount > 0 && pos.quantity > 0)
                        {
                            var unit_discount = default(decimal);

                            if (context.use_presentment_money && item.total_discount_set?.presentment_money?.amount > 0)
                            {
                                unit_discount = item.total_discount_set.presentment_money.amount.Value / pos.quantity;
                            }
                            else
                            {
                                unit_discount = item.total_discount.Value / pos.quantity;
                            }

                            sum_of_discounted_items_total += unit_discount * pos.quantity;

                            pos.OriginalPrice = new Price() { price_net = pos.Price.price_net, price_gross = pos.Price.price_gross, vat_rate = pos.Price.vat_rate };
                            if (context.order_prices == Context.OrderPrices.IncludingTax)
                            {
                                pos.Price.price_gross -= Math.Round(unit_discount, 2);
                                pos.Price.FromGrossToNet(2);
                            }
                            else
                            {
                                pos.Price.price_net -= Math.Round(unit_discount, 2);
                                pos.Price.FromNetToGross(2);
                            }
                        }

                        order.Positions.Add(pos);
                    }
                    #endregion

                    // wysyłka
                    if (shopify_order.shipping_lines?.Any() == true)
                    {
                        // All shipping lines become one shipping position of quantity 1 whose name
                        // joins their titles and whose price is their sum; the tax lines and phone
                        // come from the first shipping line only.
                        Broker.BrokerTypes.OrderPosition pos = new Broker.BrokerTypes.OrderPosition();
                        var shipping_method = shopify_order.shipping_lines.First();
                        pos.type = OrderPosition.PositionType.Shipping;
                        pos.name = String.Join("; ", shopify_order.shipping_lines.Select(sl => sl.title));
                        pos.notes = pos.name;
                        pos.quantity = 1;

                        pos.Price = new Price();
                        pos.Price.price_net = shopify_order.shipping_lines.Sum(sl => sl.price);
                        pos.Price.price_gross = shopify_order.shipping_lines.Sum(sl => sl.price);

                        // Discounted shipping prices replace the list prices unless
                        // use_total_discounts_set is on, in which case the summed list prices are
                        // kept.
                        var shipping_discount_set = shopify_order.shipping_lines.Select(sl => sl.discounted_price_set).Where(ds => ds != null && !context.use_total_discounts_set);
                        if (shipping_discount_set?.Any() == true)
                        {
                            pos.Price.price_net = shipping_discount_set.Sum(ds => ds.shop_money.amount.GetValueOrDefault());
                            pos.Price.price_gross = shipping_discount_set.Sum(ds => ds.shop_money.amount.GetValueOrDefault());
                        }

                        // Presentment amounts override shop amounts when their sum is positive,
                        // and discounted presentment amounts override both when discounted prices
                        // apply.
                        if (context.use_presentment_money)
                        {
                            var shipping_price = shopify_order.shipping_lines.Sum(sl => sl.price_set?.presentment_money?.amount ?? 0);
                            if (shipping_price > 0)
                            {
                                pos.Price.price_net = shipping_price;
                                pos.Price.price_gross = shipping_price;
                            }

                            if (shipping_discount_set?.Any() == true)
                            {
                                pos.Price.price_net = shipping_discount_set.Sum(ds => ds.presentment_money.amount.GetValueOrDefault());
                                pos.Price.price_gross = shipping_discount_set.Sum(ds => ds.presentment_money.amount.GetValueOrDefault());
                            }
                        }

                        var shipping_tax_line = shipping_method.tax_lines.FirstOrDefault();
                        if (shipping_method.tax_lines.Count() > 1)
                        {
                            if (String.IsNullOrWhiteSpace(context.vat_rate_entity_name))
                                throw new Exception("Pozycja zawiera kilka stawek podatkowych: " + String.Join(", ", shipping_method.tax_lines.Select(tl => tl.title))
                                    + ". Ustaw wartość ShopifyVatRateEntityName.");

                            shipping_tax_line = shipping_method.tax_lines.Where(tl => (tl.title ?? "").ToUpper()
                                .Contains(context.vat_rate_entity_name.ToUpper())).FirstOrDefault();
                        }

                        // Shipping inherits the rate of the last position added so far, normally
                        // the last product line, or 0 when there is none, unless its own selected
                        // tax line gives a rate, rounded to a whole percent so 0.23 becomes 23.
                        var item_stawka_vat = order.Positions.LastOrDefault()?.Price?.vat_rate;
                        pos.Price.vat_rate = item_stawka_vat ?? 0;
                        if (shipping_tax_line != null)
                        {
                            pos.Price.vat_rate = Math.Round(shipping_tax_line.rate * 100);
                        }

                        if (context.order_prices == Context.OrderPrices.IncludingTax)
                        {
                            pos.Price.FromGrossToNet(2);
                        }
                        else
                        {
                            pos.Price.FromNetToGross(2);
                        }

                        order.Positions.Add(pos);

                        // A phone on the first shipping line overrides the phone of whichever
                        // customer record ended up as CustomerShipping.
                        if (!String.IsNullOrWhiteSpace(shipping_method.phone))
                        {
                            order.CustomerShipping.phone = shipping_method.phone;
                        }
                    }

                    // Only with use_total_discounts_set is an order-level discount set, equal to
                    // the order's total discounts minus the line discounts already applied: 15
                    // minus 10 gives 5, while a remainder below 0.01 leaves it at 0.
                    order.total_discount = 0;
                    if (context.use_total_discounts_set && shopify_order.total_discounts_set != null)
                    {
                        var discount = default(decimal);

                        if (context.use_presentment_money)
                            discount = shopify_order.total_discounts_set?.presentment_money?.amount ?? 0;
                        else
                            discount = shopify_order.total_discounts_set?.shop_money?.amount ?? 0;

                        var adjusting_ammount = (discount - sum_of_discounted_items_total);
                        if (adjusting_ammount >= 0.01m)
                            order.total_discount = adjusting_ammount;
                    }

                    // Note attributes are copied after the three status keys, so an attribute with
                    // one of those names overwrites it.
                    order.ExtendedProperties["financial_status"] = shopify_order.financial_status ?? "";
                    order.ExtendedProperties["fulfillment_status"] = shopify_order.fulfillment_status ?? "";
                    order.ExtendedProperties["readiness_status"] = shopify_order.status.ToString("F");
                    if (shopify_order.note_attributes?.Any() == true)
                    {
                        foreach (var notes in shopify_order.note_attributes)
                        {
                            order.ExtendedProperties[notes.name] = notes.value;
                        }
                    }


                    result.Orders.Add(order);
                }
                catch (Exception ex)
                {
                    result.Errors.Add(new LineError()
                    {
                        id = id,
                        error = ex.Message,
                        inner_exception = ex
                    });
                }
            }

            return result;
        }


        /// <summary>
        /// Applies configured note attributes to the billing customer and does nothing unless a
        /// company or address attribute name is set. Each field keeps its current value when its
        /// attribute is absent or its name is unset, and a non-empty company name clears first and
        /// last name so the record reads as a company.
        /// </summary>
        private void TryFetchCustomerFromAttributes(Customer customer_billing, Types.Orders.GetOrders.Order order)
        {
            if (String.IsNullOrEmpty(context.company_entity_name)
                && String.IsNullOrEmpty(context.address_entity_name))
                return;

            customer_billing.name = GetNoteAttributeByName(context.company_entity_name, order) ?? customer_billing.name;

            if (!String.IsNullOrEmpty(customer_billing.name))
            {
                customer_billing.first_name = "";
                customer_billing.last_name = "";
            }

            customer_billing.country_iso_code = GetNoteAttributeByName(context.country_entity_name, order) ?? customer_billing.country_iso_code;
            customer_billing.address = GetNoteAttributeByName(context.address_entity_name, order) ?? customer_billing.address;
            customer_billing.city = GetNoteAttributeByName(context.city_entity_name, order) ?? customer_billing.city;
            customer_billing.postcode = GetNoteAttributeByName(context.postcode_entity_name, order) ?? customer_billing.postcode;
            customer_billing.phone = GetNoteAttributeByName(context.phone_entity_name, order) ?? customer_billing.phone;
        }
        /// <summary>
        /// Returns the value of the first note attribute whose name matches while ignoring case, or
        /// null when the name is empty or nothing matches; callers rely on that null to fall back
        /// with ??.
        /// </summary>
        private string GetNoteAttributeByName(string attr_name, Types.Orders.GetOrders.Order order)
        {
            if (String.IsNullOrEmpty(attr_name))
                return null;

            string attributeValue = null;

            if (order.note_attributes?.Any() == true)
            {
                var na = order.note_attributes.Where(a => string.Compare(a.name, attr_name, StringComparison.CurrentCultureIgnoreCase) == 0).FirstOrDefault();
                if (na != null)
                    attributeValue = na.value;
            }


            return attributeValue;
        }

        /// <summary>
        /// Pages through all orders, 250 per page, keeping those that match any requested status;
        /// unfulfilled also matches orders whose fulfillment status is null. With a positive limit,
        /// paging stops after the page that reaches it, and the kept orders are then sorted by id
        /// descending and cut to the limit.
        /// </summary>
        public GetOrderListCommandResult GetOrderList(IEnumerable<string> order_statuses, int limit)
        {
            GetOrderListCommandResult result = new GetOrderListCommandResult();

            String next_page = "status=any&limit=250";

            if (order_statuses == null)
                order_statuses = new string[] { OrderStatus_Any };

            if (order_statuses.Contains(OrderStatus_None) && order_statuses.Count() == 1)
            {
                return result;
            }

            List<IdNamePair> all_statuses = new List<IdNamePair>(OrderStatuses);
            all_statuses.AddRange(FulfillmentStatuses);
            all_statuses.AddRange(FinancialStatuses);

            while (!String.IsNullOrEmpty(next_page))
            {
                var orders = this.Request<Types.Orders.GetOrders>("orders.json?" + next_page, Method.GET, out next_page);

                foreach (var order in orders.orders)
                {
                    // Order status is compared through its enum, whereas financial and fulfillment
                    // statuses are matched as raw strings, case-sensitively.
                    if (order_statuses.Contains(OrderStatus_Any) ||
                        order_statuses.Contains(order.financial_status) ||
                        order_statuses.Contains(order.fulfillment_status) ||
                        (order_statuses.Contains("unfulfilled") && order.fulfillment_status == null) ||
                        (order_statuses.Contains("open") && order.status == Types.Orders.GetOrders.Order.Status.open) ||
                        (order_statuses.Contains("closed") && order.status == Types.Orders.GetOrders.Order.Status.closed) ||
                        (order_statuses.Contains("cancelled") && order.status == Types.Orders.GetOrders.Order.Status.cancelled)
                        )
                    {
                        var list_item = new OrderListItem();

                        // The customer name is the email unless both first and last name exist,
                        // which gives First Last (email).
                        string customer_name = order.email;
                        if (!String.IsNullOrEmpty(order.customer?.first_name) && !String.IsNullOrEmpty(order.customer?.last_name))
                            customer_name = order.customer.first_name + " " + order.customer.last_name + " (" + order.email + ")";

                        list_item.id = order.id;
                        list_item.sub_id = order.name;

                        list_item.notes = order.note;

                        IdNamePair status = new IdNamePair();

                        if (context.order_statuses_source == Context.OrderStatusesSource.status)
                        {
                            status = all_statuses.Where(s => String.Compare(s.id, order.status.ToString("F"), true) == 0).FirstOrDefault();
                        }
                        else if (context.order_statuses_source == Context.OrderStatusesSource.financial_status)
                        {
                            status = all_statuses.Where(s => String.Compare(s.id, order.financial_status, true) == 0).FirstOrDefault();

                            if (status == null)
                                status = all_statuses.Where(s => String.Compare(s.id, "unpaid", true) == 0).FirstOrDefault(); // domyślnie status niezapłacony
                        }
                        else if (context.order_statuses_source == Context.OrderStatusesSource.fulfillment_status)
                        {
                            status = all_statuses.Where(s => String.Compare(s.id, order.fulfillment_status, true) == 0).FirstOrDefault();

                            if (status == null)
                                status = all_statuses.Where(s => String.Compare(s.id, "unfulfilled", true) == 0).FirstOrDefault(); // domyślnie status nie zrealizowany
                        }

                        list_item.Status = status;
                        list_item.customer_name = customer_name;
                        list_item.date = order.created_at;

                        list_item.currency = order.currency;

                        if (context.use_presentment_money && !String.IsNullOrEmpty(order.presentment_currency))
                            list_item.currency = order.presentment_currency;

                        list_item.total = order.total_price;

                        if (context.use_presentment_money && order.total_price_set?.presentment_money?.amount > 0)
                            list_item.total = order.total_price_set.presentment_money.amount.Value;

                        result.Orders.Add(list_item);
                    }

                }

                if (limit > 0 && result.Orders.Count >= limit)
                    break;
            }

            result.Orders = result.Orders.OrderByDescending(o => o.id).ToList();

            if (limit > 0)
            {
                result.Orders = result.Orders.Take(limit).ToList();
            }

            return result;
        }

        /// <summary>
        /// Collects payment gateway names from past orders; paging stops once 1000 raw names,
        /// duplicates included, have been gathered, and empty names are dropped before the distinct
        /// names become id and label pairs.
        /// </summary>
        public GetPaymentMethodsCommandResult GetPaymentMethods()
        {
            int limit = 1000;

            string next_page = "limit=250";

            List<string> methods = new List<string>();

            while (!String.IsNullOrEmpty(next_page))
            {
                var orders = this.Request<Types.Orders.GetOrders>("orders.json?" + next_page, Method.GET, out next_page);


                foreach (var order in orders.orders)
                {
                    if (order.payment_gateway_names != null)
                    {
                        methods.AddRange(order.payment_gateway_names);
                    }
                }

                if (limit > 0 && methods.Count >= limit)
                    break;
            }

            return new GetPaymentMethodsCommandResult()
            {
                Payments = methods.Where(m => !String.IsNullOrEmpty(m)).Distinct().Select(m => new IdNamePair(m, m)).ToList()
            };
        }

        /// <summary>
        /// Overload for calls that ignore pagination; the next-page value is discarded.
        /// </summary>
        private T Request<T>(string endpoint, Method method = Method.GET, object body = null)
        {
            string next_page = null;
            return Request<T>(endpoint, method, out next_page, body);
        }
        /// <summary>
        /// Each REST call passes through here: it waits first when the rate limit is reached, sends
        /// the JSON body when given, updates the limit from headers, throws on transport errors or
        /// a non-success status with the response body in the message, deserializes into T, and
        /// returns the next-page query from the Link header through next_page, which stays null
        /// when there is none.
        /// </summary>
        private T Request<T>(string endpoint, Method method, out string next_page, object body = null)
        {
            DelayIfNeeded();

            T result = default;
            next_page = null;

            var request = new RestRequest(endpoint, method);
            if (body != null)
            {
                request.AddJsonBody(body);
            }

            IRestResponse response = client.Execute(request);

            // Parsed before the error checks, so a throttled response still passes its Retry-After
            // to rateLimit before the exception is thrown.
            ParseLeakyBucketHeaders(response.Headers);

            if (response.ErrorException != null)
            {
                throw new Exception("Błąd komunikacji ze sklepem: " + response.ErrorException.Message + " (" + response.Content + ")", response.ErrorException);
            }

            if (!response.IsSuccessful)
            {
                throw new Exception(String.Format("Błąd komunikacji ze sklepem ({0} {1}): {2} ({3})",
                    (int)response.StatusCode, response.StatusCode, response.StatusDescription, response.Content));
            }

            try
            {
                result = JsonConvert.DeserializeObject<T>(response.Content);
            }
            catch (Exception ex)
            {
                throw new Exception("Błąd deserializacji: " + ex.Message, ex);
            }

            var pagination_header = response.Headers.Where(h => String.Compare(h.Name, "Link", true) == 0).FirstOrDefault();
            if (pagination_header != null)
            {
                next_page = ParsePaginationHeader(pagination_header.Value?.ToString());
            }

            return result;
        }
        /// <summary>
        /// The call-limit header replaces rateLimit entirely; a Retry-After value that parses as a
        /// decimal number of seconds is then passed to the new object.
        /// </summary>
        private void ParseLeakyBucketHeaders(IList<Parameter> headers)
        {
            if (headers == null)
                return;

            var leaky_bucket_header = headers.Where(h => String.Compare(h.Name, "x-shopify-shop-api-call-limit", true) == 0).FirstOrDefault();
            if (leaky_bucket_header != null)
                rateLimit = new RateLimit(leaky_bucket_header.Value?.ToString());

            var retry_after_header = headers.Where(h => String.Compare(h.Name, "Retry-After", true) == 0).FirstOrDefault();
            if (retry_after_header != null)
            {
                var retry_after_seconds = default(decimal);
                if (decimal.TryParse(retry_after_header.Value?.ToString(), out retry_after_seconds))
                {
                    rateLimit.RetryAfter(retry_after_seconds);
                }
            }
        }
        /// <summary>
        /// Sleeps one fixed delay of RateLimit.RateDelayMiliseconds when the limit is reached; it
        /// does not loop, so the request follows right after that single pause.
        /// </summary>
        private void DelayIfNeeded()
        {
            if (rateLimit.IsLimitReached())
            {
                Thread.Sleep(RateLimit.RateDelayMiliseconds);
            }

        }

        /// <summary>
        /// Returns the query string of the rel=next link, the text between ? and &gt;, or null. A
        /// link ending in orders.json?page_info=abc&amp;limit=250&gt; gives
        /// page_info=abc&amp;limit=250, which callers append to the endpoint, so later pages send
        /// only the parameters that the link carries.
        /// </summary>
        private static string ParsePaginationHeader(string header)
        {
            // Link → <https://your_store.myshopify.com/admin/api/#{api_version}/products.json?page_info=hijk456&limit=5; rel="next"
            string next_page = null;

            if (String.IsNullOrEmpty(header))
                return null;

            // Links are comma-separated; a previous link is ignored and only one ending in
            // rel="next" is used.
            var links = header.Split(',');

            foreach (var link in links)
            {
                if (link.EndsWith("rel=\"next\""))
                {
                    int next_start_index = link.IndexOf('?') + 1;
                    int next_end_index = link.IndexOf('>');

                    if (next_start_index < next_end_index)
                    {
                        next_page = link.Substring(next_start_index, next_end_index - next_start_index);
                    }
                }
            }

            return next_page;
        }

        /// <summary>
        /// Stores the result under the current shop URL, overwriting any earlier entry.
        /// </summary>
        private void GetLocations()
        {
            _Locations[context.shop_url] = Request<Locations>("locations.json");
        }

        /// <summary>
        /// Attaches a tracking number and carrier to an order: each existing fulfillment gets its
        /// tracking updated with customer notification, and if lines remain unfulfilled, a new
        /// fulfillment with the same tracking is created for the fulfillment orders that still have
        /// fulfillable lines. Failures are returned in the result instead of thrown.
        /// </summary>
        public CommandResult SetOrderShippingNumber(long order_id, string shipping_number, string provider)
        {
            CommandResult ret = new CommandResult();
            ret.success = true;
            ret.id = order_id;

            List<Tuple<long, object>> fullfilments = new List<Tuple<long, object>>();

            object create_fullfillment = null;

            try
            {
                JObject jOrder = GetOrder(order_id);

                var shopify_order = jOrder?.ToObject<Types.Orders.GetOrder>()?.order;

                var fullfilments_list = this.Request<Types.Fulfillment.GetFulfillments>(String.Format("orders/{0}/fulfillments.json", order_id))?.fulfillments;
                if (fullfilments_list?.Any() == true)
                {
                    fullfilments.AddRange(fullfilments_list.Select(f => new Tuple<long, object>(f.id,
                            new
                            {
                                fulfillment = new
                                {
                                    notify_customer = true,
                                    tracking_info = new
                                    {
                                        number = shipping_number,
                                        company = provider
                                    }
                                }
                            }
                        ))
                    );
                }

                var line_items = shopify_order.line_items.Where(li => li.fulfillment_status != "fulfilled" && li.fulfillable_quantity > 0);
                if (line_items?.Any() == true)
                {
                    var fullfillment_orders = this.Request<Types.Fulfillment.GetFulfillmentOrders>(String.Format("orders/{0}/fulfillment_orders.json", order_id));
                    // No line items are listed per fulfillment order, so each selected fulfillment
                    // order is fulfilled as a whole.
                    create_fullfillment = new
                    {
                        fulfillment = new
                        {
                            line_items_by_fulfillment_order = fullfillment_orders.fulfillment_orders
                                .Where(fo => fo.line_items.Any(li => li.fulfillable_quantity > 0))
                                .Select(fo => new { fulfillment_order_id = fo.id }).ToArray(),
                            notify_customer = true,
                            tracking_info = new
                            {
                                number = shipping_number,
                                company = provider
                            }
                        }
                    };
                }


                // zmień info do wszystkich fullfilmentów
                if (fullfilments.Any())
                {
                    // Existing fulfillments were listed before the new one is created, so only
                    // earlier fulfillments receive the tracking update.
                    foreach (var f in fullfilments)
                    {
                        this.Request<JObject>(String.Format("fulfillments/{0}/update_tracking", f.Item1), Method.POST, f.Item2);

                    }
                }

                if (create_fullfillment != null)
                {
                    this.Request<JObject>("fulfillments.json", Method.POST, create_fullfillment);
                }

            }
            catch (Exception ex)
            {
                ret.success = false;
                ret.message = ex.Message;
            }

            return ret;

        }

        /// <summary>
        /// Cancels each existing fulfillment first, each with an email notification, then cancels
        /// the order with a customer email and without restocking; any failing request throws and
        /// stops the remaining steps.
        /// </summary>
        public void CancelOrder(long order_id)
        {
            var order = this.Request<Types.Orders.GetOrder>(String.Format("orders/{0}.json", order_id))?.order;
            if (order == null)
                throw new Exception(String.Format("Order with ID {0} does not exist.", order_id));

            // anuluj fullfillmenty
            var fullfillmets = this.Request<Types.Fulfillment.GetFulfillments>(String.Format("orders/{0}/fulfillments.json", order_id))?.fulfillments;

            if (fullfillmets?.Any() == true)
            {
                foreach (var f in fullfillmets)
                {
                    var fulfillmentCancelCondition = new
                    {
                        fulfillment = new
                        {
                            email = true
                        }
                    };
                    this.Request<object>(String.Format("fulfillments/{0}/cancel.json", f.id), Method.POST, fulfillmentCancelCondition);
                }
            }

            var orderCancelCondition = new
            {
                email = true,
                restock = false
            };
            this.Request<object>(String.Format("orders/{0}/cancel.json", order_id), Method.POST, orderCancelCondition);
        }

        /// <summary>
        /// Lists every status id GetOrderList understands, with any first and none last, and
        /// prefixes the labels with their order, payment or fulfillment category.
        /// </summary>
        public IEnumerable<IdNamePair> GetOrderStatuses()
        {
            List<IdNamePair> ret = new List<IdNamePair>();

            ret.Add(new IdNamePair(OrderStatus_Any, "Wszystkie"));

            ret.AddRange(OrderStatuses.Select(s => new IdNamePair(s.id, "[Zamówienie] " + s.name)));
            ret.AddRange(FinancialStatuses.Select(s => new IdNamePair(s.id, "[Płatność] " + s.name)));
            ret.AddRange(FulfillmentStatuses.Select(s => new IdNamePair(s.id, "[Realizacja] " + s.name)));

            ret.Add(new IdNamePair(OrderStatus_None, "Żadne"));

            return ret;
        }
    }
}
