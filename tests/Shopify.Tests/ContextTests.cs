/*
 * Writes settings files and builds a Context from them. The tests check how each key is parsed and
 * which defaults and fallbacks apply when keys are missing or invalid.
 */
using System.Linq;
using Xunit;

namespace Shopify.Tests
{
    public class ContextTests
    {
        [Fact]
        public void Context_from_saved_settings_reads_values_and_splits_locations()
        {
            // The values probe edge cases: the URL ends in a slash, the password contains '=', and
            // the location list repeats 7 and ends with ';'.
            SettingsFile.Write("ShopifyShopUrl=http://127.0.0.1:1/", "ShopifyApiKey=key", "ShopifyPassword=p=ss",
                "ShopifyPriceMode=brutto", "ShopifyOrderStatusesRange=STATUS", "ShopifyOnlyTheseLocations=7;8;7;",
                "ShopifyDefaultTaxRate=8", "ShopifyUseTotalDiscountsSet=False", "ShopifyUseGraphQL=True",
                "ShopifyProductQuantityUpdateMode=on_hand", "ShopifyRequestRate=3", "ShopifyVatRateEntityName=PTU");

            var context = new Context(StorePlatform.Shopify, true);

            // The trailing slash of the shop URL is not doubled before the admin API path.
            Assert.Equal("http://127.0.0.1:1/admin/api/2025-07/orders.json", context.GetEndpointUrl("orders.json"));
            Assert.Equal("key", context.api_key);
            // Only the first '=' separates key from value, so p=ss is kept whole.
            Assert.Equal("p=ss", context.api_password);
            Assert.Equal(Context.PriceMode.brutto, context.price_mode);
            Assert.Equal(Context.OrderStatusesSource.status, context.order_statuses_source);
            // 7;8;7; yields 7 and 8: the repeat and the empty last item are dropped.
            Assert.Equal(new long[] { 7, 8 }, context.only_these_locations.ToArray());
            Assert.Equal(8m, context.default_vat_rate);
            Assert.False(context.use_total_discounts_set);
            Assert.True(context.use_GraphQL_operations);
            Assert.Equal(Context.ProductQuantityUpdateMode.on_hand, context.product_quantity_update_mode);
            Assert.Equal(3, context.request_rate);
            Assert.Equal("PTU", context.vat_rate_entity_name);
        }

        [Fact]
        public void Context_from_empty_settings_keeps_defaults_and_validation_fallbacks()
        {
            // gross is not a PriceMode name and -1 is not a usable rate, so both fall back, to
            // netto and 10.
            SettingsFile.Write("ShopifyPriceMode=gross", "ShopifyRequestRate=-1");

            var context = new Context(StorePlatform.Shopify, true);

            Assert.Equal(Context.PriceMode.netto, context.price_mode);
            // Keys that are absent keep their defaults: financial_status as the status source, a
            // 23% VAT rate, total discounts set on, no locations, 10 for the shipping limit and
            // the GraphQL threshold, and VAT as the entity name.
            Assert.Equal(Context.OrderStatusesSource.financial_status, context.order_statuses_source);
            Assert.Equal(23m, context.default_vat_rate);
            Assert.True(context.use_total_discounts_set);
            Assert.Empty(context.only_these_locations);
            Assert.Equal(10, context.request_rate);
            Assert.Equal(10, context.get_shipping_methods_limit);
            Assert.Equal(10, context.graphql_low_threshold);
            Assert.Equal("VAT", context.vat_rate_entity_name);
        }
    }
}
