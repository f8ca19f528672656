/*
 * Collects Shopify store connection details and order options, and turns the current control
 * values into a broker Context. GetBrokerContext builds a fresh Context from the controls on each
 * call, and both the connection test and the VAT field picker use it, so they always work with
 * what is currently entered. CheckRequiredFields reports which credentials are still empty. The
 * GraphQL checkbox enables or disables the quantity update mode controls.
 */
namespace Shopify.Config
{
    using Broker.BrokerTypes;
    using Shopify.Client;
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    public partial class ConnectionSettings : ConfigPage
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxShopifyShopUrl;
        private System.Windows.Forms.TextBox textBoxShopifyApiKey;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxShopifyPassword;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button buttonTest;
        private System.Windows.Forms.GroupBox groupBoxOrders;
        private System.Windows.Forms.ComboBox comboBoxShopifyOrderStatusesRange;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.TextBox textBoxShopifyVatIdField;
        private System.Windows.Forms.Label label6;
        private CheckBox checkBoxShopifyUseGraphQL;
        private Label label4;
        private ComboBox comboBoxShopifyProductQuantityUpdateMode;

        public ConnectionSettings()
        {
            InitializeComponent();

            this.storePlatform = StorePlatform.Shopify;

            // Fills the combo with the enum's names in declaration order and preselects the first,
            // so the combo never starts with no selection.
            this.comboBoxShopifyProductQuantityUpdateMode.Items.AddRange(Enum.GetNames(typeof(Context.ProductQuantityUpdateMode)));
            this.comboBoxShopifyProductQuantityUpdateMode.SelectedIndex = 0;

            // CheckedChanged fires only when the value actually changes. If the loaded settings
            // leave the box unchecked, the event would not fire and the mode controls would stay
            // enabled, so the enabled state is synced explicitly after every load.
            this.SettingsLoaded += (e, a) => this.checkBoxShopifyUseGraphQL_CheckedChanged(this, EventArgs.Empty); 

        }
        
        /// <summary>
        /// Returns one "section &gt; field" path per empty credential, and an empty list when all
        /// three are filled. A value made only of spaces counts as filled, because only null or
        /// empty text is rejected.
        /// </summary>
        public override IEnumerable<string> CheckRequiredFields()
        {
            List<string> missing = new List<string>();
           
            if (String.IsNullOrEmpty(this.textBoxShopifyShopUrl.Text))
                missing.Add("Połączenie ze sklepem > Adres sklepu");
            if (String.IsNullOrEmpty(this.textBoxShopifyApiKey.Text))
                missing.Add("Połączenie ze sklepem > API Key");
            if (String.IsNullOrEmpty(this.textBoxShopifyPassword.Text))
                missing.Add("Połączenie ze sklepem > API Password");           
            return missing;
        }

        /// <summary>
        /// The controls must be read on the thread that owns them. When called from another thread,
        /// the read is marshalled through the parent form with a blocking Invoke, so the captured
        /// context is set before it is returned.
        /// </summary>
        public Context GetBrokerContext()
        {
            Context context = null;
            if (this.ParentForm.InvokeRequired)
            {
                this.ParentForm.Invoke((Action)(() => {
                    context = this._GetBrokerContext();
                }));
            }
            else
            {
                context = this._GetBrokerContext();
            }
            return context;
        }

        /// <summary>
        /// Builds a new Context from the current control values each time. Nothing is cached, so
        /// edits made after an earlier call are picked up.
        /// </summary>
        private Context _GetBrokerContext()
        {
            Context context = new Context(StorePlatform.Shopify, false);

            context.shop_url = this.textBoxShopifyShopUrl.Text;
            context.api_key = this.textBoxShopifyApiKey.Text;
            context.api_password = this.textBoxShopifyPassword.Text;

            context.use_GraphQL_operations = this.checkBoxShopifyUseGraphQL.Checked;

            Context.OrderStatusesSource orderStatusesSource;
            // TryParse is case-insensitive and its result is not checked. If the text from the
            // combo does not match an OrderStatusesSource name, the out value is the enum's
            // default.
            Enum.TryParse<Context.OrderStatusesSource>(IdNamePair.Parse(this.comboBoxShopifyOrderStatusesRange.Text).id, true, out orderStatusesSource);
            context.order_statuses_source = orderStatusesSource;

            return context;
        }

        private void buttonTest_Click(object sender, EventArgs ea)
        {
            try
            {
                Context context = this.GetBrokerContext();

                // The client is disposed when the using block ends, even if Open or Test throws.
                using (ShopifyClient client = new ShopifyClient(context))
                {
                    // Open runs before Test, and the success box appears only if both return
                    // without throwing.
                    client.Open();
                    client.Test();

                    Helper.MessageBox(this.ParentForm, "Połączenie z serwerem nawiązane pomyślnie.", "Sukces", MessageBoxIcon.Information, MessageBoxButtons.OK);
                }
            }
            catch (Exception e)
            {
                // Any failure, whether from reading settings, connecting or testing, is shown to
                // the user instead of propagating out of the click handler.
                Helper.ErrorBox(this.ParentForm, e);
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs ea)
        {
            try
            {
                Context context = this.GetBrokerContext();

                // The selector gets a context built from the current, possibly unsaved,
                // credentials.
                using (NodeSelectorForm form = new NodeSelectorForm(context))
                {
                    if (form.ShowDialog(this) == DialogResult.OK)
                    {
                        // The text box is overwritten only when the dialog closes with OK. Cancelling
                        // keeps the previous value.
                        this.textBoxShopifyVatIdField.Text = form.Path;
                    }
                }
            }
            catch (Exception e)
            {
                Helper.ErrorBox(this.ParentForm, e);
            }
        }

        /// <summary>
        /// The quantity mode label and combo are enabled only while GraphQL use is checked. The
        /// selected mode itself is not changed.
        /// </summary>
        private void checkBoxShopifyUseGraphQL_CheckedChanged(object sender, EventArgs e)
        {
            label4.Enabled = checkBoxShopifyUseGraphQL.Checked;
            comboBoxShopifyProductQuantityUpdateMode.Enabled = checkBoxShopifyUseGraphQL.Checked;
        }
    }
}
