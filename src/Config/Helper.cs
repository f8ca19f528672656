using System;
using System.Windows.Forms;


namespace Shopify.Config
{
    class Helper
    {
        public static DialogResult MessageBox(Form owner, string text, string caption = null, MessageBoxIcon icon = MessageBoxIcon.Asterisk, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            var res = DialogResult.None;
            if (caption == null)
                caption = owner.Text;
            res = System.Windows.Forms.MessageBox.Show(owner, text, caption, buttons, icon);
            return res;
        }

        public static DialogResult ErrorBox(Form owner, Exception e)
        {
            var res = DialogResult.OK;
            res = MessageBox(owner, e.Message, "Błąd", MessageBoxIcon.Error);
            return res;
        }
    }
}
