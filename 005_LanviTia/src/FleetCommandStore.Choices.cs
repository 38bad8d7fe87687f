namespace LanviTia;

internal static partial class FleetMiningConfiguration
{
    internal static System.Windows.Controls.ComboBoxItem? AddAutomaticSoftwareChoice(
        System.Windows.Controls.ComboBox box, string label)
    {
        // Repeated calls add at most one "auto" item. They return null when it already exists.
        if (box.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .Any(i => i.Tag?.ToString() == "auto")) return null;
        var item = new System.Windows.Controls.ComboBoxItem { Content = label, Tag = "auto" };
        box.Items.Insert(0, item);
        return item;
    }
}
