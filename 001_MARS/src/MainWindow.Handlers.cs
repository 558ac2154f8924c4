/*
 * Event handlers for the objects tab and the pizzeria tab. Search text is trimmed into both a raw
 * string and a parsed query, then the device list is rebuilt after a debounce, or at once when the
 * box is cleared. The device-type filter and the row checkboxes update the shared filter and
 * selection state. A dialog adds a device to the selected site, and the pizzeria data is then
 * reloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MARS.Dialogs;
using MARS.UI;

namespace MARS;

public partial class MainWindow
{
    // ===== Объекты: поиск, тип устройства, отметки =====

    private void ObjSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Null text becomes an empty string, and the same trimmed value feeds both the raw search
        // string and the parsed query that the rebuild reads.
        _objSearch = ObjSearchBox.Text?.Trim() ?? "";
        _objQuery = new SearchQuery(_objSearch);
        // Clearing the box rebuilds at once and stops any pending debounce, so a timer started by
        // earlier typing cannot fire a second rebuild later.
        if (_objSearch.Length == 0)
        {
            _objSearchTimer?.Stop();
            ObjectsRebuild();
            return;
        }
        Debounce(ref _objSearchTimer, ObjectsRebuild);
    }

    /// <summary>Тип устройства из фильтра; пункт списка несёт код типа в Tag.
    /// До загрузки окна (выбор первого пункта в разметке) ничего не перестраиваем.</summary>
    private void FilterDeviceType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filterBuilding || !IsLoaded) return;
        // A missing selection or a Tag that is not a string falls back to "all".
        _objDeviceType = (FilterDeviceTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        ApplyFilterToAllTabs();
    }

    private void ObjSelectAll_Click(object sender, RoutedEventArgs e)
    {
        var check = ObjSelectAllCheck.IsChecked == true;
        // Every row enumerated by _objDevicesView takes the header checkbox state, and the
        // selection summary is recomputed once afterwards rather than per row.
        foreach (var r in _objDevicesView) r.IsChecked = check;
        UpdateObjSelection();
    }

    private void ObjRowCheck_Click(object sender, RoutedEventArgs e) => UpdateObjSelection();

    // ===== Пиццерии: новое устройство в выбранную пиццерию =====

    private async void PizzaAddDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite == null) return;
        // The site is captured before the modal dialog and the awaits, so the messages and the new
        // device use the same site even if the selection changes meanwhile.
        var site = _selectedSite;
        var dlg = new AddDeviceDialog(site.Name, BuildAgentPickerItems()) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var id = await GetOrCreateSync().AddDeviceAsync(site.Id, dlg.DeviceType, dlg.DeviceName, dlg.MachineName, dlg.RustDeskId);
            // An empty Guid from AddDeviceAsync counts as failure and is shown in red; the
            // pizzeria list is reloaded either way.
            DevStatusText.Foreground = id != Guid.Empty ? Brushes.LightGreen : Brushes.IndianRed;
            DevStatusText.Text = id != Guid.Empty
                ? $"Устройство «{dlg.DeviceName}» добавлено в «{site.Name}»."
                : "Не удалось добавить устройство — проверьте связь с Baserow.";
            await PizzaReloadAsync();
        }
        catch (Exception ex)
        {
            DevStatusText.Foreground = Brushes.IndianRed;
            DevStatusText.Text = "Ошибка: " + ex.Message;
        }
    }
}
