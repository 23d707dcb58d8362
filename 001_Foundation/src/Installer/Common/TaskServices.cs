using System.Threading.Tasks;

namespace Foundation.Installer.Common
{
    /// <summary>
    /// Provides a shared completed Task, since Task.CompletedTask is not available before .NET
    /// Framework 4.6.
    /// </summary>
    public static class TaskServices
    {
        private static Task GetCompletedTask()
        {
            var source = new TaskCompletionSource<Void>();
            source.SetResult(default(Void));
            return source.Task;
        }

        public static Task CompletedTask { get; } = GetCompletedTask();
    }
}
