/*
 * Licence details passed to the analytics upload handler; every field must be set.
 */
namespace SytaRa.AsyncTasks.DTOs;

public record LicenseDto
{
    public required string Key { get; set; }
    public required string Id { get; set; }
    public required string ProductName { get; set; }
    public required string Email { get; set; }
}
