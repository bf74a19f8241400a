/*
 * Declares an async, cancellable lookup of a logo path string for a provider code.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelveTix.RequestQuote.Interfaces
{
    public interface IProviderLogoService
    {
        Task<string> GetProviderLogoPathAsync(string providerCode, CancellationToken cancellationToken = default);
    }
}
