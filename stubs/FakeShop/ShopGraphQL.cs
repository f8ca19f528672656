// Stand-in for the Shopify Admin GraphQL API (the graphql.json endpoint) of ShopServer: parses the
// query with GraphQL-Parser (variables and inline literals both), runs the fields the plug-in uses
// on the same in-memory store and answers only the selected fields, with the query cost and the
// throttle status (2000 points, restoring 100 a second) in extensions.cost.
using GraphQLParser;
using GraphQLParser.AST;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FakeShop
{
    public partial class ShopServer
    {
        private double graphqlAvailable = 2000;
        private DateTime graphqlRestoredAt = DateTime.Now;

        private JToken GraphQL(JObject body)
        {
            var variables = body["variables"] as JObject ?? new JObject();
            // Only the first operation is run and any operationName is ignored, whereas a GraphQL
            // server given several operations runs the one that is named.
            var operation = Parser.Parse((string)body["query"]).Definitions.OfType<GraphQLOperationDefinition>().First();
            bool mutation = operation.Operation == OperationType.Mutation;
            var resolvers = mutation
                ? new Dictionary<string, Func<JObject, JToken>> { ["productVariantsBulkUpdate"] = ProductVariantsBulkUpdate, ["inventorySetQuantities"] = InventorySetQuantities }
                : new Dictionary<string, Func<JObject, JToken>> { ["productVariants"] = ProductVariants };
            // Fragment spreads and inline fragments are skipped, both here and in Select, so their
            // fields never appear in the answer; Shopify expands them.
            var fields = operation.SelectionSet.Selections.OfType<GraphQLField>().Select(f => new { field = f, name = f.Name.StringValue, args = Arguments(f, variables) }).ToList();

            var unknown = fields.Where(f => !resolvers.ContainsKey(f.name)).Select(f => "Field '" + f.name + "' doesn't exist on type '" + (mutation ? "Mutation" : "QueryRoot") + "'");
            if (unknown.Any())
                return Errors(unknown);

            var now = DateTime.Now;
            graphqlAvailable = Math.Min(2000, graphqlAvailable + (now - graphqlRestoredAt).TotalSeconds * 100);
            graphqlRestoredAt = now;
            int requested = mutation ? 10 * fields.Count : fields.Sum(f => 2 + ((int?)f.args["first"] ?? 0));
            if (requested > graphqlAvailable)
            {
                var throttled = Errors(new[] { "Throttled" });
                throttled["errors"][0]["extensions"] = new JObject { ["code"] = "THROTTLED" };
                throttled["extensions"] = Cost(requested, 0);
                return throttled;
            }

            var data = new JObject();
            var errors = new List<string>();
            // Resolvers run before Select checks the nested fields, mutations included, so a
            // misspelt field still leaves the mutation's changes in the store while the answer
            // carries only errors. GraphQL validates the whole query first and runs nothing when
            // validation fails.
            foreach (var f in fields)
                data[(f.field.Alias?.Name ?? f.field.Name).StringValue] = Select(resolvers[f.name](f.args), f.field.SelectionSet, errors);
            int actual = mutation ? requested : Math.Min(requested, 1 + data.Descendants().OfType<JObject>().Count());
            graphqlAvailable -= actual;

            var answer = errors.Any() ? Errors(errors) : new JObject { ["data"] = data };
            answer["extensions"] = Cost(requested, actual);
            return answer;
        }

        private static JObject Errors(IEnumerable<string> messages)
        {
            return new JObject { ["errors"] = new JArray(messages.Select(m => new JObject { ["message"] = m })) };
        }

        private JObject Cost(int requested, int actual)
        {
            return new JObject
            {
                ["requestedQueryCost"] = requested,
                ["actualQueryCost"] = actual,
                ["throttleStatus"] = new JObject { ["maximumAvailable"] = 2000.0, ["currentlyAvailable"] = (int)graphqlAvailable, ["restoreRate"] = 100.0 }
            };
        }

        private static JObject Arguments(GraphQLField field, JObject variables)
        {
            var args = new JObject();
            foreach (var argument in field.Arguments?.Items ?? new List<GraphQLArgument>())
                args[argument.Name.StringValue] = Value(argument.Value, variables);
            return args;
        }

        private static JToken Value(GraphQLValue value, JObject variables)
        {
            switch (value)
            {
                case GraphQLVariable v: return variables[v.Name.StringValue]?.DeepClone() ?? JValue.CreateNull();
                case GraphQLStringValue s: return s.Value.ToString();
                case GraphQLIntValue i: return long.Parse(i.Value.ToString(), CultureInfo.InvariantCulture);
                case GraphQLFloatValue f: return decimal.Parse(f.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                case GraphQLBooleanValue b: return b.Value.ToString() == "true";
                case GraphQLEnumValue e: return e.Name.StringValue;
                case GraphQLListValue l: return new JArray((l.Values ?? new List<GraphQLValue>()).Select(item => Value(item, variables)));
                case GraphQLObjectValue o: return new JObject((o.Fields ?? new List<GraphQLObjectField>()).Select(p => new JProperty(p.Name.StringValue, Value(p.Value, variables))));
                default: return JValue.CreateNull();
            }
        }

        // Answers the selected fields only; a field the object doesn't have is an error.
        private static JToken Select(JToken value, GraphQLSelectionSet selection, List<string> errors)
        {
            if (selection == null || value == null || value.Type == JTokenType.Null)
                return value ?? JValue.CreateNull();
            if (value is JArray array)
                return new JArray(array.Select(item => Select(item, selection, errors)));
            var result = new JObject();
            foreach (var field in selection.Selections.OfType<GraphQLField>())
            {
                string name = field.Name.StringValue;
                if (((JObject)value).Property(name) == null)
                    errors.Add("Field '" + name + "' doesn't exist");
                else
                    result[(field.Alias?.Name ?? field.Name).StringValue] = Select(value[name], field.SelectionSet, errors);
            }
            return result;
        }

        private static string Gid(string type, JToken id)
        {
            return "gid://shopify/" + type + "/" + id;
        }

        private static JObject UserError(string field, string message)
        {
            return new JObject { ["field"] = new JArray(field.Split('.')), ["message"] = message };
        }

        private static JObject VariantNode(JObject variant)
        {
            return new JObject
            {
                ["id"] = Gid("ProductVariant", variant["id"]),
                ["sku"] = variant["sku"],
                ["price"] = variant["price"],
                ["compareAtPrice"] = variant["compare_at_price"],
                ["barcode"] = variant["barcode"],
                ["product"] = new JObject { ["id"] = Gid("Product", variant["product_id"]) },
                ["inventoryItem"] = new JObject { ["id"] = Gid("InventoryItem", variant["inventory_item_id"]) }
            };
        }

        // productVariants(first, query): the query's sku:'…' terms, joined by OR, pick the variants. As
        // in the shop's search, a term matches every SKU that holds all its words, so TS-RED also
        // finds TS-RED-M.
        private JToken ProductVariants(JObject args)
        {
            var skus = Regex.Matches((string)args["query"] ?? "", @"sku:(?:'((?:[^'\\]|\\.)*)'|(\S+))").Cast<Match>()
                .Select(m => m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : m.Groups[2].Value).ToList();
            // The connection gives only edges, with no pageInfo or cursors, so selecting those
            // fields gives a field error, while Shopify's productVariants has them. A missing
            // first falls back to 50 here, where Shopify answers that first or last must be given.
            var variants = Variants.Where(v => skus.Count == 0 || skus.Any(s => Words(s).All(Words((string)v["sku"]).Contains)));
            return new JObject
            {
                ["edges"] = new JArray(variants.Take((int?)args["first"] ?? 50).Select(v => new JObject { ["node"] = VariantNode(v) }))
            };
        }

        private static List<string> Words(string text)
        {
            return Regex.Split((text ?? "").ToLowerInvariant(), @"\W+").Where(w => w.Length > 0).ToList();
        }

        private JToken ProductVariantsBulkUpdate(JObject args)
        {
            var errors = new JArray();
            var product = Of("products").FirstOrDefault(p => Gid("Product", p["id"]) == (string)args["productId"]);
            if (product == null)
                errors.Add(UserError("productId", "Product does not exist"));
            var updates = (args["variants"] as JArray ?? new JArray()).Children<JObject>()
                .Select(u => new { input = u, variant = product?["variants"].Children<JObject>().FirstOrDefault(v => Gid("ProductVariant", v["id"]) == (string)u["id"]) }).ToList();
            if (product != null)
                foreach (var u in updates.Where(u => u.variant == null))
                    errors.Add(UserError("variants.id", "Product variant does not exist"));

            if (errors.Count == 0)
            {
                foreach (var u in updates)
                {
                    // Only price, compareAtPrice and barcode are applied, and any other field of a
                    // variant input is ignored; Shopify's ProductVariantsBulkInput sets more, such
                    // as taxable.
                    if (u.input.Property("price") != null) u.variant["price"] = Money(u.input["price"]);
                    if (u.input.Property("compareAtPrice") != null) u.variant["compare_at_price"] = Money(u.input["compareAtPrice"]);
                    if (u.input.Property("barcode") != null) u.variant["barcode"] = u.input["barcode"];
                }
            }
            return new JObject
            {
                ["product"] = errors.Count == 0 ? new JObject { ["id"] = Gid("Product", product["id"]) } : null,
                ["productVariants"] = errors.Count == 0 ? new JArray(updates.Select(u => VariantNode(u.variant))) : null,
                ["userErrors"] = errors
            };
        }

        // inventorySetQuantities(input): all the quantities are set, or none when one is refused.
        private JToken InventorySetQuantities(JObject args)
        {
            var input = (JObject)args["input"];
            string name = (string)input["name"];
            var quantities = input["quantities"].Children<JObject>().ToList();
            var errors = new JArray();
            if (name != "available" && name != "on_hand")
                errors.Add(UserError("input.name", "The quantity name must be either available or on_hand."));
            for (int i = 0; i < quantities.Count; i++)
            {
                if (!Variants.Any(v => Gid("InventoryItem", v["inventory_item_id"]) == (string)quantities[i]["inventoryItemId"]))
                    errors.Add(UserError("input.quantities." + i + ".inventoryItemId", "The specified inventory item could not be found."));
                if (!Of("locations").Any(l => Gid("Location", l["id"]) == (string)quantities[i]["locationId"]))
                    errors.Add(UserError("input.quantities." + i + ".locationId", "The specified location could not be found."));
            }
            if (errors.Count > 0)
                return new JObject { ["inventoryAdjustmentGroup"] = null, ["userErrors"] = errors };

            var changes = quantities.Select(q =>
            {
                string item = (string)q["inventoryItemId"], location = (string)q["locationId"];
                var level = Level(long.Parse(item.Substring(item.LastIndexOf('/') + 1)), long.Parse(location.Substring(location.LastIndexOf('/') + 1)));
                return new JObject { ["name"] = name, ["delta"] = SetQuantity(level, name, (int)q["quantity"]), ["quantityAfterChange"] = q["quantity"] };
            }).ToList();
            return new JObject
            {
                ["inventoryAdjustmentGroup"] = new JObject { ["createdAt"] = Now, ["reason"] = input["reason"], ["changes"] = new JArray(changes) },
                ["userErrors"] = errors
            };
        }
    }
}
