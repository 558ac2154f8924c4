/*
 * Holds one machine's metrics as a row that updates in place. The constructor fixes the machine
 * name and copies the first values, ApplyFrom overwrites CPU, RAM, disk and collection time from
 * later records, and SetLocation fills site and device separately. Every private setter goes
 * through Set from Observable, so changes are reported without rebuilding the row.
 */
using MARS.Models;

namespace MARS.UI;

/// <summary>
/// Строка таблицы метрик: свойства нотифицируют изменения, чтобы строка
/// менялась на месте, не пересоздавая элемент.
/// </summary>
public sealed class MetricRow : Observable
{
    /// <summary>Имя машины — идентификатор строки, не меняется.</summary>
    public string MachineName { get; }

    private double? _cpuPercent;
    public double? CpuPercent { get => _cpuPercent; private set => Set(ref _cpuPercent, value); }

    private double? _ramPercent;
    public double? RamPercent { get => _ramPercent; private set => Set(ref _ramPercent, value); }

    private double? _diskPercent;
    public double? DiskPercent { get => _diskPercent; private set => Set(ref _diskPercent, value); }

    private DateTime _collectedAt;
    public DateTime CollectedAt { get => _collectedAt; private set => Set(ref _collectedAt, value); }

    private string? _site;
    public string? Site { get => _site; private set => Set(ref _site, value); }

    private string? _deviceName;
    public string? DeviceName { get => _deviceName; private set => Set(ref _deviceName, value); }

    public MetricRow(Metric source)
    {
        // A missing Agent yields an empty name rather than null, so the row's identifier is never
        // null.
        MachineName = source.Agent?.MachineName ?? "";
        ApplyFrom(source);
    }

    public void SetLocation(string? site, string? deviceName)
    {
        Site = site;
        DeviceName = deviceName;
    }

    /// <summary>Перезаписывает значения из свежей записи метрик.</summary>
    public void ApplyFrom(Metric source)
    {
        // Site and DeviceName are left untouched here and keep whatever SetLocation last wrote.
        CpuPercent = source.CpuPercent;
        RamPercent = source.RamPercent;
        DiskPercent = source.DiskPercent;
        CollectedAt = source.CollectedAt;
    }
}
