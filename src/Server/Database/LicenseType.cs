using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server.Database
{
    /// <summary>
    /// A License Type can contain any number of content files.
    /// The tech name provides a human-readable and unique ID.
    /// This is used in the Asset-Source.xml to decide which files should
    /// be added to the license.
    /// </summary>
    public class LicenseType : Row<LicenseType>
    {
        public string TechName { get; set; }
        public static PropertyInfoEx TechNameProperty
        {
            // The lookup key is the property name as a plain string, so renaming TechName also
            // means changing this literal to match.
            get { return Row<LicenseType>.Properties[ "TechName" ]; }
        }

        public string DisplayName { get; set; }
        public static PropertyInfoEx DisplayNameProperty
        {
            // As with TechNameProperty, this literal has to match the DisplayName property name.
            get { return Row<LicenseType>.Properties[ "DisplayName" ]; }
        }

        /// <summary>
        /// Used to group several licenses together, when they belong together
        /// Most important: This number is used to assign the priority in which 
        /// the license will be applied. The lower the number, the less priority
        /// the license has: If a file is included in eg. License 1 and 2, the file
        /// will be taken from license 2 (the license with the higher priority)
        /// </summary>
        public int GroupNo { get; set; }
        public static PropertyInfoEx GroupNoProperty
        {
            // This literal has to match the GroupNo property name.
            get { return Row<LicenseType>.Properties["GroupNo"]; }
        }
    }
}
