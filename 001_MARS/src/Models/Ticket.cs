/*
 * A service ticket record whose new instances get a fresh Guid, status "new" and a UTC creation
 * time.
 */
using System;

namespace MARS.Models
{
    public class Ticket
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Title { get; set; } = string.Empty;
        public string? SiteName { get; set; }
        public string Status { get; set; } = "new";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string? AssignedEngineer { get; set; }
    }
}
