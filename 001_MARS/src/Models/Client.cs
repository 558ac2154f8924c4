/*
 * Holds a client with a new random Guid, an empty name and an optional taxpayer number.
 */
namespace MARS.Models;

public class Client
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>ИНН юрлица.</summary>
    public string? Inn { get; set; }
}
