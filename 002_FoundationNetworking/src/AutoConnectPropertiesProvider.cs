/*
 * Plain mutable holder for four auto-connect flags, all false until set. NetworkingModule
 * registers it as a singleton, so every consumer shares these values.
 */
#region Using Directives

#endregion

namespace Foundation.Networking
{
    internal sealed class AutoConnectPropertiesProvider : IAutoConnectPropertiesProvider
    {
        #region IAutoConnectPropertiesProvider Members

        public bool IsEnabled { get; set; }

        public bool TurnOnForSafeHotspots { get; set; }

        public bool TurnOnForUnsafeHotspots { get; set; }

        public bool TurnOnForOtherNetworks { get; set; }

        #endregion
    }
}
