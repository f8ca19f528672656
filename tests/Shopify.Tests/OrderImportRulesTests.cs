/*
 * Imports the seed's orders through GetOrdersById and GetOrderList and checks the rules behind the
 * mapping. The tests cover where statuses come from, how VAT rates, discounts and net prices are
 * derived, which note attributes fill the payer, when presentment currency is used, and how
 * missing addresses and unknown ids are handled. Each test starts its own TestShop with the
 * settings lines that switch a rule on, and most read order 1001.
 */
using Broker.BrokerTypes;
using System.Linq;
using Xunit;

namespace Shopify.Tests
{
    // The rules order import and the order list rest on, on the seed's orders.
    public class OrderImportRulesTests
    {
        [Theory]
        [InlineData("status", "closed", "cancelled")]
        [InlineData("fulfillment_status", "partial", "unfulfilled")]
        [InlineData("financial_status", "pending", "refunded")]
        public void Statuses_come_from_the_chosen_source(string source, string status1002, string status1003)
        {
            using (var shop = new TestShop("ShopifyOrderStatusesRange=" + source))
            {
                var imported = shop.Client.GetOrdersById(new long[] { 1002, 1003 }).Orders;
                var listed = shop.Client.GetOrderList(new[] { "any" }, 0).Orders;

                // Imported and listed orders must agree, so both paths read the status from the
                // same configured source.
                Assert.Equal(new[] { status1002, status1003 }, imported.Select(o => o.Status.id));
                Assert.Equal(new[] { status1002, status1003 }, new long[] { 1002, 1003 }.Select(id => listed.Single(o => o.id == id).Status.id));
            }
        }

        [Fact]
        public void Vat_rate_comes_from_the_tax_line_titled_VAT_and_discounts_split_into_lines_and_order()
        {
            using (var shop = new TestShop())
            {
                var order = shop.Client.GetOrdersById(new long[] { 1001 }).Orders.Single();

                Assert.Equal(new[] { 23m, 8m, 23m }, order.Positions.Select(p => p.Price.vat_rate));
                Assert.Equal(90m, order.Positions[0].Price.price_gross);
                Assert.Equal(73.17m, order.Positions[0].Price.price_net);
                Assert.Equal(100m, order.Positions[0].OriginalPrice.price_gross);
                Assert.Equal(81.30m, order.Positions[0].OriginalPrice.price_net);
                Assert.Equal(20m, order.Positions[2].Price.price_gross);
                Assert.Equal(10m, order.total_discount);
            }
        }

        [Fact]
        public void Prices_excluding_tax_take_the_discount_off_the_net_price()
        {
            using (var shop = new TestShop("ShopifyOrderPrices=ExcludingTax", "ShopifyVatRateEntityName=ekolog"))
            {
                var positions = shop.Client.GetOrdersById(new long[] { 1001 }).Orders.Single().Positions;

                // With ExcludingTax, the discounted 90 is the net price and gross is added on top:
                // 90 × 1.23 = 110.70.
                Assert.Equal(90m, positions[0].Price.price_net);
                Assert.Equal(110.70m, positions[0].Price.price_gross);
                Assert.Equal(2m, positions[1].Price.vat_rate);
            }
        }

        [Fact]
        public void Without_total_discounts_set_shipping_takes_its_discounted_price()
        {
            using (var shop = new TestShop("ShopifyUseTotalDiscountsSet=False"))
            {
                var order = shop.Client.GetOrdersById(new long[] { 1001 }).Orders.Single();

                // With the setting off, shipping is expected at its discounted 15 instead of 20,
                // and the order discount drops to 0.
                Assert.Equal(15m, order.Positions[2].Price.price_gross);
                Assert.Equal(0m, order.total_discount);
            }
        }

        [Fact]
        public void Note_attributes_named_in_the_settings_fill_the_payer()
        {
            using (var shop = new TestShop("ShopifyAddressEntityName=Adres"))
            {
                var payer = shop.Client.GetOrdersById(new long[] { 1001 }).Orders.Single().CustomerPayment;

                // The payer address is taken from the note attribute named Adres.
                Assert.Equal("ul. Długa 1 lok. 4", payer.address);
            }
        }

        [Fact]
        public void Presentment_money_gives_the_customer_currency_amounts()
        {
            using (var shop = new TestShop("ShopifyUsePresentmentMoney=True"))
            {
                var order = shop.Client.GetOrdersById(new long[] { 1001 }).Orders.Single();

                // The total, line prices and discount are all in EUR, and the order list reports
                // the same currency.
                Assert.Equal("EUR", order.currency);
                Assert.Equal(54.97m, order.total);
                Assert.Equal(20.70m, order.Positions[0].Price.price_gross);
                Assert.Equal(4.60m, order.Positions[2].Price.price_gross);
                Assert.Equal(2.30m, order.total_discount);
                Assert.Equal("EUR", shop.Client.GetOrderList(new[] { "paid" }, 0).Orders.Single(o => o.id == 1001).currency);
            }
        }

        [Fact]
        public void Missing_addresses_fall_back_and_an_unknown_order_lands_in_Errors()
        {
            using (var shop = new TestShop("ShopifyVatIdNoteFieldName=NIP"))
            {
                // The ids are passed out of order, with an unknown one first. The unknown id goes
                // to Errors with a 404 text, and the others come back in the order requested.
                var result = shop.Client.GetOrdersById(new long[] { 9999, 1002, 1005, 1001 });

                var error = result.Errors.Single();
                Assert.Equal(9999, error.id);
                Assert.Contains("404", error.error);
                var fromDefault = result.Orders[0];
                // Order 1002 gets its payer address from the fallback, and its last line gets the
                // default 23% rate.
                Assert.Equal("ul. Morska 12", fromDefault.CustomerPayment.address.Trim());
                Assert.Equal(23m, fromDefault.Positions.Last().Price.vat_rate);
                var noShipping = result.Orders[1];
                // With no shipping address, the shipping customer is the very same object as the
                // payer.
                Assert.Same(noShipping.CustomerPayment, noShipping.CustomerShipping);
                Assert.False(noShipping.want_invoice);
                // The NIP note field is taken as written, dashes included.
                Assert.Equal("526-025-02-74", result.Orders[2].CustomerPayment.vat_id);
            }
        }
    }
}
