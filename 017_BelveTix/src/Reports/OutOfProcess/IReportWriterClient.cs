/*
 * Declares a synchronous render call that takes a request and an optional cancellation token.
 */
using System.Threading;
using AlriMex.ReportContract.Protocol;

namespace BelveTix.Reports.OutOfProcess
{
    public interface IReportWriterClient
    {
        RenderResponse Render(RenderRequest request, CancellationToken cancellationToken = default);
    }
}
