/*
 * Drives the connection settings page on a form. The page loads values from a settings file,
 * reacts to the GraphQL checkbox, reports missing fields, builds a Context and saves. A new
 * Context built afterwards is then checked for the saved values. Controls are found by name, so
 * renaming them on the page breaks this test.
 */
using Shopify.Config;
using System.Windows.Forms;
using Xunit;

namespace Shopify.Tests
{
    public class ConnectionSettingsTests
    {
        [Fact]
        public void Settings_page_loads_checks_builds_context_and_saves()
        {
            SettingsFile.Write("ShopifyShopUrl=http://127.0.0.1:1", "ShopifyApiKey=key", "ShopifyUseGraphQL=False",
                "ShopifyOrderStatusesRange=status", "ShopifyProductQuantityUpdateMode=on_hand");
            using (var form = new Form())
            {
                var page = new ConnectionSettings();
                form.Controls.Add(page);
                var mode = (ComboBox)page.Controls.Find("comboBoxShopifyProductQuantityUpdateMode", true)[0];
                var graphQL = (CheckBox)page.Controls.Find("checkBoxShopifyUseGraphQL", true)[0];

                page.LoadSettings();

                // With GraphQL off, the quantity mode box is disabled but still shows on_hand.
                // Ticking GraphQL enables it.
                Assert.False(mode.Enabled);
                Assert.Equal("on_hand", mode.Text);
                graphQL.Checked = true;
                Assert.True(mode.Enabled);
                // Only the password is missing, and it is reported with its section and label.
                Assert.Equal(new[] { "Połączenie ze sklepem > API Password" }, page.CheckRequiredFields());

                var context = page.GetBrokerContext();
                Assert.Equal("http://127.0.0.1:1", context.shop_url);
                Assert.Equal("key", context.api_key);
                Assert.True(context.use_GraphQL_operations);
                Assert.Equal(Context.OrderStatusesSource.status, context.order_statuses_source);

                // Filling the password box and saving clears the missing-field list. The Context
                // built below from the saved settings carries the password, the GraphQL flag, the
                // status source and the quantity mode.
                page.Controls.Find("textBoxShopifyPassword", true)[0].Text = "secret";
                page.SaveSettings();
                Assert.Empty(page.CheckRequiredFields());
            }
            var saved = new Context(StorePlatform.Shopify, true);
            Assert.Equal("secret", saved.api_password);
            Assert.True(saved.use_GraphQL_operations);
            Assert.Equal(Context.OrderStatusesSource.status, saved.order_statuses_source);
            Assert.Equal(Context.ProductQuantityUpdateMode.on_hand, saved.product_quantity_update_mode);
        }
    }
}
