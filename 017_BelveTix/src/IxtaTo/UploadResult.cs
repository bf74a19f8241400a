namespace BelveTix.IxtaTo;

/// <summary>
/// Body of the inspection service's reply to a device upload; no caller reads its fields.
/// </summary>
public class UploadResult
{
}
