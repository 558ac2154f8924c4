using System.Text.Json;

namespace DORVILOR.Scanner;

/// <summary>
/// Отчёт скана сети, который модуль DORVILOR Scanner пишет в MARS_KktData (тип «netscan»).
/// </summary>
public sealed class NetScanReport
{
    public DateTime StartedUtc { get; set; }
    public List<NetHost> Hosts { get; set; } = new();
    /// <summary>Сколько адресов опрошено.</summary>
    public int Scanned { get; set; }
    public string Range { get; set; } = "";
    public string LocalIp { get; set; } = "";
    public string Gateway { get; set; } = "";
    public long DurationMs { get; set; }
    /// <summary>Список урезан, чтобы влезть в ячейку таблицы.</summary>
    public bool Truncated { get; set; }

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>JSON отчёта → отчёт; null для пустых или битых данных.</summary>
    public static NetScanReport? Decode(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;
        try { return JsonSerializer.Deserialize<NetScanReport>(payload, Options); }
        catch (JsonException) { return null; }
    }
}

/// <summary>Одно найденное устройство сети.</summary>
public sealed class NetHost
{
    public string Ip { get; set; } = "";
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public string? Mac { get; set; }
    public string? Vendor { get; set; }
    public IEnumerable<int> Ports { get; set; } = [];
    public string[]? Shares { get; set; }
    /// <summary>Время ответа на ping, мс; меньше 0 — не ответил.</summary>
    public int Rtt { get; set; }
    /// <summary>Сама машина, на которой шёл скан.</summary>
    public bool IsSelf { get; set; }
}
