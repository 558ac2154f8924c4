using System;
using System.Collections.Generic;
using System.Windows;
using MARS.Models;

namespace MARS.Dialogs;

/// <summary>
/// Строка выпадающего списка «привязать машину»: имя, кто сидит, id и когда агент в последний раз
/// был на связи.
/// </summary>
public sealed class AgentPickerItem
{
    public Agent Source { get; }

    /// <summary>Имя устройства, к которому агент уже привязан.</summary>
    public string? BoundToDevice { get; }
    public bool IsBound => BoundToDevice is not null;

    public AgentPickerItem(Agent source, string? boundToDevice = null)
    {
        Source = source;
        BoundToDevice = boundToDevice;
    }

    /// <summary>На эти два поля подставляется выбранный агент.</summary>
    public string MachineName => Source.MachineName ?? "";
    public string RustDeskId => Source.RustDeskId ?? "";

    public override string ToString()
    {
        var parts = new List<string> { Source.MachineName ?? "?" };
        if (!string.IsNullOrEmpty(Source.UserName)) parts.Add(Source.UserName!);
        if (!string.IsNullOrEmpty(Source.RustDeskId)) parts.Add(Source.RustDeskId);
        if (!string.IsNullOrEmpty(Source.Os)) parts.Add(Source.Os!);
        if (Source.LastHeartbeatAt is { } hb) parts.Add(RelativeTime(hb));
        var s = string.Join(" · ", parts);
        return IsBound ? $"{s}   ▸ привязан к «{BoundToDevice}»" : s;
    }

    private static string RelativeTime(DateTime utc)
    {
        var d = DateTime.UtcNow - utc.ToUniversalTime();
        if (d.TotalSeconds < 60) return $"{(int)d.TotalSeconds} сек назад";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} мин назад";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} ч назад";
        return $"{(int)d.TotalDays} д назад";
    }
}
