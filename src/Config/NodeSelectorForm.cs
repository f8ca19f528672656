/*
 * Shows the shop's newest order as a tree of its JSON, the same JSON that order import reads the
 * VAT id from, and lets the user pick the node that holds it. After OK, Path is the chosen node's
 * JSON path (for example order.billing_address.address2), ready for SelectToken.
 */
namespace Shopify.Config
{
    using Newtonsoft.Json.Linq;
    using Shopify.Client;
    using System;
    using System.Linq;
    using System.Windows.Forms;

    public partial class NodeSelectorForm : Form
    {
        private Context context;

        public NodeSelectorForm(Context context)
        {
            InitializeComponent();

            this.context = context;
        }

        public string Path { get; private set; }

        private void NodeSelectorForm_Load(object sender, EventArgs ea)
        {
            try
            {
                using (ShopifyClient client = new ShopifyClient(this.context))
                {
                    client.Open();

                    var newest = client.GetOrderList(null, 1).Orders.FirstOrDefault();
                    if (newest == null)
                        throw new Exception("W sklepie nie ma jeszcze żadnego zamówienia.");

                    this.AddNodes(this.treeViewOrder.Nodes, client.GetOrder(newest.id));
                }
                this.treeViewOrder.Nodes[0].Expand();
            }
            catch (Exception e)
            {
                Helper.ErrorBox(this, e);
            }
        }

        private void AddNodes(TreeNodeCollection nodes, JToken token)
        {
            foreach (JToken child in token.Children())
            {
                JProperty property = child as JProperty;
                JToken value = property != null ? property.Value : child;
                string name = property != null ? property.Name : "[" + nodes.Count + "]";

                TreeNode node = nodes.Add(value is JValue ? name + ": " + value : name);
                node.Tag = value.Path;
                this.AddNodes(node.Nodes, value);
            }
        }

        private void treeViewOrder_AfterSelect(object sender, TreeViewEventArgs e)
        {
            this.Path = e.Node?.Tag as string;
            this.buttonOK.Enabled = this.Path != null;
        }
    }
}
