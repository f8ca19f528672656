// Stand-in for the broker program's ConfigPage: the base of the settings pages that plug-ins show
// in the broker's settings window. The broker loads and saves a page by its controls' names: a
// control named textBox/checkBox/comboBox + a settings key (textBoxShopifyShopUrl holds
// ShopifyShopUrl) is filled from the settings store and written back; a combo keeps the id part
// of its "id - name" text. SettingsLoaded fires after each load.
using Broker.BrokerTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

public class ConfigPage : UserControl
{
    protected StorePlatform storePlatform;

    public event EventHandler SettingsLoaded;

    public virtual IEnumerable<string> CheckRequiredFields()
    {
        return new string[0];
    }

    public void LoadSettings()
    {
        foreach (Control control in SettingControls(this))
        {
            string key = SettingKey(control);
            if (!SOLVONIX_Broker.Settings.Exists(key))
                continue;
            string value = SOLVONIX_Broker.Settings.GetString(key);
            if (control is CheckBox checkBox)
                checkBox.Checked = SOLVONIX_Broker.Settings.GetBool(key);
            else if (control is ComboBox comboBox)
                comboBox.SelectedItem = comboBox.Items.Cast<object>()
                    .FirstOrDefault(i => String.Compare(IdNamePair.Parse(i.ToString()).id, value, true) == 0) ?? comboBox.SelectedItem;
            else
                control.Text = value;
        }
        SettingsLoaded?.Invoke(this, EventArgs.Empty);
    }

    public void SaveSettings()
    {
        foreach (Control control in SettingControls(this))
        {
            string value = control.Text;
            if (control is CheckBox checkBox)
                value = checkBox.Checked.ToString();
            else if (control is ComboBox)
                value = IdNamePair.Parse(control.Text).id;
            SOLVONIX_Broker.Settings.Set(SettingKey(control), value);
        }
    }

    private static readonly string[] Prefixes = { "textBox", "checkBox", "comboBox" };

    private static string SettingKey(Control control)
    {
        return control.Name.Substring(Prefixes.First(p => control.Name.StartsWith(p)).Length);
    }

    private static IEnumerable<Control> SettingControls(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            if (Prefixes.Any(p => control.Name.StartsWith(p) && control.Name.Length > p.Length))
                yield return control;
            foreach (Control child in SettingControls(control))
                yield return child;
        }
    }
}
