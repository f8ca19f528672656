/*
 * Checks the product and list jobs of the client against TestShop on the rules they depend on:
 * compare-at pricing from an extended price, location filtering, per-instance state, batch failure
 * reporting, input and password errors, call pacing and paging. Each test builds its own TestShop
 * from settings lines, drives shop.Client, then reads the shop's JSON through Variant, Find and
 * Available, or checks what the client returns. Products come from ShopJobsTests.NewProduct, so
 * every one starts with 23% VAT and a gross price derived from its net price.
 */
using Broker.BrokerTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Shopify.Tests
{
    // The rules the product and list jobs rest on, and their error paths.
    public class ClientRulesTests
    {
        /// <summary>
        /// Builds a product at 50 net whose extended prices hold one IndividualPrice marked
        /// Promocja at the given price. The test below sets ShopifyComparePrice=Promocja, which
        /// names that mark.
        /// </summary>
        static Product Promoted(string symbol, decimal promotion)
        {
            var product = ShopJobsTests.NewProduct(symbol, 50m, 1m);
            product.ExtendedProperties = new XElement("ExtendedProperties", new XElement("ExtendedPrices",
                new XElement("IndividualPrice", new XElement("mark", "Promocja"), new XElement("price", promotion))));
            return product;
        }

        /// <summary>
        /// Netto writes the 40 promotion and the 50 regular net price as they are. Brutto adds 23%
        /// VAT, so 40 becomes 49.20 and 50 becomes 61.50.
        /// </summary>
        [Theory]
        [InlineData("netto", "40.00", "50.00")]
        [InlineData("brutto", "49.20", "61.50")]
        public void A_lower_compare_price_becomes_the_price_and_the_price_the_compare_at_price(string mode, string price, string compareAt)
        {
            using (var shop = new TestShop("ShopifyPriceMode=" + mode, "ShopifyComparePrice=Promocja"))
            {
                shop.Client.UpdateProduct(Promoted("TS-RED-M", 40m), false, true, false, false, false);
                long created = shop.Client.CreateProduct(Promoted("PROMO-1", 40m));
                shop.Client.UpdateProducts_Bulk(new[] { Promoted("MUG-1", 40m) }, false, true, false);

                // The single update, the create and the bulk update are checked against the same
                // pair, so each of the three paths must swap the prices the same way.
                foreach (var variant in new[] { shop.Variant(301), shop.Variant(303), shop.Find("products", created)["variants"][0] })
                {
                    Assert.Equal(price, (string)variant["price"]);
                    Assert.Equal(compareAt, (string)variant["compare_at_price"]);
                }

                // At 70 the promotion is above the 50 regular price, so no swap takes place and
                // compare_at_price is expected to be empty on both variants.
                shop.Client.UpdateProduct(Promoted("TS-RED-M", 70m), false, true, false, false, false);
                shop.Client.UpdateProducts_Bulk(new[] { Promoted("MUG-1", 70m) }, false, true, false);
                Assert.Null((string)shop.Variant(301)["compare_at_price"]);
                Assert.Null((string)shop.Variant(303)["compare_at_price"]);
            }
        }

        [Fact]
        public void Stock_is_set_only_at_the_chosen_locations()
        {
            // Only location 102 is chosen, so location 101 must keep its seeded 5 after both the
            // single and the bulk update send 9.
            using (var shop = new TestShop("ShopifyOnlyTheseLocations=102"))
            {
                shop.Client.UpdateProduct(ShopJobsTests.NewProduct("TS-RED-M", 1m, 9m), true, false, false, false, false);
                shop.Client.UpdateProducts_Bulk(new[] { ShopJobsTests.NewProduct("TS-RED-M", 1m, 9m) }, true, false, false);

                Assert.Equal(5, shop.Available(401, 101));
                Assert.Equal(2, shop.Available(401, 102));
            }
        }

        [Fact]
        public void Two_shops_in_one_process_keep_their_own_sku_map_and_locations()
        {
            using (var first = new TestShop())
            using (var second = new TestShop())
            {
                // The first client loads its product list and updates before the second shop's
                // seed is changed: that shop's location id becomes 111 and TS-RED-M moves from
                // variant 301 to 302.
                first.Client.GetProductList();
                first.Client.UpdateProduct(ShopJobsTests.NewProduct("TS-RED-M", 1m, 6m), true, false, false, false, false);
                second.Server.Shop["locations"][0]["id"] = 111;
                second.Variant(301)["sku"] = "TS-OLD";
                second.Variant(302)["sku"] = "TS-RED-M";

                // A second client that reused the first one's SKU map or locations would answer
                // 201 / 301 or write to location 101. Getting 201 / 302 and stock 8 at location
                // 111 shows that each instance keeps its own.
                Assert.Equal("201 / 302", second.Client.UpdateProduct(ShopJobsTests.NewProduct("TS-RED-M", 1m, 8m), true, false, false, false, false));
                Assert.Equal(8, second.Available(402, 111));
            }
        }

        [Fact]
        public void A_refused_quantity_fails_every_product_of_its_batch_and_a_refused_price_its_product()
        {
            using (var shop = new TestShop())
            {
                // The list is read first and the last product is removed afterwards, so the client
                // still maps POSTER-1 to something the shop no longer holds.
                shop.Client.GetProductList();
                ((Newtonsoft.Json.Linq.JArray)shop.Server.Shop["products"]).Last().Remove();

                var results = shop.Client.UpdateProducts_Bulk(new[] { ShopJobsTests.NewProduct("POSTER-1", 1m, 5m), ShopJobsTests.NewProduct("MUG-1", 1m, 3m) }, true, false, false);

                // Both products fail with the same message even though MUG-1 exists, and its stock
                // at 403/101 stays at 10. One refused quantity fails the whole batch.
                Assert.All(results, r => Assert.False(r.success));
                Assert.All(results, r => Assert.Equal("The specified inventory item could not be found.", r.message));
                Assert.Equal(10, shop.Available(403, 101));
                // A price-only update fails just the missing product, with a message of its own.
                var refused = shop.Client.UpdateProducts_Bulk(new[] { ShopJobsTests.NewProduct("POSTER-1", 1m, 5m) }, false, true, false).Single();
                Assert.False(refused.success);
                Assert.Equal("Product does not exist", refused.message);
            }
        }

        [Fact]
        public void Unknown_or_empty_symbols_and_a_wrong_password_are_reported()
        {
            using (var shop = new TestShop())
            {
                // Passing true for every flag still fails at the lookup. TS-RED, a prefix of
                // TS-RED-M, is not matched either.
                var unknown = Assert.Throws<KeyNotFoundException>(() => shop.Client.UpdateProduct(ShopJobsTests.NewProduct("NOPE", 1m, 1m), true, true, true, true, true));
                Assert.Equal("W sklepie nie istnieje produkt o symbolu 'NOPE'", unknown.Message);
                Assert.Throws<KeyNotFoundException>(() => shop.Client.UpdateProduct(ShopJobsTests.NewProduct("TS-RED", 1m, 1m), false, true, false, false, false));
                // Assert.Throws needs the exact type, so a whitespace-only symbol raises a plain
                // Exception, unlike the KeyNotFoundException raised for unknown symbols.
                Assert.Equal("Pusty symbol produktu", Assert.Throws<Exception>(() => shop.Client.CreateProduct(ShopJobsTests.NewProduct(" ", 1m, 1m))).Message);

                var empty = ShopJobsTests.NewProduct("", 1m, 1m);
                empty.local_id = 2;
                // In bulk, the same two problems come back as failed results in input order
                // instead of as exceptions.
                var results = shop.Client.UpdateProducts_Bulk(new[] { ShopJobsTests.NewProduct("NOPE", 1m, 1m), empty }, true, true, true);
                Assert.Equal(new[] { "W sklepie nie istnieje produkt o symbolu 'NOPE'", "Pusty symbol produktu" }, results.Select(r => r.message));
                Assert.All(results, r => Assert.False(r.success));

                // After the password changes, Open is called again. The test then expects the 401
                // to surface as an exception from both Test and the bulk update, not as
                // per-product results.
                shop.Context.api_password = "wrong";
                shop.Client.Open();
                Assert.Contains("401", Assert.Throws<Exception>(() => shop.Client.Test()).Message);
                Assert.Contains("HTTP 401", Assert.ThrowsAny<Exception>(() => shop.Client.UpdateProducts_Bulk(new[] { ShopJobsTests.NewProduct("X-1", 1m, 1m) }, true, false, false)).Message);
            }
        }

        [Fact]
        public void Calls_wait_for_the_shop_call_bucket_instead_of_overflowing_it()
        {
            using (var shop = new TestShop())
            {
                // The test passes only if none of the 42 calls throws, so the client must pace its
                // calls rather than fail when the shop's call limit is reached.
                for (int i = 0; i < 42; i++)
                    shop.Client.Test();
            }
        }

        [Fact]
        public void Lists_follow_the_next_page_links()
        {
            // The counts are whole-list totals, which the test name ties to following next-page
            // links. GetShippingMethods(1) still yields both titles.
            using (var shop = new TestShop(2))
            {
                Assert.Equal(5, shop.Client.GetOrderList(null, 0).Orders.Count);
                Assert.Equal(4, shop.Client.GetProductList().ProductListItem.Count);
                Assert.Equal(3, shop.Client.GetPaymentMethods().Payments.Count);
                Assert.Equal(new[] { "Kurier DPD", "Paczkomat InPost" }, shop.Client.GetShippingMethods(1).ShippingMethods.Select(m => m.id));
            }
        }
    }
}
