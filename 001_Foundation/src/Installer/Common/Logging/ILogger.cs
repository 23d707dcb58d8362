namespace Foundation.Installer.Common.Logging
{
    public interface ILogger
    {
        void Log(string format, params object[] args);
    }
}
