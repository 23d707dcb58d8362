namespace Foundation.Common.Networking
{
    /// <summary>
    /// The kind of an IP Helper change notification (Windows MIB_NOTIFICATION_TYPE).
    /// </summary>
    public enum MibNotificationType
    {
        Parameter = 0,
        Add = 1,
        Delete = 2,
        Initial = 3
    }
}
