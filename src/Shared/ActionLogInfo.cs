/*
 * Records what a licence change did to a user's right on one project, and renders a list of such
 * records as a single ActionLogInfos Qml element with one ActionLogInfo child per entry, carrying
 * the action's enum name and the project name as attributes.
 */
using System.Collections.Generic;
using Elravo.Utils.Qml;

namespace Elravo.Server.Shared
{
    /// <summary>
    /// What a licence change did, or would do, to a user's right on a project.
    /// </summary>
    public class ActionLogInfo
    {
        public enum LicenseAction
        {
            DowngradeRequired,
            RemovedFromProject,
            Downgraded
        }

        private readonly LicenseAction mAction;
        private readonly string mProjectName;

        public ActionLogInfo(LicenseAction aAction, string aProjectName)
        {
            mAction = aAction;
            mProjectName = aProjectName;
        }

        public static QmlElementNode GetActionLogInfos(List<ActionLogInfo> aInfos)
        {
            var lNode = new QmlElementNode("ActionLogInfos");
            // Children follow the list's order; an empty list gives an element without children,
            // and a null list throws on enumeration.
            foreach (var lInfo in aInfos)
            {
                lNode.AddNode(new QmlElementNode("ActionLogInfo", "Action", lInfo.mAction.ToString(), "Project", lInfo.mProjectName));
            }
            return lNode;
        }
    }
}
