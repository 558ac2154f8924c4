/*
 * Turns a Device into a bindable list row. The constructor copies its display fields and online
 * state, WithLocation adds the site and client names, and CopyFrom lets an existing row take over
 * a freshly built row's values. Each setter goes through Set, so during a refresh only values that
 * really differ raise PropertyChanged.
 */
using MARS.Models;

namespace MARS.UI;

/// <summary>
/// Строка списка устройств (вкладки «Объекты» и «Устройства»). Отметка строки
/// переживает обновление списка: <see cref="CopyFrom"/> её не трогает.
/// </summary>
public sealed class ObjectDeviceRow : Observable
{
    /// <summary>
    /// The setter is private, so only the constructor and CopyFrom replace the underlying Device.
    /// </summary>
    public Device Source { get; private set; }

    private string _name = "";
    public string Name { get => _name; private set => Set(ref _name, value); }

    private string _typeLabel = "";
    public string TypeLabel { get => _typeLabel; private set => Set(ref _typeLabel, value); }

    private string? _machineName;
    public string? MachineName { get => _machineName; private set => Set(ref _machineName, value); }

    private string? _rustDeskId;
    public string? RustDeskId { get => _rustDeskId; private set => Set(ref _rustDeskId, value); }

    private string? _siteName;
    public string? SiteName { get => _siteName; private set => Set(ref _siteName, value); }

    private string? _clientName;
    public string? ClientName { get => _clientName; private set => Set(ref _clientName, value); }

    private bool _isOnline;
    /// <summary>
    /// IsOnline and IsChecked have public setters, unlike the display fields, so outside code can
    /// change them directly.
    /// </summary>
    public bool IsOnline { get => _isOnline; set => Set(ref _isOnline, value); }

    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    public ObjectDeviceRow(Device source, bool isOnline)
    {
        Source = source;
        Name = source.Name;
        TypeLabel = Constants.DeviceTypes.Label(source.Type);
        MachineName = source.MachineName;
        RustDeskId = source.RustDeskId;
        IsOnline = isOnline;
    }

    /// <summary>
    /// Returns the same instance so the call can follow the constructor. A row built without it
    /// keeps SiteName and ClientName null.
    /// </summary>
    public ObjectDeviceRow WithLocation(string? site, string? client)
    {
        SiteName = site;
        ClientName = client;
        return this;
    }

    /// <summary>Переносит поля из свежей строки, отметку оставляет.</summary>
    public void CopyFrom(ObjectDeviceRow other)
    {
        // Source is swapped too, so later reads of the row see the newer Device object and not the
        // one it was built from.
        Source = other.Source;
        Name = other.Name;
        TypeLabel = other.TypeLabel;
        MachineName = other.MachineName;
        RustDeskId = other.RustDeskId;
        SiteName = other.SiteName;
        ClientName = other.ClientName;
        IsOnline = other.IsOnline;
    }
}
