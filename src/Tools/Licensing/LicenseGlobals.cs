using System;

namespace Elravo.Tools.Licensing
{
    /// <summary>
    /// Well known licence Guids: products, components and the client access licences (CALs)
    /// that are also the keys of the LicenseTypes table.
    /// </summary>
    public static class LicenseGlobals
    {
        public static readonly Guid AwsGuid = new Guid("863CBBE3-456A-40D1-BC24-C43242E353DC");
        public static readonly Guid ElravoApi = new Guid("AC4F5076-40EC-4DFF-AD9A-B65657B48508");
        public static readonly Guid LDAPConnector = new Guid("53303368-F4C1-4B9F-818A-61789281E1F8");

        public static readonly Guid DraftMultiUserGuid = new Guid("DD1A6058-1EDD-4778-AFC2-AA2302A3F370");
        public static readonly Guid DraftFloatingMultiUserGuid = new Guid("C62B957D-55CA-490C-86F5-563012D6DFC7");
        public static readonly Guid DraftViewerGuid = new Guid("BC31099D-784B-4B51-BDF2-BB3C75EA163E");
    }
}
