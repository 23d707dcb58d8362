/*
 * Resolves the product's shared data folders. The base path is built once in the constructor. The
 * write-root path is derived from it on each access.
 */
using Foundation.Common.Extensions;
using Foundation.Sdk;
using System;
using System.IO;
using System.Reflection;

namespace Calnoren.Service.VPN.Helper
{
  internal sealed class PathCatalogImpl : IPathCatalog
  {
    private readonly string _applicationCommonDataPath;

    public PathCatalogImpl()
    {
      // Combines the machine-wide common application data folder with the product name read from
      // this assembly.
      _applicationCommonDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), typeof(PathCatalogImpl).Assembly.GetProductName());
    }

    public string ApplicationCommonDataPath => _applicationCommonDataPath;

    /// <summary>
    /// Computed on each read; a fixed subfolder under the base path.
    /// </summary>
    public string WriteRootCommonDataPath => Path.Combine(ApplicationCommonDataPath, "tuacWriteRoot");
  }
}
