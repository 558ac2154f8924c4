/*
 * Shows a WPF message box with "MARS" as the default caption. The owner-less overload passes a
 * null owner to the second overload, which chooses between the two MessageBox.Show calls.
 */
using System.Windows;

namespace MARS.UI;

/// <summary>Окно сообщения MARS: WPF MessageBox над окном-владельцем, без него — над активным окном.</summary>
public static class MarsMessage
{
    public static MessageBoxResult Show(string text, string caption = "MARS",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, text, caption, button, icon, defaultResult);

    /// <summary>
    /// A null owner calls MessageBox.Show without an owner argument. Otherwise the box is tied to
    /// the given window.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption = "MARS",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => owner == null
            ? MessageBox.Show(text, caption, button, icon, defaultResult)
            : MessageBox.Show(owner, text, caption, button, icon, defaultResult);
}
