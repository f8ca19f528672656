// The example host: the broker's part and no more. Builds the Context from the saved settings as
// the broker does, opens the client, runs one job per command and prints its result as indented
// JSON; `settings` shows the plug-in's settings page in a window with OK and Cancel.
using Broker.BrokerTypes;
using Newtonsoft.Json;
using Shopify;
using Shopify.Client;
using Shopify.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Turns one command line into one client call and prints its answer. The first argument picks the
/// job and any further arguments go to it. Settings work without a connection; every other command
/// builds a Context, opens a ShopifyClient and calls Run with the remaining arguments, and Main
/// serializes whatever Run returns. The process exit code tells the caller the outcome: 0 when a
/// command finished (or the settings window closed), 1 when anything threw, and 2 when no command
/// was given. Products and Flag read a JSON product file and the option switches for the product
/// commands.
/// </summary>
static class Program
{
    /// <summary>
    /// Printed alone when no command is given, and appended to the message of an unknown command.
    /// </summary>
    const string Usage = @"Użycie: Example.exe POLECENIE [ARGUMENTY]
  settings                         okno ustawień połączenia
  test                             test połączenia
  create-product PLIK              dodaj produkty z pliku JSON
  update-product PLIK [--stock] [--price] [--ean] [--name] [--desc]
  update-products PLIK [--quantity] [--price] [--ean]   (GraphQL)
  product ID_WARIANTU | products
  orders [STATUSY,..] [LIMIT] | order-statuses | orders-by-id ID.. | order ID
  payment-methods | shipping-methods [STRONY]
  fulfill ID | ship ID NUMER PRZEWOŹNIK | cancel ID";

    /// <summary>
    /// The settings command shows a WinForms dialog, which needs the main thread in a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // With no arguments there is no command to dispatch, so the usage goes to standard error
        // and the exit code is 2, which tells this case apart from a failed command (1).
        if (args.Length == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        try
        {
            // Handled before any Context or client exists, so the settings window opens even when
            // the saved connection settings are incomplete or the shop is unreachable.
            if (args[0] == "settings")
                return ShowSettings();

            var context = new Context(StorePlatform.Shopify, true);
            using (var client = new ShopifyClient(context))
            {
                // The client is opened once, before Run makes any call through it.
                client.Open();
                // Everything after the command word is passed on, so for "ship 5 AB12 DPD" Run
                // gets ["5", "AB12", "DPD"].
                object result = Run(client, context, args[0], args.Skip(1).ToArray());
                // Commands that return "OK" print it as a JSON string; any other result prints as
                // an indented JSON object or array.
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            }
            return 0;
        }
        catch (Exception e)
        {
            // Every failure lands here, including a missing argument (index out of range) or a
            // non-numeric id (format error), and the whole exception with its stack trace goes to
            // standard error.
            Console.Error.WriteLine(e);
            return 1;
        }
    }

    /// <summary>
    /// Arguments are read by position with no count check, so a command called without its required
    /// arguments throws, and Main reports that as exit code 1.
    /// </summary>
    static object Run(ShopifyClient client, Context context, string command, string[] a)
    {
        switch (command)
        {
            case "test": client.Test(); return "OK";
            // ToList makes every product in the file be created, in file order, before any output
            // is written.
            case "create-product": return Products(a[0]).Select(client.CreateProduct).ToList();
            // The file name is always a[0]; the switches are matched anywhere in the arguments,
            // and each product is updated with the same switch values.
            case "update-product": return Products(a[0]).Select(p => client.UpdateProduct(p, Flag(a, "--stock"), Flag(a, "--price"), Flag(a, "--ean"), Flag(a, "--name"), Flag(a, "--desc"))).ToList();
            // Unlike update-product, the whole list goes to the client in a single bulk call.
            case "update-products": return client.UpdateProducts_Bulk(Products(a[0]), Flag(a, "--quantity"), Flag(a, "--price"), Flag(a, "--ean"));
            case "product": return client.GetProductByVariantId(long.Parse(a[0]));
            case "products": return client.GetProductList();
            // Statuses are comma-separated, so "orders open,closed 50" asks for ["open", "closed"]
            // with limit 50; with no statuses null is passed, and with no limit 0 is passed.
            case "orders": return client.GetOrderList(a.Length > 0 ? a[0].Split(',') : null, a.Length > 1 ? int.Parse(a[1]) : 0);
            case "order-statuses": return client.GetOrderStatuses();
            case "orders-by-id":
                // Every remaining argument is an order id, so "orders-by-id 101 102" reads orders
                // 101 and 102.
                var imported = client.GetOrdersById(a.Select(long.Parse).ToList());
                // When the saved settings ask for it, each imported order gets a fulfillment
                // attempt before the result is printed.
                if (context.fulfill_orders_after_import)
                    imported.Orders.ForEach(o => client.TryFulfillOrder(o.id));
                return imported;
            case "order": return client.GetOrder(long.Parse(a[0]));
            case "payment-methods": return client.GetPaymentMethods();
            // The optional argument is the number of pages to read; without it the saved setting
            // is used.
            case "shipping-methods": return client.GetShippingMethods(a.Length > 0 ? int.Parse(a[0]) : context.get_shipping_methods_limit);
            case "fulfill": client.TryFulfillOrder(long.Parse(a[0])); return "OK";
            // a[1] is the shipping number and a[2] the carrier.
            case "ship": return client.SetOrderShippingNumber(long.Parse(a[0]), a[1], a[2]);
            case "cancel": client.CancelOrder(long.Parse(a[0])); return "OK";
            default: throw new ArgumentException("Nieznane polecenie: " + command + Environment.NewLine + Usage);
        }
    }

    static List<Product> Products(string file)
    {
        // The file must hold a JSON array of broker products.
        return JsonConvert.DeserializeObject<List<Product>>(File.ReadAllText(file));
    }

    static bool Flag(string[] args, string flag)
    {
        // The match is exact and case-sensitive, so "--Price" does not set the price switch.
        return args.Contains(flag);
    }

    static int ShowSettings()
    {
        // Visual styles are enabled before the first control is created.
        Application.EnableVisualStyles();
        var page = new ConnectionSettings { Dock = DockStyle.Fill };
        var ok = new Button { Text = "OK" };
        // Only Cancel closes the dialog by itself. OK has no DialogResult, so the form closes only
        // after its click handler validates the fields and saves.
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        // With right-to-left flow, Cancel (added first) ends up rightmost and OK sits to its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        var form = new Form
        {
            Text = "Ustawienia - Shopify",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            AcceptButton = ok,
            CancelButton = cancel
        };
        form.Controls.AddRange(new Control[] { page, buttons });
        // The window is sized to the page's preferred size plus the button row, so the page fits
        // without scrolling.
        form.ClientSize = new System.Drawing.Size(page.PreferredSize.Width, page.PreferredSize.Height + buttons.PreferredSize.Height);
        // Runs after the page is placed on the form, so every named setting control is filled from
        // the saved settings.
        page.LoadSettings();
        ok.Click += (s, e) =>
        {
            var missing = page.CheckRequiredFields().ToList();
            // If any required field is empty, a warning lists each one on its own line and the
            // form stays open, because DialogResult is left unset.
            if (missing.Any())
            {
                MessageBox.Show(form, "Uzupełnij wymagane pola:" + Environment.NewLine + String.Join(Environment.NewLine, missing), form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Settings are saved before the dialog closes. Setting DialogResult is what ends
            // ShowDialog.
            page.SaveSettings();
            form.DialogResult = DialogResult.OK;
        };
        form.ShowDialog();
        // The result is 0 whether the user pressed OK or Cancel.
        return 0;
    }
}
