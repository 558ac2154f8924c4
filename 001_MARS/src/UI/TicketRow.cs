using MARS.Models;
using MARS.Services;

namespace MARS.UI;

/// <summary>
/// Строка списка. Свойства уведомляют DataGrid при правке заявки на месте;
/// без этого колонка показывает устаревшие значения, пока файл не перечитают с диска.
/// </summary>
public sealed class TicketRow : Observable
{
    public Guid Id { get; }

    private string _title = "";
    public string Title { get => _title; set => Set(ref _title, value); }

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    private string _siteName = "";
    public string SiteName { get => _siteName; set => Set(ref _siteName, value); }

    private string _assignedEngineer = "";
    public string AssignedEngineer { get => _assignedEngineer; set => Set(ref _assignedEngineer, value); }

    private DateTime _createdAt;
    public DateTime CreatedAt { get => _createdAt; set => Set(ref _createdAt, value); }

    public TicketRow(Ticket source)
    {
        Id = source.Id;
        ApplyFrom(source);
    }

    /// <summary>Обновляет строку из актуальной заявки, не создавая новый объект,
    /// чтобы выбор в таблице сохранялся при сохранении правок.</summary>
    public void ApplyFrom(Ticket source)
    {
        Title = source.Title;
        Status = source.Status;
        SiteName = source.SiteName;
        AssignedEngineer = source.AssignedEngineer;
        CreatedAt = source.CreatedAt;
    }
}
