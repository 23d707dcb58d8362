/*
 * Stub crash-log send requestor that always reports no send requested, while its request and reset
 * methods do nothing.
 */
namespace Foundation.Installer.Common.Tracking
{
    public class DummySendCrashLogsRequestor : ISendCrashLogsRequestor
    {
        public bool IsSendRequested => false;

        public void RequestSendLogs()
        {
            //do nothing
        }

        public void ResetRequested()
        {
            //do nothing
        }
    }
}
