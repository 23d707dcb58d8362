using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Foundation.Common.Data;
using Foundation.Common.Debugging;
using Foundation.Sdk;

namespace ServiceHost.Product
{
    /// <summary>
    /// Represents the product instance for the native application.
    /// </summary>
    internal sealed class NativeProductInstance : IProductInstance, IStaticProductInfo
    {
        /// <summary>
        /// Shared quirk container scoped to this product, read by the Version getter on every
        /// access rather than cached.
        /// </summary>
        private static readonly QuirkContainer quirks;

        /// <summary>
        /// Backing value used only when no override is present; it stays null until the internal
        /// setter runs, so Version can be null.
        /// </summary>
        private Version version;

        /// <summary>
        /// Readonly and never assigned, so DeviceHashVersion always reports the field's default of
        /// zero.
        /// </summary>
        private readonly int deviceHashVersion;

        /// <summary>
        /// Gets the full image name of the product.
        /// </summary>
        public string FullImageName
        {
            // The accessors are kept out of inlining, so each access goes through a real method
            // call.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the preffered name for the product to present in the UI.
        /// </summary>
        public string DisplayName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary> 
        /// Gets the canonical name of the product that is used in the UI.
        /// The canonical name needs to be unique between products
        /// </summary>
        public string PrimaryCanonicalName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary> 
        /// The alternative canonical names is a list of canonical names that the product formerly has got and might be needed to
        /// render correctly, no changes to flow or logic of the product though.
        /// The canonical name needs to be unique between products
        /// </summary>
        public ICollection<string> AlternativeCanonicalNames
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary> 
        /// Gets the brand of the product. The brand is used to distinguish different products that will be displayed
        /// within the same location on the UI, such as the system tray UI.
        /// </summary>
        public string Brand
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the version of the product.
        /// </summary>
        public Version Version
        {
            // The quirk override wins whenever its value is non-null; only a null value falls back
            // to the version set through the internal setter. Reading the property can therefore
            // differ from what was last assigned.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return quirks.Get<Version>(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6414)).Value ?? version; }
            // Writes only the backing field, so assigning a version has no visible effect while a
            // quirk override is present.
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { version = value; }
        }

        /// <summary>
        /// Gets the release of the product.
        /// </summary>
        public int Release
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the package id of the product. This reflects the publishing pipeline and distribution channel
        /// of the installation, it does not replace the full image name. 
        /// </summary>
        public string PackageId 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the <see cref="Channel"/> of this product instance.
        /// </summary>
        public IValueProvider<string> Channel 
        {
            // The value providers may be null until assigned through the internal setter; callers
            // should not assume a provider is present.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the channel used by the Service Discovery to target a proper set of backend servers describing state on the backend of the associated product.
        /// </summary>
        public IValueProvider<string> ServiceDiscoveryChannel 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the <see cref="Tag"/> of this product instance.
        /// </summary>
        public IValueProvider<string> Tag 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the hash of the hardware that is considered as the device identifier when authenticating with the backend.
        /// </summary>
        public IValueProvider<string> DeviceHash 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set;
        }

        /// <summary>
        /// Gets the version of the algorithm used to generate the device hash, to enable accroding communication with the backend.
        /// </summary>
        public int DeviceHashVersion
        {
            // Read-only to callers; unlike the other members there is no setter, so the value is
            // fixed once the instance exists.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return deviceHashVersion; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeProductInstance"/> class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NativeProductInstance()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static NativeProductInstance()
        {
            // Runs once per process, before any instance member is used, so every instance shares
            // the same quirk container. If the lookup throws here, the type fails to initialize
            // and every later use of the class fails too.
            quirks = Quirks.Instance[OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(6432)];
        }
    }
}
