/*
 * Fire alarm system entry with id and name, plus optional description, status and last inspection
 * date.
 */
namespace BelveTix.IxtaTo;

public class IxtaToFireAlarmSystem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Status { get; set; }
    public DateTime? LastInspectionDate { get; set; }
}
