using System.Threading.Tasks;

namespace Foundation.Installer.Common.OperationQueue
{
    public interface IOperation
    {
        Task ExecuteAsync();
    }

    public interface IOperationQueue
    {
        void Enqueue(IOperation operation);
    }

    /// <summary>
    /// Operations wait until AllowOperations is called once, then run as they come.
    /// </summary>
    public abstract class BaseOperation : IOperation
    {
        private static readonly TaskCompletionSource<Void> Allowed = new TaskCompletionSource<Void>();

        public static Task AllowOperations()
        {
            Allowed.TrySetResult(default);
            return Allowed.Task;
        }

        public async Task ExecuteAsync()
        {
            await Allowed.Task.ConfigureAwait(false);
            await ExecuteCoreAsync().ConfigureAwait(false);
        }

        protected abstract Task ExecuteCoreAsync();
    }
}
