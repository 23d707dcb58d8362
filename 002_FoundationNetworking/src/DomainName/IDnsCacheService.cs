namespace Foundation.Networking.DomainName
{
    public interface IDnsCacheService
    {
        /// <summary>Flushes the system's DNS resolver cache.</summary>
        void ClearCache();
    }
}
