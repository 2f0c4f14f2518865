/*
 * Builds QML reports on licensing. CreateCalInfo lists each license in the database's list, with
 * purchased and used counts from the processor. CreateCompInfo lists the component-type licenses
 * from the license manifest.
 */
using System;
using Elravo.Comm.Rpc;

using Elravo.Server.Server.Database;
using Elravo.Tools.Licensing;
using Elravo.Utils;
using Elravo.Utils.Qml;

namespace Elravo.Server.Server
{
  public class LicenseOverview
  {
    private ServerAwsProcessor mAws;

    public LicenseOverview(RequestContext aContext)
    {
      // The context's processor must be a ServerAwsProcessor; otherwise the as-cast leaves mAws
      // null.
      mAws = aContext.Processor as ServerAwsProcessor;
    }

    public QmlElementNode CreateCalInfo()
    {
      var resp = new QmlElementNode("LicenseOverview");
      var list = mAws.Database.LicenseList;

      foreach (var lt in list)
      {
        var licenseInfo = new QmlElementNode("License", "Guid", lt.Guid.ToString(), "DisplayName", lt.DisplayName);
        resp.AddNode(licenseInfo);
        var purchased = mAws.GetCurrentNumberOfLicenses(lt.Guid);
        var used = mAws.GetNumberOfUsedLicenses(lt.Guid);

        licenseInfo.AddNode(new QmlElementNode("Purchased", "Value", purchased.ToString()));
        licenseInfo.AddNode(new QmlElementNode("Used", "Value", used.ToString()));
      }

      return resp;
    }

    public QmlElementNode CreateCompInfo()
    {
      var root = new QmlElementNode("ComponentOverview");
      // Without a license manifest, the ComponentOverview element is returned with no children.
      if (mAws.LicenseManifest != null)
      {
        foreach (var lic in mAws.LicenseManifest.Licenses)
        {
          if (lic.Type == Elravo.Tools.Licensing.LicenseType.Component)
          {
            var licenseInfo = new QmlElementNode("License", "Guid", lic.Id.ToString());
            licenseInfo.AddText(lic.DisplayName);
            root.AddNode(licenseInfo);
          }
        }
      }

      return root;
    }
  }
}
