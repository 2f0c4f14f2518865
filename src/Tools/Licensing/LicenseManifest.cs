using System;
using System.Collections.Generic;
using Elravo.Utils.Data;

namespace Elravo.Tools.Licensing
{
    public enum LicenseType
    {
        Cal,
        Component
    }

    /// <summary>
    /// The licence the vendor's licence service issued for this server: the licensee, the product
    /// licence with its expiry, and the licences it holds (components and CALs with their counts).
    /// </summary>
    public class LicenseManifest
    {
        public class LicenseeInfo
        {
            public string DisplayName { get; set; }
        }

        public class ProductLicenseInfo
        {
            /// <summary>
            /// Expiry date in ticks (UTC).
            /// </summary>
            public long Expiry { get; set; }

            public bool IsExpired
            {
                get { return Expiry <= DateTime.UtcNow.Ticks; }
            }
        }

        public class License
        {
            public Guid Id { get; set; }
            public LicenseType Type { get; set; }
            public string DisplayName { get; set; }

            /// <summary>
            /// Number of seats (CALs).
            /// </summary>
            public int Count { get; set; }
        }

        public string Key { get; set; }
        public LicenseeInfo Licensee { get; set; }
        public ProductLicenseInfo ProductLicense { get; set; }
        public PropertyDictionary Properties { get; private set; }
        public List<License> Licenses { get; private set; }

        public LicenseManifest()
        {
            Licensee = new LicenseeInfo();
            ProductLicense = new ProductLicenseInfo();
            Properties = new PropertyDictionary();
            Licenses = new List<License>();
        }

        public bool HasLicense(Guid aLicenseId)
        {
            return Licenses.Exists(l => l.Id == aLicenseId);
        }
    }
}
