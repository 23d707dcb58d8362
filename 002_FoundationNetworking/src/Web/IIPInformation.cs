using System.Net;

namespace Foundation.Networking.Web
{
    /// <summary>The machine's public address as the internet sees it, its provider and country.</summary>
    public interface IIPInformation
    {
        IPAddress Address { get; }

        string InternetServiceProvider { get; }

        string CountryCode { get; }
    }
}
