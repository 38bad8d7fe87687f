/*
 * Registers an attached boolean property, IsActive, defaulting to false, with the static Get and
 * Set accessors WPF and XAML use to read and write it on any element.
 */
using System.Windows;

namespace LanviTia;

public static class Nav
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsActive", typeof(bool), typeof(Nav), new PropertyMetadata(false));

    public static void SetIsActive(DependencyObject element, bool value)
        => element.SetValue(IsActiveProperty, value);

    public static bool GetIsActive(DependencyObject element)
        => (bool)element.GetValue(IsActiveProperty);
}
