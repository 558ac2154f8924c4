/*
 * Holds one scheduled action for a device, linked by DeviceId; new entries default to an enabled
 * daily reboot at 03:00, stamped in UTC.
 */
namespace MARS.Models;

public class DeviceSchedule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public string Action { get; set; } = "reboot";
    public string Days { get; set; } = "daily";
    public string Time { get; set; } = "03:00";
    public bool Enabled { get; set; } = true;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
