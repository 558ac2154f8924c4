/*
 * Collects the type, name and optional machine name and remote ID for a new device at a site;
 * picking an agent from the second list fills those last two boxes. The constructor fills both
 * lists and only then sets _initialized, so selection events raised while the lists are being
 * filled do not prompt the user or clear the boxes. OK checks the input, trims it and copies it
 * into the public properties before setting DialogResult. Callers should read those properties
 * only after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MARS.Models;
using MARS.UI;

namespace MARS.Dialogs;

/// <summary>Добавление устройства: тип, название, RustDesk ID, MachineName.</summary>
public partial class AddDeviceDialog : Window
{
    /// <summary>
    /// These defaults stay in place unless OK succeeds, so after Cancel the properties keep their
    /// initial values.
    /// </summary>
    public string DeviceType { get; private set; } = Constants.DeviceTypes.RestaurantCash;
    public string DeviceName { get; private set; } = "";
    /// <summary>
    /// This is null, not an empty string, when its box is blank after trimming, and the same holds
    /// for RustDeskId.
    /// </summary>
    public string? MachineName { get; private set; }
    public string? RustDeskId { get; private set; }

    public AddDeviceDialog(string siteName, IEnumerable<AgentPickerItem>? agents = null)
    {
        InitializeComponent();
        ContextText.Text = "В пиццерию: " + siteName;

        foreach (var t in Constants.DeviceTypes.All)
            TypeCombo.Items.Add(new TypeItem(t));
        TypeCombo.SelectedIndex = 0;
        TypeCombo.SelectionChanged += (_, _) => UpdateDefaultName();

        // Выбранный агент подставляет MachineName и RustDeskId автоматически.
        AgentCombo.Items.Add(ManualItem);
        if (agents != null)
            foreach (var a in agents.OrderBy(a => a.IsBound).ThenByDescending(a => a.Source.LastHeartbeatAt ?? DateTime.MinValue))
                AgentCombo.Items.Add(a);
        AgentCombo.SelectedIndex = 0;

        // Setting SelectedIndex on the line above has already raised AgentCombo_SelectionChanged.
        // That call returned early because this flag was still false.
        _initialized = true;
        UpdateDefaultName();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// The name is replaced only when it is empty or equals the label of any type. For example,
    /// switching type while the box shows another type's label swaps in the new label, but a typed
    /// custom name is kept.
    /// </summary>
    private void UpdateDefaultName()
    {
        // Название по умолчанию (пустое или подпись типа) меняется вместе с типом; своё — остаётся.
        if (TypeCombo.SelectedItem is TypeItem t && (string.IsNullOrEmpty(NameBox.Text)
                || Constants.DeviceTypes.All.Select(Constants.DeviceTypes.Label).Contains(NameBox.Text)))
            NameBox.Text = Constants.DeviceTypes.Label(t.Value);
    }

    private bool _initialized;

    private void AgentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        if (AgentCombo.SelectedItem is AgentPickerItem a)
        {
            // Declining resets the selection to ManualItem. That raises this handler again, and
            // the else branch then clears both boxes.
            if (a.IsBound && MarsMessage.Show(
                    $"Этот агент уже привязан к «{a.BoundToDevice}». Привязать к новому устройству?",
                    "Агент уже занят", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                AgentCombo.SelectedItem = ManualItem;
                return;
            }
            MachineBox.Text = a.MachineName;
            RustDeskBox.Text = a.RustDeskId;
        }
        else
        {
            // «Вручную» снимает привязку к агенту, выбранному до этого.
            MachineBox.Text = "";
            RustDeskBox.Text = "";
        }
    }

    /// <summary>Пункт «вручную»: устройство без привязки к агенту.</summary>
    private static readonly object ManualItem = new ManualMarker();
    private sealed class ManualMarker
    {
        public override string ToString() => "— вручную (без привязки) —";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (TypeCombo.SelectedItem is not TypeItem t) { MarsMessage.Show("Выберите тип устройства.", "Новое устройство", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var name = NameBox.Text?.Trim() ?? "";
        if (name.Length == 0) { MarsMessage.Show("Введите название устройства.", "Новое устройство", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        DeviceType = t.Value;
        DeviceName = name;
        var m = MachineBox.Text?.Trim();
        var r = RustDeskBox.Text?.Trim();
        // Blank or whitespace-only input becomes null, which means the device has no binding to an
        // agent.
        MachineName = string.IsNullOrEmpty(m) ? null : m;
        RustDeskId = string.IsNullOrEmpty(r) ? null : r;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Элемент выпадающего списка типов: показывает «Кассовый ПК», а отдаёт значение API (key).</summary>
    private sealed class TypeItem(string v)
    {
        public string Value { get; } = v;
        public override string ToString() => Constants.DeviceTypes.Label(Value);
    }
}
