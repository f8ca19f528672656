/*
 * Runs each shop job of the client end to end against TestShop and checks the shop's JSON
 * afterwards, plus two tests that drive the settings page through WinForms. The same seed ids
 * recur: product 201 with variants 301 and 302, variant 303 for MUG-1, inventory items 401 to 403
 * and locations 101 and 102. NewProduct is shared with ClientRulesTests and gives every product
 * the same name, description, EAN and VAT, so only the symbol, net price and quantity vary.
 * Windows opened by the settings page are found and closed by a WinForms Timer that polls the open
 * forms.
 */
using Broker.BrokerTypes;
using Newtonsoft.Json.Linq;
using Shopify.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Shopify.Tests
{
    // One test for each job that talks to the shop, run against the stand-in shop.
    public class ShopJobsTests
    {
        /// <summary>
        /// FromNetToGross(2) fills the gross price from net at 23%; for example, 40 net gives the
        /// 49.20 that ClientRulesTests expects. local_id is always 1, so tests that send two
        /// products change it on the second.
        /// </summary>
        internal static Product NewProduct(string symbol, decimal net, decimal quantity)
        {
            var price = new Price { price_net = net, vat_rate = 23 };
            price.FromNetToGross(2);
            return new Product { local_id = 1, symbol = symbol, name = "Bluza", description = "<p>Ciepła</p>", ean = "5900000000999", enabled = true, Price = price, quantity = quantity };
        }

        [Fact]
        public void Connection_test_passes_and_the_Testuj_button_reports_success_or_the_error()
        {
            using (var shop = new TestShop())
            using (var form = new Form())
            {
                // The direct call must succeed before the page's own test button is tried.
                shop.Client.Test();

                var page = new ConnectionSettings();
                form.Controls.Add(page);
                form.Show();
                page.LoadSettings();
                string caption = null;
                // Any open form other than the test's own is taken to be the button's result
                // window. The timer runs on the UI thread, records that window's caption and
                // closes it, so the click can return and the caption can be asserted.
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        caption = open.Text;
                        open.Close();
                    }
                };
                timer.Start();
                var button = (Button)page.Controls.Find("buttonTest", true)[0];
                button.PerformClick();
                Assert.Equal("Sukces", caption);
                // Nothing is saved here, so the button must be using the password typed into the
                // page; changing only the text box turns the result into Błąd.
                page.Controls.Find("textBoxShopifyPassword", true)[0].Text = "wrong";
                button.PerformClick();
                timer.Stop();
                Assert.Equal("Błąd", caption);
            }
        }

        [Fact]
        public void CreateProduct_adds_the_product_with_its_variant_and_stock()
        {
            using (var shop = new TestShop())
            {
                var product = NewProduct("NEW-1", 100m, 7m);
                // The three image bytes encode to AQID in base64, so the image is expected as a
                // data URI that carries them.
                product.images = new List<byte[]> { new byte[] { 1, 2, 3 } };

                long id = shop.Client.CreateProduct(product);

                var created = shop.Find("products", id);
                var variant = (JObject)created["variants"][0];
                Assert.Equal("Bluza", (string)created["title"]);
                Assert.Equal("NEW-1", (string)variant["sku"]);
                // Prices are written with two decimals, so 100 is expected as 100.00.
                Assert.Equal("100.00", (string)variant["price"]);
                Assert.Equal("5900000000999", (string)variant["barcode"]);
                // The new stock lands at location 101 on the variant's inventory item.
                Assert.Equal(7, shop.Available((long)variant["inventory_item_id"], 101));
                Assert.Equal("data:image;base64,AQID", (string)created["images"][0]["src"]);
                // new-1 differs from NEW-1 only in case, and the create is still refused, so
                // symbols are matched regardless of case.
                var again = Assert.Throws<Exception>(() => shop.Client.CreateProduct(NewProduct("new-1", 1m, 1m)));
                Assert.StartsWith("Istnieje już produkt o symbolu 'new-1'", again.Message);
            }
        }

        [Fact]
        public void UpdateProduct_sets_price_ean_stock_name_and_description()
        {
            using (var shop = new TestShop())
            {
                var product = NewProduct("TS-RED-M", 55m, 9m);

                // All five flags are on. The result is the product id and the variant id joined by
                // ' / '.
                string result = shop.Client.UpdateProduct(product, true, true, true, true, true);

                Assert.Equal("201 / 301", result);
                Assert.Equal("55.00", (string)shop.Variant(301)["price"]);
                Assert.Equal("5900000000999", (string)shop.Variant(301)["barcode"]);
                Assert.Equal(9, shop.Available(401, 101));
                // Location 102 keeps its seeded 2, while location 101 takes the 9 that was sent.
                Assert.Equal(2, shop.Available(401, 102));
                Assert.Equal("Bluza", (string)shop.Find("products", 201)["title"]);
                Assert.Equal("<p>Ciepła</p>", (string)shop.Find("products", 201)["body_html"]);
            }
        }

        [Fact]
        public void UpdateProducts_Bulk_sets_prices_eans_and_quantities_over_GraphQL()
        {
            // on_hand mode is set; ConnectionSettingsTests shows that this mode can be chosen only
            // together with GraphQL.
            using (var shop = new TestShop("ShopifyProductQuantityUpdateMode=on_hand"))
            {
                var blue = NewProduct("TS-BLUE-M", 60m, 4m);
                var mug = NewProduct("MUG-1", 18m, 20m);
                // The second product needs its own local_id. Results come back in input order, and
                // the first one carries 201 / 302.
                mug.local_id = 2;

                var results = shop.Client.UpdateProducts_Bulk(new[] { blue, mug }, true, true, true);

                Assert.All(results, r => Assert.True(r.success, r.message));
                Assert.Equal("201 / 302", results[0].message);
                Assert.Equal("60.00", (string)shop.Variant(302)["price"]);
                Assert.Equal("18.00", (string)shop.Variant(303)["price"]);
                Assert.Equal("5900000000999", (string)shop.Variant(303)["barcode"]);
                Assert.Equal(4, shop.Available(402, 101));
                // MUG-1 was sent 20, yet 18 is expected at 403/101, while TS-BLUE-M shows the 4 it
                // was sent.
                Assert.Equal(18, shop.Available(403, 101));
            }
        }

        [Fact]
        public void GetProductByVariantId_reads_the_variant_and_its_product()
        {
            // In brutto mode, the shop's 49 is read as gross and net is derived from it: 49 / 1.23
            // = 39.84.
            using (var shop = new TestShop("ShopifyPriceMode=brutto"))
            {
                var product = shop.Client.GetProductByVariantId(301);

                // The name joins the product title and the variant title with ' - ', and parent_id
                // holds the product id.
                Assert.Equal("Koszulka - Czerwona", product.name);
                Assert.Equal("TS-RED-M", product.symbol);
                Assert.Equal(201, product.parent_id);
                Assert.True(product.is_variant);
                Assert.Equal(7m, product.quantity);
                Assert.Equal(49m, product.Price.price_gross);
                Assert.Equal(39.84m, product.Price.price_net);
                Assert.Equal("5901234000011", product.ean);
                Assert.Single(product.image_urls);
            }
        }

        [Fact]
        public void GetProductList_lists_every_variant_and_maps_its_sku()
        {
            using (var shop = new TestShop())
            {
                var list = shop.Client.GetProductList().ProductListItem;

                // Every variant is listed in shop order, including both variants of product 201.
                Assert.Equal(new[] { "TS-RED-M", "TS-BLUE-M", "MUG-1", "POSTER-1" }, list.Select(p => p.symbol));
                Assert.Equal("Koszulka - Niebieska", list[1].name);
                Assert.Equal("Kubek", list[2].name);
                Assert.Equal(201, list[1].parent_id);
                // The SKU is renamed in the shop after the list was read, yet the next update
                // still resolves TS-RED-M to 201 / 301. The client uses the map the list built,
                // not the shop's current SKUs.
                shop.Server.Shop["products"][0]["variants"][0]["sku"] = "RENAMED";
                Assert.Equal("201 / 301", shop.Client.UpdateProduct(NewProduct("TS-RED-M", 1m, 1m), false, false, true, false, false));
            }
        }

        [Fact]
        public void GetOrderList_filters_by_status_and_limit_and_offers_the_statuses()
        {
            using (var shop = new TestShop())
            {
                var paid = shop.Client.GetOrderList(new[] { "paid" }, 0).Orders;
                var newest = shop.Client.GetOrderList(null, 1).Orders;
                var statuses = shop.Client.GetOrderStatuses().ToList();

                // Paid orders come newest first, a limit of 1 keeps only the newest order, 1005,
                // and the none filter returns nothing.
                Assert.Equal(new long[] { 1004, 1001 }, paid.Select(o => o.id));
                Assert.Equal("Zapłacone", paid[0].Status.name);
                Assert.Equal("Piotr Zieliński (piotr.zielinski@example.com)", paid[0].customer_name);
                Assert.Equal(1005, newest.Single().id);
                Assert.Empty(shop.Client.GetOrderList(new[] { "none" }, 0).Orders);
                // The status list starts with any and ends with none, and fulfilment statuses
                // carry the [Realizacja] prefix in their names.
                Assert.Equal("any", statuses.First().id);
                Assert.Equal("none", statuses.Last().id);
                Assert.Contains(statuses, s => s.id == "partial" && s.name == "[Realizacja] Częściowo zrealizowane");
            }
        }

        [Fact]
        public void GetOrdersById_imports_customers_positions_shipping_payments_and_attributes()
        {
            // The VAT id is read through a path into the order's metafields.
            using (var shop = new TestShop("ShopifyVatIdField=order._metafields.vat_id"))
            {
                var order = shop.Client.GetOrdersById(new long[] { 1001 }).Orders.Single();

                Assert.Equal("#1001", order.sub_id);
                Assert.Equal("Zapłacone", order.Status.name);
                Assert.Equal("PLN", order.currency);
                Assert.Equal(239m, order.total);
                Assert.Equal("Przelewy24", order.payment_method);
                Assert.Equal(239m, order.payment_amount);
                Assert.Equal("p24-1001", order.payment_id);
                Assert.Equal(30m, shop.Client.GetOrdersById(new long[] { 1003 }).Orders.Single().payment_amount);
                Assert.Equal("Firma Sp. z o.o.", order.CustomerPayment.name);
                Assert.Equal("PL5260250274", order.CustomerPayment.vat_id);
                Assert.Equal("ul. Długa 1 PL5260250274", order.CustomerPayment.address);
                Assert.Equal("Kraków", order.CustomerShipping.city);
                Assert.Equal("+48 600 100 200", order.CustomerShipping.phone);
                Assert.True(order.want_invoice);
                // Shipping is added after the two line items as a third position of type Shipping.
                Assert.Equal(new[] { "Koszulka", "Kubek", "Kurier DPD" }, order.Positions.Select(p => p.name));
                Assert.Equal(OrderPosition.PositionType.Shipping, order.Positions[2].type);
                Assert.Equal(10011, order.Positions[0].remote_line_id);
                Assert.Equal("yes", order.ExtendedProperties["Faktura"]);
                // fulfillment_status is read as an empty string for this order.
                Assert.Equal("", order.ExtendedProperties["fulfillment_status"]);
                Assert.Equal("open", order.ExtendedProperties["readiness_status"]);
            }
        }

        [Fact]
        public void GetPaymentMethods_collects_the_gateways_of_open_orders()
        {
            using (var shop = new TestShop())
            {
                var methods = shop.Client.GetPaymentMethods().Payments;

                Assert.Equal(new[] { "manual", "Przelewy24", "Pobranie" }, methods.Select(m => m.id));
            }
        }

        [Fact]
        public void GetShippingMethods_collects_the_shipping_titles_of_all_orders()
        {
            using (var shop = new TestShop())
            {
                var methods = shop.Client.GetShippingMethods().ShippingMethods;

                Assert.Equal(new[] { "Kurier DPD", "Paczkomat InPost", "Odbiór osobisty" }, methods.Select(m => m.name));
            }
        }

        [Fact]
        public void TryFulfillOrder_fulfils_what_remains()
        {
            using (var shop = new TestShop())
            {
                // Both calls run before the checks. Order 1002 ends fulfilled, the newest
                // fulfillment covers its remaining 2 units, and exactly three fulfillments exist
                // afterwards.
                shop.Client.TryFulfillOrder(1002);
                shop.Client.TryFulfillOrder(1004);

                var order = shop.Client.GetOrder(1002)["order"];
                Assert.Equal("fulfilled", (string)order["fulfillment_status"]);
                Assert.Equal(2, (int)shop.Server.Shop["fulfillments"].Last()["line_items"][0]["quantity"]);
                Assert.Equal(3, shop.Server.Shop["fulfillments"].Count());
            }
        }

        [Fact]
        public void SetOrderShippingNumber_updates_fulfillments_and_ships_the_rest()
        {
            using (var shop = new TestShop())
            {
                var result = shop.Client.SetOrderShippingNumber(1002, "NR-77", "DPD");

                Assert.True(result.success, result.message);
                // Both fulfillments of 1002 carry the new number and company, and the order ends
                // fulfilled.
                var fulfillments = shop.Server.Shop["fulfillments"].Where(f => (long)f["order_id"] == 1002).ToList();
                Assert.Equal(2, fulfillments.Count);
                Assert.All(fulfillments, f => Assert.Equal("NR-77", (string)f["tracking_number"]));
                Assert.All(fulfillments, f => Assert.Equal("DPD", (string)f["tracking_company"]));
                Assert.Equal("fulfilled", (string)shop.Client.GetOrder(1002)["order"]["fulfillment_status"]);
                // The same call on 1005 also leaves that order fulfilled.
                Assert.True(shop.Client.SetOrderShippingNumber(1005, "NR-78", "DPD").success);
                Assert.Equal("fulfilled", (string)shop.Client.GetOrder(1005)["order"]["fulfillment_status"]);
                // An unknown order is reported through success being false, not through an
                // exception.
                Assert.False(shop.Client.SetOrderShippingNumber(9999, "NR-77", "DPD").success);
            }
        }

        [Fact]
        public void CancelOrder_cancels_its_fulfillments_then_the_order()
        {
            using (var shop = new TestShop())
            {
                shop.Client.CancelOrder(1004);

                // Fulfillment 8002 is cancelled, and the cancelled list then holds 1004 ahead of
                // 1003.
                Assert.Equal("cancelled", (string)shop.Find("fulfillments", 8002)["status"]);
                Assert.Equal(new long[] { 1004, 1003 }, shop.Client.GetOrderList(new[] { "cancelled" }, 0).Orders.Select(o => o.id));
            }
        }

        [Fact]
        public void Choosing_the_vat_id_node_fills_Pole_NIP_and_import_reads_it()
        {
            using (var shop = new TestShop())
            using (var form = new Form())
            {
                var page = new ConnectionSettings();
                form.Controls.Add(page);
                form.Show();
                page.LoadSettings();
                // The timer waits until the node selector is open and its tree is filled, then
                // stops itself so that it acts only once. It selects billing_address > address2
                // and presses OK.
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    var selector = Application.OpenForms.OfType<NodeSelectorForm>().FirstOrDefault();
                    var tree = (TreeView)selector?.Controls.Find("treeViewOrder", true).FirstOrDefault();
                    if (tree == null || tree.Nodes.Count == 0)
                        return;
                    timer.Stop();
                    tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "billing_address").Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith("address2:"));
                    ((Button)selector.Controls.Find("buttonOK", true)[0]).PerformClick();
                };
                timer.Start();
                // The link handler is private, so it is invoked by reflection with a null sender
                // and null event arguments. The assertion right after it relies on the selector
                // having closed by then.
                typeof(ConnectionSettings).GetMethod("linkLabel1_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(page, new object[] { null, null });

                Assert.Equal("order.billing_address.address2", page.Controls.Find("textBoxShopifyVatIdField", true)[0].Text);
                // Saving and then building a fresh Context and ShopifyClient shows that the chosen
                // path is stored and used: order 1005's VAT id is read from its billing address2.
                page.SaveSettings();
                var context = new Context(StorePlatform.Shopify, true);
                using (var client = new Shopify.Client.ShopifyClient(context))
                {
                    client.Open();
                    Assert.Equal("PL7791011327", client.GetOrdersById(new long[] { 1005 }).Orders.Single().CustomerPayment.vat_id);
                }
            }
        }
    }
}
