/*
 * Holds the connection and mapping settings for the Shopify integration and builds admin API URLs
 * from them. The constructor first sets built-in defaults. When asked, it then overwrites them
 * from the shared settings store. Finally it replaces non-positive limits and an empty VAT entity
 * name with fallbacks, so both construction paths end with usable values. GetEndpointUrl needs
 * shop_url and api_version to be set first, either from settings or by assigning the properties
 * after construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Shopify
{
    public class Context
    {
        public enum PriceMode
        {
            netto,
            brutto
        }

        public enum ProductQuantityUpdateMode
        {
            available,
            on_hand
        }

        public enum OrderProductNameSources
        {
            Title,
            Name,
            VariantTitle
        }

        public enum OrderPrices
        {
            IncludingTax,
            ExcludingTax
        }

        /// <summary>
        /// The Description attributes hold display labels that are separate from the member names.
        /// </summary>
        public enum OrderStatusesSource
        {
            [Description("Status zamówienia")]
            status,
            [Description("Status realizacji")]
            fulfillment_status,
            [Description("Status płatności")]
            financial_status,
        }

        public decimal default_vat_rate { get; set; }
        public string api_key { get; set; }
        public string api_password { get; set; }
        public string shop_url { get; set; }
        public string api_version { get; set; }
        public PriceMode price_mode { get; set; }
        public string vat_id_note_field_name { get; set; }
        public string vat_rate_entity_name { get; set; }
        public string want_invoice_entity_name { get; set; }
        public string country_entity_name { get; set; }
        public string company_entity_name { get; set; }
        public string address_entity_name { get; set; }
        public string postcode_entity_name { get; set; }
        public string city_entity_name { get; set; }
        public string phone_entity_name { get; set; }
        public string compare_price_name { get; set; }
        public bool fulfill_orders_after_import { get; set; }
        public string vat_id_field { get; set; }
        public bool use_presentment_money { get; set; }
        public int request_rate { get; set; }
        public int get_shipping_methods_limit { get; set; }
        public OrderProductNameSources order_product_name_source { get; set; }
        /// <summary>
        /// Holds the distinct location ids parsed from the settings string; it stays null when the
        /// context is not built from settings.
        /// </summary>
        public IEnumerable<long> only_these_locations { get; set; }
        public OrderPrices order_prices { get; set; }
        public OrderStatusesSource order_statuses_source { get; set; }
        public ProductQuantityUpdateMode product_quantity_update_mode { get; set; }
        public bool use_total_discounts_set { get; set; }
        public bool use_GraphQL_operations { get; set; }
        public int graphql_low_threshold { get; set; }

        /// <summary>
        /// Rejects any platform other than Shopify with an ArgumentException before setting any
        /// state. Without fromSettings, only the defaults and the fallbacks below apply, so the
        /// credentials and shop_url stay null.
        /// </summary>
        public Context(StorePlatform storePlatform, bool fromSettings = false)
        {
            if (storePlatform != StorePlatform.Shopify)
                throw new ArgumentException(string.Format("Próba użycia platformy '{0:F}' z platformą 'Shopify'", storePlatform));

            // defaults
            this.api_version = "2025-07";
            this.price_mode = PriceMode.netto;
            this.order_product_name_source = OrderProductNameSources.Title;
            this.default_vat_rate = 23m;
            this.order_prices = OrderPrices.IncludingTax;
            this.order_statuses_source = OrderStatusesSource.financial_status;
            this.use_total_discounts_set = true;
            this.product_quantity_update_mode = ProductQuantityUpdateMode.available;

            // Each read replaces the matching default, and each enum read passes the same default
            // again as its fallback.
            if (fromSettings)
            {
                this.shop_url = SOLVONIX_Broker.Settings.GetString("ShopifyShopUrl");
                this.api_key = SOLVONIX_Broker.Settings.GetString("ShopifyApiKey");
                this.api_password = SOLVONIX_Broker.Settings.GetStringMasked("ShopifyPassword");
                this.price_mode = SOLVONIX_Broker.Settings.GetEnum<PriceMode>("ShopifyPriceMode", PriceMode.netto);
                this.vat_id_note_field_name = SOLVONIX_Broker.Settings.GetString("ShopifyVatIdNoteFieldName");
                this.vat_rate_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyVatRateEntityName");
                this.want_invoice_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyWantInvoiceEntityName");
                this.country_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyCountryEntityName");
                this.company_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyCompanyEntityName");
                this.address_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyAddressEntityName");
                this.postcode_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyPostcodeEntityName");
                this.city_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyCityEntityName");
                this.phone_entity_name = SOLVONIX_Broker.Settings.GetString("ShopifyPhoneEntityName");
                this.compare_price_name = SOLVONIX_Broker.Settings.GetString("ShopifyComparePrice");
                this.fulfill_orders_after_import = SOLVONIX_Broker.Settings.GetBool("ShopifyFulfillOrdersAfterImport");
                this.use_presentment_money = SOLVONIX_Broker.Settings.GetBool("ShopifyUsePresentmentMoney");
                this.request_rate = SOLVONIX_Broker.Settings.GetInt("ShopifyRequestRate");
                this.vat_id_field = SOLVONIX_Broker.Settings.GetString("ShopifyVatIdField");
                this.get_shipping_methods_limit = SOLVONIX_Broker.Settings.GetInt("ShopifyGetShippingMethodsLimit");
                this.order_product_name_source = SOLVONIX_Broker.Settings.GetEnum("ShopifyOrderProductNameSource", OrderProductNameSources.Title);
                // The stored key is ShopifyOrderStatusesRange, which does not match the property
                // name, so it must stay as written for existing settings to be found.
                this.order_statuses_source = SOLVONIX_Broker.Settings.GetEnum("ShopifyOrderStatusesRange", OrderStatusesSource.financial_status);
                this.product_quantity_update_mode = SOLVONIX_Broker.Settings.GetEnum("ShopifyProductQuantityUpdateMode", ProductQuantityUpdateMode.available);
                // The value is read only when the key exists, so a missing key keeps the 23
                // default instead of whatever GetDecimal returns for an absent value.
                if (SOLVONIX_Broker.Settings.Exists("ShopifyDefaultTaxRate"))
                    this.default_vat_rate = SOLVONIX_Broker.Settings.GetDecimal("ShopifyDefaultTaxRate");
                // Splits on semicolons and drops empty entries, so "5;;7;5" yields 5 and 7. Select
                // and Distinct are deferred, so Convert.ToInt64 runs each time the sequence is
                // enumerated, and a non-numeric entry throws a FormatException then rather than
                // here.
                this.only_these_locations = SOLVONIX_Broker.Settings.GetString("ShopifyOnlyTheseLocations")
                    .Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => Convert.ToInt64(id))
                    .Distinct();
                this.order_prices = SOLVONIX_Broker.Settings.GetEnum<OrderPrices>("ShopifyOrderPrices", OrderPrices.IncludingTax);
                // Uses the same presence check as the tax rate, keeping the true default when the
                // key is absent.
                if (SOLVONIX_Broker.Settings.Exists("ShopifyUseTotalDiscountsSet"))
                    this.use_total_discounts_set = SOLVONIX_Broker.Settings.GetBool("ShopifyUseTotalDiscountsSet");
                this.use_GraphQL_operations = SOLVONIX_Broker.Settings.GetBool("ShopifyUseGraphQL");
                this.graphql_low_threshold = SOLVONIX_Broker.Settings.GetInt("ShopifyGraphQLLowThreshold");
            }
            // validation
            if (this.graphql_low_threshold <= 0)
                this.graphql_low_threshold = 10;
            // These fallbacks run on both construction paths. An empty or null VAT entity name
            // becomes VAT. graphql_low_threshold, request_rate and get_shipping_methods_limit
            // become 10 when zero or negative, including the zero an unset int property starts
            // with.
            if (string.IsNullOrEmpty(this.vat_rate_entity_name))
                this.vat_rate_entity_name = "VAT";
            if (this.request_rate <= 0)
                this.request_rate = 10;
            if (this.get_shipping_methods_limit <= 0)
                this.get_shipping_methods_limit = 10;
        }

        /// <summary>
        /// Builds the versioned admin API base and appends the endpoint when one is given. Trailing
        /// slashes are trimmed from shop_url so that none doubles. For example, shop_url "shop/"
        /// with endpoint "orders.json" gives "shop/admin/api/2025-07/orders.json" under the default
        /// version. A null or empty endpoint returns the base, ending in a slash.
        /// </summary>
        public string GetEndpointUrl(string endpoint = null)
        {
            var res = shop_url.TrimEnd('/') + "/admin/api/" + api_version + "/";
            if (!string.IsNullOrEmpty(endpoint))
                res += endpoint;
            return res;
        }
    }
}
