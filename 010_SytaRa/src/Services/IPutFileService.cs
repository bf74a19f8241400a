/*
 * Contract for a cancellable upload of a local file under a project ID.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SytaRa.Services;

public interface IPutFileService
{
    Task<bool> PutFileAsync(string filePath, string projectId, CancellationToken ct);
}
