/*
 * Declares async calls that list quote providers and submit a quote request. Each call takes
 * license data and an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRa.AsyncTasks.DTOs;
using BelveTix.RequestQuote.Models;

namespace BelveTix.RequestQuote.Interfaces
{
    public interface IQuoteApiService
    {
        Task<List<QuoteProviderInfo>> GetProvidersAsync(LicenseDto licenseDto, CancellationToken cancellationToken = default);

        Task<CreateQuoteResponse> SubmitQuoteAsync(CreateQuoteRequest request, LicenseDto licenseDto, CancellationToken cancellationToken = default);
    }
}
