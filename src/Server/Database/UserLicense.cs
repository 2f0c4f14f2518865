/*
 * Row linking a user Guid to a license Guid; each static accessor fetches that column's property
 * descriptor by name from Properties.
 */
using System;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server.Database
{
    public class UserLicense : Row<UserLicense>
    {
        public Guid IdUser { get; set; }
        public static PropertyInfoEx IdUserProperty { get { return Properties["IdUser"]; } }
        public Guid IdLicense { get; set; }
        public static PropertyInfoEx IdLicenseProperty { get { return Properties["IdLicense"]; } }
    }
}
