/*
 * Lets the user pick one PC volume from a list, with the first one preselected. OK or a double
 * click returns that volume's Letter in Selected; Text is only what the list displays.
 */
using System.Windows;
using System.Windows.Controls;

namespace MARS.Dialogs;

/// <summary>Выбор тома ПК, на котором проверять место (когда томов несколько).</summary>
public partial class SelectVolumeDialog : Window
{
    public string? Selected { get; private set; }

    public sealed record VolumeItem(string Letter, string Text);

    public SelectVolumeDialog(string deviceName, IReadOnlyList<VolumeItem> volumes)
    {
        InitializeComponent();
        HeaderText.Text = $"Тома на «{deviceName}» — выберите, какой проверить:";
        VolumeList.ItemsSource = volumes;
        // With an empty list nothing is selected, so OK does nothing and only Cancel closes the
        // dialog.
        if (volumes.Count > 0) VolumeList.SelectedIndex = 0;
        VolumeList.Focus();
    }

    void VolumeList_DoubleClick(object sender, RoutedEventArgs e) => Ok_Click(sender, e);

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (VolumeList.SelectedItem is VolumeItem v) { Selected = v.Letter; DialogResult = true; }
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
