/*
 * Reads version and product information for an assembly and packs a Version into one integer. Most
 * of it reads the Win32 version resource of the file the assembly was loaded from, found through
 * Assembly.Location and read with FileVersionInfo. The file-based getters do not throw when the
 * location is null or the lookup fails; they fall back to an empty string, to UndefinedVersion, or
 * to 0 for the release number. GetAssemblyVersion instead reads the version stored in the
 * assembly's own name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Foundation.Annotations;
using JetBrains.Annotations;

namespace Foundation.Common.Extensions
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Shared fallback returned by the four Version getters below. All four of its components
        /// are 0, so ToAppVersionInt32 maps it to 0.
        /// </summary>
        [NotNull]
        public static Version UndefinedVersion { get; } = new Version(0, 0, 0, 0);

        /// <summary>
        /// Packs Major, Minor and Build into one int as Major*10000 + Minor*100 + Build; Revision
        /// is ignored. For example, 2.5.13 gives 2*10000 + 5*100 + 13 = 20513. Version reports
        /// unset components as -1, and Math.Max turns them into 0, so new Version(2, 5) gives
        /// 20500. The parts stay apart only while Minor and Build are below 100: 1.100.0 also gives
        /// 20000, the same as 2.0.0.
        /// </summary>
        public static int ToAppVersionInt32([NotNull] this Version version)
        {
            Check.NotNull(version, nameof(version));

            return Math.Max(version.Major, 0) * 10000 + Math.Max(version.Minor, 0) * 100 + Math.Max(version.Build, 0);
        }

        /// <summary>
        /// Callers treat a null result as having no file to read and return their fallback without
        /// touching FileVersionInfo.
        /// </summary>
        [CanBeNull]
        private static string GetAssemblyLocation([NotNull] Assembly assembly)
            => assembly.Location;

        [NotNull]
        public static string GetProductName([NotNull] this Assembly assembly)
        {
            Check.NotNull(assembly, nameof(assembly));

            var location = GetAssemblyLocation(assembly);
            if (location == null)
            {
                return String.Empty;
            }

            // FileVersionInfo can throw, for example a FileNotFoundException when nothing exists
            // at the location. Catching SystemException covers such I/O and argument errors, and
            // the method falls through to the empty result.
            try
            {
                var asmInfo = FileVersionInfo.GetVersionInfo(location);
                // ProductName is null when the file has no version resource; that reads as empty.
                return asmInfo.ProductName ?? String.Empty;
            }
            catch (SystemException)
            {}

            return String.Empty;
        }

        [NotNull]
        public static Version GetFileVersion([NotNull] this Assembly assembly)
        {
            Check.NotNull(assembly, nameof(assembly));

            var location = GetAssemblyLocation(assembly);
            if (location == null)
            {
                return UndefinedVersion;
            }

            try
            {
                var asmInfo = FileVersionInfo.GetVersionInfo(location);
                // Builds a four-part version from the file version fields, in
                // Major.Minor.Build.Private order.
                return new Version(asmInfo.FileMajorPart, asmInfo.FileMinorPart, asmInfo.FileBuildPart, asmInfo.FilePrivatePart);
            }
            catch (SystemException)
            {}

            return UndefinedVersion;

        }

        [NotNull]
        public static Version GetFileVersionShort([NotNull] this Assembly assembly)
        {
            Check.NotNull(assembly, nameof(assembly));

            var location = GetAssemblyLocation(assembly);
            if (location == null)
            {
                return UndefinedVersion;
            }

            try
            {
                var asmInfo = FileVersionInfo.GetVersionInfo(location);
                // Builds a three-part Version, whose Revision is -1, so ToString prints only three
                // fields, such as 1.2.3.
                return new Version(asmInfo.FileMajorPart, asmInfo.FileMinorPart, asmInfo.FileBuildPart);
            }
            catch (SystemException)
            {}

            return UndefinedVersion;
        }

        [NotNull]
        public static Version GetProductVersion([NotNull] this Assembly assembly)
        {
            Check.NotNull(assembly, nameof(assembly));

            var location = GetAssemblyLocation(assembly);
            if (location == null)
            {
                return UndefinedVersion;
            }

            try
            {
                var asmInfo = FileVersionInfo.GetVersionInfo(location);
                // Reads the product version fields of the resource, which are stored apart from
                // the file version and may differ from it.
                return new Version(asmInfo.ProductMajorPart, asmInfo.ProductMinorPart, asmInfo.ProductBuildPart, asmInfo.ProductPrivatePart);
            }
            catch (SystemException)
            {}

            return UndefinedVersion;
        }

        [NotNull]
        public static Version GetProductVersionShort([NotNull] this Assembly assembly)
        {
            Check.NotNull(assembly, nameof(assembly));

            var location = GetAssemblyLocation(assembly);
            if (location == null)
            {
                return UndefinedVersion;
            }

            try
            {
                var asmInfo = FileVersionInfo.GetVersionInfo(location);
                return new Version(asmInfo.ProductMajorPart, asmInfo.ProductMinorPart, asmInfo.ProductBuildPart);
            }
            catch (SystemException)
            {}

            return UndefinedVersion;
        }

        /// <summary>
        /// Returns only the fourth, private part of the product version. This method has its own
        /// catch, which takes every exception type, not only SystemException, and turns any of them
        /// into 0.
        /// </summary>
        public static int GetProductRelease([NotNull] this Assembly assembly)
        {
            Check.NotNull(assembly, nameof(assembly));

            try
            {
                var asmInfo = FileVersionInfo.GetVersionInfo(GetAssemblyLocation(assembly));
                return asmInfo.ProductPrivatePart;
            }
            catch
            {
                return 0;
            }
        }
        
        [NotNull]
        public static string GetAssemblyVersion([NotNull] this Assembly assembly, int fieldCount = 4)
        {
            Check.NotNull(assembly, nameof(assembly));

            return assembly.GetName().Version.ToString(fieldCount);
        }
    }
}
