namespace Foundation.Sdk
{
    /// <summary>The product's folders on this machine.</summary>
    public interface IPathCatalog
    {
        /// <summary>The all-users application data folder of the product.</summary>
        string ApplicationCommonDataPath { get; }

        /// <summary>The folder under it the service writes to (logs, the helpers' storage).</summary>
        string WriteRootCommonDataPath { get; }
    }
}
