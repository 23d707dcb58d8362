namespace Foundation.Premium
{
    /// <summary>The user's plan.</summary>
    public interface IUserStatus
    {
        bool IsPremium { get; }
    }
}
