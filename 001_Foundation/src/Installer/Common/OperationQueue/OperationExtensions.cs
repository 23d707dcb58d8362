/*
 * Exposes a static async entry point that awaits BaseOperation.AllowOperations without resuming on
 * the captured synchronization context.
 */
using Foundation.Annotations;
using System.Threading.Tasks;

namespace Foundation.Installer.Common.OperationQueue
{
    [PublicAPI]
    public static class OperationExtensions
    {
        public static async Task AllowOperations()
        {
            await BaseOperation.AllowOperations().ConfigureAwait(false);
        }
    }
}
