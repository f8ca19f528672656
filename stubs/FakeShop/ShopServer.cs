// Stand-in for the Shopify Admin API that the plug-in talks to: a small working shop on 127.0.0.1
// with an in-memory store seeded from a JSON file in Shopify's own field names. It answers only the
// calls the plug-in makes, over REST (/admin/api/{version}/...) and GraphQL (ShopGraphQL.cs), with
// HTTP Basic auth of api_key:api_password, the REST leaky bucket (40 calls, leaking 2 a second) and
// page_info paging. Simplifications: inventory items live on their variants, and an order's lines
// are in the fulfillment orders that the seed lists for it (fulfillment_orders), the rest in one that
// shares the order's id; fulfillment order lines share their line items' ids.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FakeShop
{
    public partial class ShopServer : IDisposable
    {
        public JObject Shop { get; }
        public string Url { get; }

        private readonly HttpListener listener = new HttpListener();
        private readonly int pageSizeCap;
        private readonly List<Tuple<string, Regex, Func<Call, JToken>>> routes = new List<Tuple<string, Regex, Func<Call, JToken>>>();
        private long nextId;
        private double restBucket;
        private DateTime restLeakedAt = DateTime.Now;

        private class Call
        {
            public Match Match;
            public string Path;
            public NameValueCollection Query;
            public JObject Body;
            public HttpListenerResponse Response;
            public int Status = 200;
            public long Id { get { return long.Parse(Match.Groups[1].Value); } }
        }

        private class ShopError : Exception
        {
            public int Status;
            public JToken Errors;
            public ShopError(int status, JToken errors) : base(errors.ToString()) { Status = status; Errors = errors; }
        }

        // port 0 takes a free one.
        public ShopServer(string seedPath, int port = 0, int pageSizeCap = 250)
        {
            Shop = ParseJson(File.ReadAllText(seedPath));
            this.pageSizeCap = pageSizeCap;
            nextId = Shop.Descendants().OfType<JProperty>()
                .Where(p => (p.Name == "id" || p.Name.EndsWith("_id")) && p.Value.Type == JTokenType.Integer)
                .Max(p => (long)p.Value) + 1;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");

            Route("GET", @"oauth/access_scopes\.json", c => new JObject { ["access_scopes"] = Shop["access_scopes"] });
            Route("GET", @"locations\.json", c => new JObject { ["locations"] = Shop["locations"] });
            Route("GET", @"products\.json", c => new JObject { ["products"] = new JArray(Page(c, "", f => Of("products"))
                .Select(p => OnlyFields(ProductOut(p), c.Query["fields"]))) });
            Route("POST", @"products\.json", CreateProduct);
            // The fields query parameter is ignored on a single product, unlike Shopify, which
            // filters it as it does the list.
            Route("GET", @"products/(\d+)\.json", c => new JObject { ["product"] = ProductOut(Find("products", c.Id)) });
            // A sent variants or images list replaces the stored one exactly as sent, whereas
            // Shopify updates listed variants by id and adds those that have none.
            Route("PUT", @"products/(\d+)\.json", c => new JObject { ["product"] = ProductOut(Merge(Find("products", c.Id), c.Body["product"])) });
            Route("GET", @"variants/(\d+)\.json", c => new JObject { ["variant"] = VariantOut(FindVariant(c.Id)) });
            Route("PUT", @"variants/(\d+)\.json", c => new JObject { ["variant"] = VariantOut(Merge(FindVariant(c.Id), c.Body["variant"])) });
            Route("GET", @"inventory_items\.json", InventoryItems);
            Route("POST", @"inventory_levels/set\.json", SetInventoryLevel);
            // Status is the only filter read here. Shopify's other order filters, such as since_id
            // or created_at_min, and the fields parameter are ignored.
            Route("GET", @"orders\.json", c => new JObject { ["orders"] = new JArray(Page(c, c.Query["status"] ?? "open", OrdersWithStatus).Select(OrderOut)) });
            Route("GET", @"orders/(\d+)\.json", c => new JObject { ["order"] = OrderOut(Find("orders", c.Id)) });
            Route("GET", @"orders/(\d+)/metafields(?:\.json)?", c => new JObject { ["metafields"] = OfOrder("metafields", c.Id, "owner_id") });
            Route("GET", @"orders/(\d+)/transactions\.json", c => new JObject { ["transactions"] = OfOrder("transactions", c.Id, "order_id") });
            Route("GET", @"orders/(\d+)/fulfillments\.json", c => new JObject { ["fulfillments"] = OfOrder("fulfillments", c.Id, "order_id") });
            Route("GET", @"orders/(\d+)/fulfillment_orders\.json", FulfillmentOrders);
            Route("POST", @"orders/(\d+)/cancel\.json", CancelOrder);
            Route("POST", @"fulfillments\.json", CreateFulfillment);
            Route("POST", @"fulfillments/(\d+)/update_tracking", UpdateTracking);
            Route("POST", @"fulfillments/(\d+)/cancel\.json", c =>
            {
                var fulfillment = Find("fulfillments", c.Id);
                fulfillment["status"] = "cancelled";
                return new JObject { ["fulfillment"] = fulfillment };
            });
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; } // stopped
                    try { Serve(context); }
                    catch (Exception) { } // the client dropped its connection
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Route(string method, string pattern, Func<Call, JToken> handler)
        {
            routes.Add(Tuple.Create(method, new Regex(@"^/admin/(?:api/[^/]+/)?" + pattern + "$"), handler));
        }

        private void Serve(HttpListenerContext context)
        {
            var call = new Call { Path = context.Request.Url.AbsolutePath, Query = context.Request.QueryString, Response = context.Response };
            JToken answer;
            lock (Shop)
            {
                try
                {
                    string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    call.Body = text.Trim().Length > 0 ? ParseJson(text) : new JObject();
                    if (!Authorized(context.Request.Headers["Authorization"]))
                        throw new ShopError(401, "[API] Invalid API key or access token (unrecognized login or wrong password)");
                    if (call.Path.EndsWith("/graphql.json") && context.Request.HttpMethod == "POST")
                    {
                        answer = GraphQL(call.Body);
                    }
                    else
                    {
                        if (!TakeCall(context.Response))
                            throw new ShopError(429, "Exceeded 2 calls per second for api client. Reduce request rates to resume uninterrupted service.");
                        var route = routes.FirstOrDefault(r => r.Item1 == context.Request.HttpMethod && r.Item2.IsMatch(call.Path));
                        if (route == null)
                            throw new ShopError(404, "Not Found");
                        call.Match = route.Item2.Match(call.Path);
                        answer = route.Item3(call);
                    }
                }
                catch (ShopError e)
                {
                    call.Status = e.Status;
                    answer = new JObject { ["errors"] = e.Errors };
                }
                catch (Exception e)
                {
                    call.Status = 400;
                    // Any other failure in a handler, such as a missing body field, becomes a 400
                    // whose errors value is the exception's message rather than Shopify's own
                    // wording.
                    answer = new JObject { ["errors"] = e.Message };
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.StatusCode = call.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // Dates stay the text that was sent, as the shop keeps them.
        private static JObject ParseJson(string text)
        {
            return JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });
        }

        private bool Authorized(string header)
        {
            // Only Basic auth is accepted, so a request that carries just Shopify's
            // X-Shopify-Access-Token header is refused with 401.
            if (header == null || !header.StartsWith("Basic "))
                return false;
            string login = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            return login == (string)Shop["credentials"]["api_key"] + ":" + (string)Shop["credentials"]["api_password"];
        }

        // The REST leaky bucket: 40 calls, leaking 2 a second; a call that would overflow it is refused.
        private bool TakeCall(HttpListenerResponse response)
        {
            var now = DateTime.Now;
            restBucket = Math.Max(0, restBucket - (now - restLeakedAt).TotalSeconds * 2);
            restLeakedAt = now;
            bool full = restBucket + 1 > 40;
            if (!full)
                restBucket += 1;
            response.AddHeader("X-Shopify-Shop-Api-Call-Limit", (int)Math.Ceiling(restBucket) + "/40");
            if (full)
                response.AddHeader("Retry-After", "1");
            return !full;
        }

        // One page of a list: limit (capped by the page-size cap) and a next-page Link whose page_info
        // carries the list's filter and where the next page starts.
        private IEnumerable<JObject> Page(Call call, string filter, Func<string, IEnumerable<JObject>> list)
        {
            int offset = 0;
            if (call.Query["page_info"] != null)
            {
                string[] cursor = Encoding.UTF8.GetString(Convert.FromBase64String(call.Query["page_info"])).Split('|');
                filter = cursor[0];
                offset = int.Parse(cursor[1]);
            }
            int limit = Math.Min(Math.Min(int.Parse(call.Query["limit"] ?? "50"), 250), pageSizeCap);
            var all = list(filter).ToList();
            if (offset + limit < all.Count)
            {
                string next = "limit=" + limit + "&page_info=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(filter + "|" + (offset + limit))));
                if (call.Query["fields"] != null)
                    next += "&fields=" + Uri.EscapeDataString(call.Query["fields"]);
                // Only a next link is given, whereas Shopify also adds a rel="previous" link on
                // every page after the first.
                call.Response.AddHeader("Link", "<" + Url + call.Path + "?" + next + ">; rel=\"next\"");
            }
            return all.Skip(offset).Take(limit);
        }

        private IEnumerable<JObject> Of(string list)
        {
            return Shop[list].Children<JObject>();
        }

        private JObject Find(string list, long id)
        {
            return Of(list).FirstOrDefault(o => (long)o["id"] == id) ?? throw new ShopError(404, "Not Found");
        }

        private IEnumerable<JObject> Variants
        {
            get { return Of("products").SelectMany(p => p["variants"].Children<JObject>()); }
        }

        private JObject FindVariant(long id)
        {
            return Variants.FirstOrDefault(v => (long)v["id"] == id) ?? throw new ShopError(404, "Not Found");
        }

        private JArray OfOrder(string list, long order_id, string key)
        {
            Find("orders", order_id);
            return new JArray(Of(list).Where(o => (long)o[key] == order_id));
        }

        private static bool Has(JToken o, string name)
        {
            return o[name] != null && o[name].Type != JTokenType.Null;
        }

        private static JToken Money(JToken amount)
        {
            return amount == null || amount.Type == JTokenType.Null ? null : ((decimal)amount).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Now
        {
            get { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture); }
        }

        // Takes the sent fields but the id; prices are kept as Shopify keeps them, text with two decimals.
        private static JObject Merge(JObject stored, JToken changes)
        {
            foreach (var change in ((JObject)changes).Properties().Where(p => p.Name != "id"))
                stored[change.Name] = change.Name.EndsWith("price") ? Money(change.Value) : change.Value;
            return stored;
        }

        private static JObject OnlyFields(JObject o, string fields)
        {
            if (String.IsNullOrEmpty(fields))
                return o;
            var names = fields.Split(',').Select(f => f.Trim()).ToList();
            return new JObject(o.Properties().Where(p => names.Contains(p.Name)));
        }

        private JObject Level(long item, long location)
        {
            var level = Of("inventory_levels").FirstOrDefault(l => (long)l["inventory_item_id"] == item && (long)l["location_id"] == location);
            if (level == null)
            {
                level = new JObject { ["inventory_item_id"] = item, ["location_id"] = location, ["available"] = 0, ["on_hand"] = 0 };
                ((JArray)Shop["inventory_levels"]).Add(level);
            }
            return level;
        }

        // Sets available or on_hand and moves the other by the same delta; returns the delta.
        private static int SetQuantity(JObject level, string name, int quantity)
        {
            int delta = quantity - (int)level[name];
            level[name] = quantity;
            string other = name == "available" ? "on_hand" : "available";
            level[other] = (int)level[other] + delta;
            return delta;
        }

        private JObject VariantOut(JObject variant)
        {
            var o = (JObject)variant.DeepClone();
            o["inventory_quantity"] = Of("inventory_levels").Where(l => (long)l["inventory_item_id"] == (long)variant["inventory_item_id"]).Sum(l => (int)l["available"]);
            return o;
        }

        private JObject ProductOut(JObject product)
        {
            var o = (JObject)product.DeepClone();
            o["variants"] = new JArray(product["variants"].Children<JObject>().Select(VariantOut));
            return o;
        }

        private JToken CreateProduct(Call call)
        {
            var input = (JObject)call.Body["product"];
            if (String.IsNullOrWhiteSpace((string)input?["title"]))
                throw new ShopError(422, new JObject { ["title"] = new JArray("can't be blank") });
            var location = Of("locations").First(l => (bool)l["active"]);
            var product = new JObject
            {
                ["id"] = nextId++,
                ["title"] = input["title"],
                ["handle"] = Regex.Replace(((string)input["title"]).ToLowerInvariant(), @"\W+", "-").Trim('-'),
                ["vendor"] = input["vendor"],
                ["body_html"] = input["body_html"],
                ["published_at"] = (bool?)input["published"] == false ? null : Now,
                ["variants"] = new JArray(),
                ["images"] = new JArray()
            };
            foreach (JObject v in input["variants"] as JArray ?? new JArray())
            {
                var variant = new JObject
                {
                    ["id"] = nextId++,
                    ["product_id"] = product["id"],
                    ["title"] = "Default Title",
                    ["option1"] = "Default Title",
                    ["sku"] = v["sku"],
                    ["price"] = Money(v["price"] ?? 0),
                    ["compare_at_price"] = Money(v["compare_at_price"]),
                    ["barcode"] = v["barcode"],
                    ["taxable"] = v["taxable"] ?? true,
                    ["weight"] = v["weight"] ?? 0,
                    ["inventory_item_id"] = nextId++
                };
                ((JArray)product["variants"]).Add(variant);
                SetQuantity(Level((long)variant["inventory_item_id"], (long)location["id"]), "available", (int?)v["inventory_quantity"] ?? 0);
            }
            foreach (JObject image in input["images"] as JArray ?? new JArray())
                ((JArray)product["images"]).Add(new JObject { ["id"] = nextId++, ["product_id"] = product["id"], ["src"] = "data:image;base64," + image["attachment"] });
            ((JArray)Shop["products"]).Add(product);
            call.Status = 201;
            return new JObject { ["product"] = ProductOut(product) };
        }

        private JToken InventoryItems(Call call)
        {
            var ids = (call.Query["ids"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            return new JObject
            {
                ["inventory_items"] = new JArray(Variants.Where(v => ids.Contains((long)v["inventory_item_id"]))
                    .Select(v => new JObject { ["id"] = v["inventory_item_id"], ["sku"] = v["sku"], ["tracked"] = true }))
            };
        }

        private JToken SetInventoryLevel(Call call)
        {
            long item = (long)call.Body["inventory_item_id"], location = (long)call.Body["location_id"];
            if (!Variants.Any(v => (long)v["inventory_item_id"] == item))
                throw new ShopError(404, "Not Found");
            Find("locations", location);
            var level = Level(item, location);
            SetQuantity(level, "available", (int)call.Body["available"]);
            return new JObject { ["inventory_level"] = level };
        }

        private IEnumerable<JObject> OrdersWithStatus(string status)
        {
            switch (status)
            {
                case "any": return Of("orders");
                case "open": return Of("orders").Where(o => !Has(o, "closed_at") && !Has(o, "cancelled_at"));
                case "closed": return Of("orders").Where(o => Has(o, "closed_at"));
                case "cancelled": return Of("orders").Where(o => Has(o, "cancelled_at"));
                default: throw new ShopError(400, new JObject { ["status"] = new JArray("is invalid") });
            }
        }

        // The order as Shopify shows it: fulfilled and fulfillable quantities and the fulfillment
        // statuses come from the fulfillments that are not cancelled.
        private JObject OrderOut(JObject order)
        {
            var o = (JObject)order.DeepClone();
            foreach (JObject line in o["line_items"].Children<JObject>())
            {
                int quantity = (int)line["quantity"];
                int fulfilled = Of("fulfillments").Where(f => (long)f["order_id"] == (long)order["id"] && (string)f["status"] != "cancelled")
                    .SelectMany(f => f["line_items"]).Where(l => (long)l["id"] == (long)line["id"]).Sum(l => (int)l["quantity"]);
                line["fulfillable_quantity"] = Has(order, "cancelled_at") ? 0 : quantity - fulfilled;
                line["fulfillment_status"] = fulfilled == 0 ? null : fulfilled < quantity ? "partial" : "fulfilled";
            }
            var statuses = o["line_items"].Select(l => (string)l["fulfillment_status"]).ToList();
            o["fulfillment_status"] = statuses.All(s => s == "fulfilled") ? "fulfilled" : statuses.Any(s => s != null) ? "partial" : null;
            return o;
        }

        // The fulfillment orders of an order as OrderOut shows it, each with its lines.
        private List<Tuple<long, List<JObject>>> FulfillmentOrdersOf(JObject order)
        {
            var lines = order["line_items"].Children<JObject>().ToList();
            var split = Of("fulfillment_orders").Where(fo => (long)fo["order_id"] == (long)order["id"])
                .Select(fo => Tuple.Create((long)fo["id"], lines.Where(l => fo["line_item_ids"].Any(id => (long)id == (long)l["id"])).ToList())).ToList();
            var rest = lines.Where(l => !split.Any(fo => fo.Item2.Contains(l))).ToList();
            if (rest.Any())
                split.Add(Tuple.Create((long)order["id"], rest));
            return split;
        }

        private JToken FulfillmentOrders(Call call)
        {
            var order = OrderOut(Find("orders", call.Id));
            return new JObject
            {
                ["fulfillment_orders"] = new JArray(FulfillmentOrdersOf(order).Select(fo =>
                {
                    var lines = new JArray(fo.Item2.Select(l => new JObject
                    {
                        ["id"] = l["id"],
                        ["line_item_id"] = l["id"],
                        ["quantity"] = l["quantity"],
                        ["fulfillable_quantity"] = l["fulfillable_quantity"]
                    }));
                    string status = Has(order, "cancelled_at") ? "cancelled" : lines.Any(l => (int)l["fulfillable_quantity"] > 0) ? "open" : "closed";
                    // Fulfillment orders here carry only id, order, status and lines, without the
                    // assigned location and other fields that Shopify's have.
                    return new JObject { ["id"] = fo.Item1, ["order_id"] = order["id"], ["status"] = status, ["line_items"] = lines };
                }))
            };
        }

        // Fulfils the listed lines of each fulfillment order, or all that remains of it when none are listed.
        private JToken CreateFulfillment(Call call)
        {
            var input = (JObject)call.Body["fulfillment"];
            var lines = new JArray();
            JObject order = null;
            foreach (JObject group in input["line_items_by_fulfillment_order"].Children<JObject>())
            {
                long id = (long)group["fulfillment_order_id"];
                var found = Of("orders").Select(OrderOut).SelectMany(o => FulfillmentOrdersOf(o).Select(fo => new { order = o, lines = fo.Item2, id = fo.Item1 }))
                    .FirstOrDefault(fo => fo.id == id) ?? throw new ShopError(404, "Not Found");
                order = found.order;
                var foLines = found.lines;
                var wanted = (group["fulfillment_order_line_items"] as JArray)?.Children<JObject>().ToList();
                if (wanted?.Any(w => !foLines.Any(l => (long)l["id"] == (long)w["id"])) == true)
                    throw new ShopError(422, "Invalid fulfillment order line item id.");
                foreach (JObject line in foLines)
                {
                    int fulfillable = (int)line["fulfillable_quantity"];
                    var asked = wanted?.FirstOrDefault(w => (long)w["id"] == (long)line["id"]);
                    int quantity = wanted == null || wanted.Count == 0 ? fulfillable : asked == null ? 0 : (int)asked["quantity"];
                    if (quantity > fulfillable || quantity < 0)
                        throw new ShopError(422, "Invalid fulfillment order line item quantity requested.");
                    if (quantity > 0)
                        lines.Add(new JObject { ["id"] = line["id"], ["quantity"] = quantity });
                }
            }
            if (lines.Count == 0)
                throw new ShopError(422, "Fulfillment order has no line items to fulfill.");
            var fulfillment = new JObject
            {
                ["id"] = nextId++,
                ["order_id"] = order["id"],
                ["status"] = "success",
                ["created_at"] = Now,
                ["tracking_company"] = input["tracking_info"]?["company"],
                ["tracking_number"] = input["tracking_info"]?["number"],
                ["line_items"] = lines
            };
            ((JArray)Shop["fulfillments"]).Add(fulfillment);
            call.Status = 201;
            return new JObject { ["fulfillment"] = fulfillment };
        }

        private JToken UpdateTracking(Call call)
        {
            var fulfillment = Find("fulfillments", call.Id);
            var tracking = call.Body["fulfillment"]["tracking_info"];
            // Only company and number are taken. The tracking URL and notify_customer are ignored,
            // here and in CreateFulfillment, though Shopify stores and acts on them.
            fulfillment["tracking_company"] = tracking["company"];
            fulfillment["tracking_number"] = tracking["number"];
            return new JObject { ["fulfillment"] = fulfillment };
        }

        private JToken CancelOrder(Call call)
        {
            var order = Find("orders", call.Id);
            if (Has(order, "cancelled_at"))
                throw new ShopError(422, "Order has already been cancelled.");
            if (Of("fulfillments").Any(f => (long)f["order_id"] == call.Id && (string)f["status"] != "cancelled"))
                throw new ShopError(422, "Cannot cancel an order that has fulfillments. Cancel the fulfillments first.");
            order["cancelled_at"] = Now;
            // The reason and any other options in the body are ignored and the reason is always
            // other, whereas Shopify takes the reason that is sent.
            order["cancel_reason"] = "other";
            return new JObject { ["order"] = OrderOut(order) };
        }
    }
}
