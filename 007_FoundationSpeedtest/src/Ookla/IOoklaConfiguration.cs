using System;
using System.Threading.Tasks;

namespace Foundation.Speedtest.Ookla
{
    /// <summary>
    /// Where the Ookla CLI fetches its configuration (and with it the server list): passed as
    /// --config-url on each run.
    /// </summary>
    public interface IOoklaConfiguration
    {
        Task<Uri> GetConfigUrlAsync();
    }
}
