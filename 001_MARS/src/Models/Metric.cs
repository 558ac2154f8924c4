/*
 * Holds one CPU, RAM and disk percentage sample for an agent, stamped in UTC; any reading may be
 * absent.
 */
namespace MARS.Models;

public class Metric
{
    public Agent? Agent { get; set; }
    public DateTime CollectedAt { get; set; } = DateTime.UtcNow;
    public double? CpuPercent { get; set; }
    public double? RamPercent { get; set; }
    public double? DiskPercent { get; set; }
}
