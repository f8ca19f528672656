/*
 * Checks that GraphQLSerializer turns argument dictionaries into GraphQL literal text and wraps
 * that text into a mutation.
 */
using Shopify.Client;
using System;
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
            // pl-PL writes decimals with a comma, so switching to it proves that 12.5 is formatted
            // independently of the culture. The old culture is put back right after the call.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
            var args = new Dictionary<string, object>
            {
                ["productId"] = "gid://shopify/Product/1",
                ["note"] = "a \"b\"\n\\c",
                ["price"] = 12.5m,
                ["compareAtPrice"] = null,
                ["taxable"] = true,
                ["mode"] = Context.ProductQuantityUpdateMode.on_hand,
                ["at"] = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc),
                ["key"] = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"),
                ["sign"] = 'x',
                ["variants"] = new List<Dictionary<string, object>> { new Dictionary<string, object> { ["id"] = 7L } },
                ["input"] = new { quantity = 3 }
            };

            string serialized = GraphQLSerializer.Serialize(args);
            Thread.CurrentThread.CurrentCulture = culture;

            // Strings are quoted, with quotes, newlines and backslashes escaped. Null and booleans
            // are written in lowercase and enums as bare names. Dates, Guids and chars are quoted.
            // Lists become brackets, and dictionaries or anonymous objects become braces.
            Assert.Equal("productId: \"gid://shopify/Product/1\", note: \"a \\\"b\\\"\\n\\\\c\", price: 12.5, "
                + "compareAtPrice: null, taxable: true, mode: on_hand, at: \"2026-12-01T10:30:00.0000000Z\", "
                + "key: \"0f8fad5b-d9cb-469f-a165-70867728950e\", sign: \"x\", variants: [{ id: 7 }], input: { quantity: 3 }",
                serialized);
        }

        [Fact]
        public void BuildMutation_wraps_arguments_and_selection()
        {
            Assert.Equal("mutation M { f(a: 1) { id } }",
                GraphQLSerializer.BuildMutation("M", "f", new Dictionary<string, object> { ["a"] = 1 }, "id"));
            // Null arguments drop the parentheses, and a blank selection drops the braces.
            Assert.Equal("mutation M { f }", GraphQLSerializer.BuildMutation("M", "f", null, " "));
        }
    }
}
