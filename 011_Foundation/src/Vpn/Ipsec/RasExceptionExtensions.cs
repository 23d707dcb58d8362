/*
 * Translates RasException error codes into the VPN layer's exception types and adapter statuses.
 */
using System;
using Foundation.Common.Networking;
using Foundation.Vpn.Ipsec.Ras;

namespace Foundation.Vpn.Ipsec
{
    internal static class RasExceptionExtensions
    {
        public static NetworkAdapterStatus ToNetworkAdapterStatus(this RasException rasException)
        {
            switch (rasException.ErrorCode)
            {
                case 817:
                    return NetworkAdapterStatus.Conflict;
            }

            // Every code except 817 maps to -1 cast to NetworkAdapterStatus.
            return (NetworkAdapterStatus) (-1);
        }

        public static Exception ToVpnException(this RasException rasException)
        {
            switch (rasException.ErrorCode)
            {
                case 809:
                case 868:
                case 13801:
                case 13868:
                    return new VpnException(rasException.Message, rasException);
                default:
                    // Codes outside the four above become a VpnAdapterException whose message
                    // carries the code; e.g. 817 gives status Conflict and "ErrorCode=817.".
                    return new VpnAdapterException(rasException.ToNetworkAdapterStatus(),
                        $"ErrorCode={rasException.ErrorCode}.", rasException);
            }
        }
    }
}
