/*
 * Shows WinForms message boxes owned by a form. The caption falls back to the owner form's title
 * when none is given, and ErrorBox shows an exception's message with an error icon.
 */
using System;
using System.Windows.Forms;


namespace Shopify.Config
{
    class Helper
    {
        public static DialogResult MessageBox(Form owner, string text, string caption = null, MessageBoxIcon icon = MessageBoxIcon.Asterisk, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            if (caption == null)
                caption = owner.Text;
            return System.Windows.Forms.MessageBox.Show(owner, text, caption, buttons, icon);
        }

        public static DialogResult ErrorBox(Form owner, Exception e)
        {
            return MessageBox(owner, e.Message, "Błąd", MessageBoxIcon.Error);
        }
    }
}
