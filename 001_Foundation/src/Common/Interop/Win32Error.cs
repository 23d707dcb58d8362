namespace Foundation.Common.Interop
{
    /// <summary>
    /// Windows system error codes, as found in Win32Exception.NativeErrorCode.
    /// </summary>
    public enum Win32Error
    {
        ERROR_SERVICE_NOT_ACTIVE = 1062,
        ERROR_NOT_FOUND = 1168,
        RPC_S_SERVER_UNAVAILABLE = 1722,
        ERROR_INVALID_STATE = 5023
    }
}
