namespace Shopify.Config {
    partial class ConnectionSettings {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxShopifyShopUrl = new System.Windows.Forms.TextBox();
            this.textBoxShopifyApiKey = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxShopifyPassword = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonTest = new System.Windows.Forms.Button();
            this.groupBoxOrders = new System.Windows.Forms.GroupBox();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.textBoxShopifyVatIdField = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.comboBoxShopifyOrderStatusesRange = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.checkBoxShopifyUseGraphQL = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.comboBoxShopifyProductQuantityUpdateMode = new System.Windows.Forms.ComboBox();
            this.groupBoxOrders.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.Location = new System.Drawing.Point(3, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Adres sklepu:";
            // 
            // textBoxShopifyShopUrl
            // 
            this.textBoxShopifyShopUrl.Location = new System.Drawing.Point(189, 10);
            this.textBoxShopifyShopUrl.Name = "textBoxShopifyShopUrl";
            this.textBoxShopifyShopUrl.Size = new System.Drawing.Size(318, 20);
            this.textBoxShopifyShopUrl.TabIndex = 1;
            // 
            // textBoxShopifyApiKey
            // 
            this.textBoxShopifyApiKey.Location = new System.Drawing.Point(189, 36);
            this.textBoxShopifyApiKey.Name = "textBoxShopifyApiKey";
            this.textBoxShopifyApiKey.Size = new System.Drawing.Size(318, 20);
            this.textBoxShopifyApiKey.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label2.Location = new System.Drawing.Point(3, 39);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "API Key:";
            // 
            // textBoxShopifyPassword
            // 
            this.textBoxShopifyPassword.Location = new System.Drawing.Point(189, 62);
            this.textBoxShopifyPassword.Name = "textBoxShopifyPassword";
            this.textBoxShopifyPassword.Size = new System.Drawing.Size(318, 20);
            this.textBoxShopifyPassword.TabIndex = 5;
            this.textBoxShopifyPassword.UseSystemPasswordChar = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label3.Location = new System.Drawing.Point(3, 65);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Password:";
            // 
            // buttonTest
            // 
            this.buttonTest.Location = new System.Drawing.Point(432, 93);
            this.buttonTest.Name = "buttonTest";
            this.buttonTest.Size = new System.Drawing.Size(75, 23);
            this.buttonTest.TabIndex = 6;
            this.buttonTest.Text = "Testuj";
            this.buttonTest.UseVisualStyleBackColor = true;
            this.buttonTest.Click += new System.EventHandler(this.buttonTest_Click);
            // 
            // groupBoxOrders
            // 
            this.groupBoxOrders.Controls.Add(this.linkLabel1);
            this.groupBoxOrders.Controls.Add(this.textBoxShopifyVatIdField);
            this.groupBoxOrders.Controls.Add(this.label6);
            this.groupBoxOrders.Controls.Add(this.comboBoxShopifyOrderStatusesRange);
            this.groupBoxOrders.Controls.Add(this.label5);
            this.groupBoxOrders.Location = new System.Drawing.Point(6, 147);
            this.groupBoxOrders.Name = "groupBoxOrders";
            this.groupBoxOrders.Size = new System.Drawing.Size(512, 100);
            this.groupBoxOrders.TabIndex = 9;
            this.groupBoxOrders.TabStop = false;
            this.groupBoxOrders.Text = "Parametry zamówień";
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(456, 48);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(45, 13);
            this.linkLabel1.TabIndex = 11;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Wybierz";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // textBoxShopifyVatIdField
            // 
            this.textBoxShopifyVatIdField.Location = new System.Drawing.Point(183, 45);
            this.textBoxShopifyVatIdField.Name = "textBoxShopifyVatIdField";
            this.textBoxShopifyVatIdField.Size = new System.Drawing.Size(267, 20);
            this.textBoxShopifyVatIdField.TabIndex = 10;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(10, 48);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(52, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Pole NIP:";
            // 
            // comboBoxShopifyOrderStatusesRange
            // 
            this.comboBoxShopifyOrderStatusesRange.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxShopifyOrderStatusesRange.FormattingEnabled = true;
            this.comboBoxShopifyOrderStatusesRange.Items.AddRange(new object[] {
            "financial_status - status płatności",
            "status - status zamówienia",
            "fulfillment_status - status realizacji"});
            this.comboBoxShopifyOrderStatusesRange.Location = new System.Drawing.Point(183, 15);
            this.comboBoxShopifyOrderStatusesRange.Name = "comboBoxShopifyOrderStatusesRange";
            this.comboBoxShopifyOrderStatusesRange.Size = new System.Drawing.Size(318, 21);
            this.comboBoxShopifyOrderStatusesRange.TabIndex = 1;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(10, 18);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(143, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Prezentuj status zamówienia:";
            // 
            // checkBoxShopifyUseGraphQL
            // 
            this.checkBoxShopifyUseGraphQL.AutoSize = true;
            this.checkBoxShopifyUseGraphQL.Location = new System.Drawing.Point(5, 253);
            this.checkBoxShopifyUseGraphQL.Name = "checkBoxShopifyUseGraphQL";
            this.checkBoxShopifyUseGraphQL.Size = new System.Drawing.Size(504, 17);
            this.checkBoxShopifyUseGraphQL.TabIndex = 10;
            this.checkBoxShopifyUseGraphQL.Text = "Uzyj GraphQL do aktualizacji produktów (tylko podczas przesyłania cen i/lub stanów" +
    " magazynowych)";
            this.checkBoxShopifyUseGraphQL.UseVisualStyleBackColor = true;
            this.checkBoxShopifyUseGraphQL.CheckedChanged += new System.EventHandler(this.checkBoxShopifyUseGraphQL_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(16, 279);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(112, 13);
            this.label4.TabIndex = 11;
            this.label4.Text = "Tryb aktualizacji ilości:";
            // 
            // comboBoxShopifyProductQuantityUpdateMode
            // 
            this.comboBoxShopifyProductQuantityUpdateMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxShopifyProductQuantityUpdateMode.FormattingEnabled = true;
            this.comboBoxShopifyProductQuantityUpdateMode.Location = new System.Drawing.Point(189, 276);
            this.comboBoxShopifyProductQuantityUpdateMode.Name = "comboBoxShopifyProductQuantityUpdateMode";
            this.comboBoxShopifyProductQuantityUpdateMode.Size = new System.Drawing.Size(318, 21);
            this.comboBoxShopifyProductQuantityUpdateMode.TabIndex = 12;
            // 
            // ConnectionSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.comboBoxShopifyProductQuantityUpdateMode);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.checkBoxShopifyUseGraphQL);
            this.Controls.Add(this.groupBoxOrders);
            this.Controls.Add(this.buttonTest);
            this.Controls.Add(this.textBoxShopifyPassword);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxShopifyApiKey);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBoxShopifyShopUrl);
            this.Controls.Add(this.label1);
            this.Name = "ConnectionSettings";
            this.Size = new System.Drawing.Size(521, 381);
            this.groupBoxOrders.ResumeLayout(false);
            this.groupBoxOrders.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
