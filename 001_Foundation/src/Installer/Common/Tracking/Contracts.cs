using System.Collections.Generic;

namespace Foundation.Installer.Common.Tracking
{
    public interface IEventTracker
    {
        void Track(string eventName, IReadOnlyDictionary<string, object> payload = null);
    }

    public interface IEventsStorage
    {
        void Push(string eventName, IDictionary<string, object> payload = null);
    }

    public interface ISendCrashLogsRequestor
    {
        bool IsSendRequested { get; }

        void RequestSendLogs();

        void ResetRequested();
    }

    public interface IEventBuilder
    {
        IReadOnlyDictionary<string, object> UpdateProperties(IReadOnlyDictionary<string, object> payload);
    }

    /// <summary>
    /// Adds the properties that every event carries.
    /// </summary>
    public interface IGlobalPropertiesService : IEventBuilder
    {
    }

    public interface ICondition
    {
        bool IsSatisfied();
    }

    public interface IDirectoryEventsStorageOptions
    {
        string EventsPath { get; }

        bool RaiseEvents { get; }
    }
}
