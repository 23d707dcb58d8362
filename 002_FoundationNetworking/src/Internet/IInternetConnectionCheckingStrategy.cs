namespace Foundation.Networking.Internet
{
    /// <summary>One way to tell whether the internet is reachable.</summary>
    public interface IInternetConnectionCheckingStrategy
    {
        bool IsConnectedToInternet { get; }
    }
}
