namespace MARS.Models;

public class Agent
{
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
    public string? RustDeskId { get; set; }
    public string? Os { get; set; }

    /// <summary>Права доступа агента: «Администратор» / «Пользователь». Проверка — по началу строки, без учёта регистра.</summary>
    public string? Rights { get; set; }

    public bool HasAdminRights => Rights?.StartsWith("Админ", StringComparison.OrdinalIgnoreCase) ?? false;
    public DateTime? LastHeartbeatAt { get; set; }
    public string? Version { get; set; }
}
