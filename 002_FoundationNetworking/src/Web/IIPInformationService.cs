using System;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Networking.Web
{
    public interface IIPInformationService : IDisposable
    {
        /// <summary>Asks the IP information web service; a newer call cancels an older one still running.</summary>
        Task<IIPInformation> GetIPInformationAsync(CancellationToken cancellationToken);
    }
}
