namespace MARS.Models;

public class Device
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SiteId { get; set; }
    public string Type { get; set; } = "restaurant_cash";
    public string? MachineName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? RustDeskId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public string? Rnm { get; set; }

    /// <summary>ККТ, заданный вручную: true/false — явно, null — по типу.</summary>
    public bool? HasKkm { get; set; }

    /// <summary>Терминалу нужен модуль ККТ: задано вручную или по типу.</summary>
    public bool NeedsKktModule => HasKkm ?? Constants.DeviceTypes.KkmByDefault(Type);
}
