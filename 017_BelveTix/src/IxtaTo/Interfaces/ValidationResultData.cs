/*
 * One validation message with id, severity text and optional string key/value details.
 */
using System.Collections.Generic;

namespace BelveTix.IxtaTo.Interfaces;

public class ValidationResultData
{
    public string? Id { get; set; }
    public string? Message { get; set; }
    public string? Severity { get; set; }
    public Dictionary<string, string>? Details { get; set; }
}
