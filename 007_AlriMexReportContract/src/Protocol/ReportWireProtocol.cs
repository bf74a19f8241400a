/*
 * Holds the schema version stamped on requests and responses, and the writer's executable and
 * folder names.
 */
namespace AlriMex.ReportContract.Protocol;

public static class ReportWireProtocol
{
    public const int SchemaVersion = 1;
    public const string WriterExecutableName = "AlriMex.ReportWriter.exe";
    public const string WriterDirectoryName = "ReportWriter";
}
