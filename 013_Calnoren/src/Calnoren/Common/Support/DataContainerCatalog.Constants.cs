namespace Calnoren.Common.Support
{
    internal sealed partial class DataContainerCatalog
    {
        private const string ROOT_PATH = @"SOFTWARE\Calnoren";
    }
}
