using FakeShop;
using Newtonsoft.Json.Linq;
using Shopify.Client;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Shopify.Tests
{
    // A fresh stand-in shop on a free loopback port, and the plug-in set up as the broker does it:
    // a Context from the saved settings (shop_url pointing at the shop, plus the given lines) and
    // an opened ShopifyClient. The client's static caches are cleared, as in a new broker process.
    sealed class TestShop : IDisposable
    {
        public readonly ShopServer Server;
        public readonly Context Context;
        public readonly ShopifyClient Client;

        public TestShop(params string[] settings) : this(250, settings)
        {
        }

        public TestShop(int pageSizeCap, params string[] settings)
        {
            Server = new ShopServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shop.json"), 0, pageSizeCap);
            Server.Start();
            SettingsFile.Write(new[] { "ShopifyShopUrl=" + Server.Url, "ShopifyApiKey=demo-api-key", "ShopifyPassword=demo-api-password" }
                .Concat(settings).ToArray());
            foreach (var name in new[] { "skuMappings", "_Locations" })
                ((IDictionary)typeof(ShopifyClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Context = new Context(StorePlatform.Shopify, true);
            Client = new ShopifyClient(Context);
            Client.Open();
        }

        public JObject Find(string list, long id)
        {
            return Server.Shop[list].Children<JObject>().Single(o => (long)o["id"] == id);
        }

        public JObject Variant(long id)
        {
            return Server.Shop["products"].SelectMany(p => p["variants"]).Cast<JObject>().Single(v => (long)v["id"] == id);
        }

        public int Available(long item, long location)
        {
            return (int)Server.Shop["inventory_levels"].Single(l => (long)l["inventory_item_id"] == item && (long)l["location_id"] == location)["available"];
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
        }
    }
}
