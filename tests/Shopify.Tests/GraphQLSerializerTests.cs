using Shopify.Client;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Shopify.Tests
{
    public class GraphQLSerializerTests
    {
        [Fact]
        public void Serialize_writes_graphql_literals_whatever_the_culture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
            var args = new Dictionary<string, object>
            {
                ["productId"] = "gid://shopify/Product/1",
                ["note"] = "a \"b\"\n\\c",
                ["price"] = 12.5m,
                ["compareAtPrice"] = null,
                ["taxable"] = true,
                ["mode"] = Context.ProductQuantityUpdateMode.on_hand,
                ["variants"] = new List<Dictionary<string, object>> { new Dictionary<string, object> { ["id"] = 7L } },
                ["input"] = new { quantity = 3 }
            };

            string serialized = GraphQLSerializer.Serialize(args);
            Thread.CurrentThread.CurrentCulture = culture;

            Assert.Equal("productId: \"gid://shopify/Product/1\", note: \"a \\\"b\\\"\\n\\\\c\", price: 12.5, "
                + "compareAtPrice: null, taxable: true, mode: \"on_hand\", variants: [{ id: 7 }], input: { quantity: 3 }",
                serialized);
        }

        [Fact]
        public void BuildMutation_wraps_arguments_and_selection()
        {
            Assert.Equal("mutation M { f(a: 1) { id } }",
                GraphQLSerializer.BuildMutation("M", "f", new Dictionary<string, object> { ["a"] = 1 }, "id"));
            Assert.Equal("mutation M { f }", GraphQLSerializer.BuildMutation("M", "f", null, " "));
        }
    }
}
