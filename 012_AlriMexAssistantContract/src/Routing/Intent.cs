/*
 * Classifier verdicts for one message; Unclassified means no recognisable intent.
 */
namespace AlriMex.Assistant.Contract.Routing;

public enum Intent
{
    Unclassified,
    Support,
    Project,
    Drawing,
    OutOfScope,
    AttachmentDrawing
}
