/*
 * Builds a bindable row for a Site from the site, its client name and brand, an optional passport
 * and a fallback INN. Later the window can refresh the row in place from a newly built one. Each
 * property goes through Set, so a refresh with unchanged data raises no PropertyChanged at all.
 */
using MARS.Models;

namespace MARS.UI;

/// <summary>
/// Строка списка объектов. Поля паспорта (ID, юрлицо, ИНН, тип обслуживания) берутся из
/// вкладки «Объект»; счётчики устройств ставит окно через <see cref="SetCounts"/>.
/// </summary>
public sealed class SiteRow : Observable
{
    public Site Source { get; private set; }

    private string _name = "";
    public string Name { get => _name; private set => Set(ref _name, value); }

    private string _clientName = "";
    public string ClientName { get => _clientName; private set => Set(ref _clientName, value); }

    private string _brand = "";
    public string Brand { get => _brand; private set => Set(ref _brand, value); }

    private string _subtitle = "";
    public string Subtitle { get => _subtitle; private set => Set(ref _subtitle, value); }

    private string? _registryId;
    public string? RegistryId { get => _registryId; private set => Set(ref _registryId, value); }

    private string? _legalName;
    public string? LegalName { get => _legalName; private set => Set(ref _legalName, value); }

    private string? _inn;
    public string? Inn { get => _inn; private set => Set(ref _inn, value); }

    private string? _serviceType;
    public string? ServiceType { get => _serviceType; private set => Set(ref _serviceType, value); }

    private int _deviceCount;
    public int DeviceCount { get => _deviceCount; private set => Set(ref _deviceCount, value); }

    private bool _anyOnline;
    public bool AnyOnline { get => _anyOnline; private set => Set(ref _anyOnline, value); }

    /// <summary>
    /// passport may be null. RegistryId, LegalName and ServiceType then stay null, and Inn takes
    /// clientInn. Inn also takes clientInn when the passport yields null for its INN field.
    /// </summary>
    public SiteRow(Site source, string clientName, string brand, SitePassport? passport, string? clientInn)
    {
        Source = source;
        Name = source.Name;
        ClientName = clientName;
        Brand = brand;
        // Null or blank parts are skipped. A site with a city and no address shows just the city,
        // and a site with neither shows an empty subtitle.
        Subtitle = string.Join(" · ", new[] { source.City, source.Address }.Where(s => !string.IsNullOrWhiteSpace(s)));
        RegistryId = passport?.ObjectField(SitePassport.Fields.RegistryId);
        LegalName = passport?.ObjectField(SitePassport.Fields.LegalName);
        Inn = passport?.ObjectField(SitePassport.Fields.Inn) ?? clientInn;
        ServiceType = passport?.ObjectField(SitePassport.Fields.ServiceType);
    }

    /// <summary>
    /// Only whether any device is online is kept, not how many. SetCounts(5, 0) gives DeviceCount 5
    /// and AnyOnline false; SetCounts(5, 2) makes AnyOnline true. A zero or negative online count
    /// counts as none online.
    /// </summary>
    public void SetCounts(int total, int online)
    {
        DeviceCount = total;
        AnyOnline = online > 0;
    }

    /// <summary>Переносит поля из свежей строки; счётчики окно ставит отдельно.</summary>
    public void CopyFrom(SiteRow other)
    {
        // DeviceCount and AnyOnline keep their old values here, so the figures shown stay stale
        // until SetCounts is called again.
        Source = other.Source;
        Name = other.Name;
        ClientName = other.ClientName;
        Brand = other.Brand;
        Subtitle = other.Subtitle;
        RegistryId = other.RegistryId;
        LegalName = other.LegalName;
        Inn = other.Inn;
        ServiceType = other.ServiceType;
    }
}
