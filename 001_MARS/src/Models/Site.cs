/*
 * Holds a site that belongs to a client through ClientId, with a new Guid, an empty default name
 * and optional location and network details.
 */
namespace MARS.Models;

public class Site
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ClientId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Address { get; set; }
    public string? Network { get; set; }
    public string? ExternalIp { get; set; }
}
