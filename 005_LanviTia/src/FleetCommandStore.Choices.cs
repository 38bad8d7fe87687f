namespace LanviTia;

// The WPF part of FleetMiningConfiguration (FleetCommandStore.cs), built by the client (App) as a
// static extension, so its callers keep calling FleetMiningConfiguration.AddAutomaticSoftwareChoice.
internal static class FleetMiningConfigurationChoices
{
    extension(FleetMiningConfiguration)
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
}
