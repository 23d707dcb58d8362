namespace Foundation.Networking
{
    /// <summary>When to connect the VPN on its own.</summary>
    public interface IAutoConnectPropertiesProvider
    {
        bool IsEnabled { get; set; }

        bool TurnOnForSafeHotspots { get; set; }

        bool TurnOnForUnsafeHotspots { get; set; }

        bool TurnOnForOtherNetworks { get; set; }
    }
}
