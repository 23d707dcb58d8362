using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Common.Events
{
    /// <summary>Delivers a message to whoever has subscribed to its type.</summary>
    public interface IEventBus
    {
        Task PublishAsync(object message, CancellationToken cancellationToken);
    }
}
