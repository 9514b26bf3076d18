/*
 * Timer job at web-application scope that passes ExecuteWeb as the callback to
 * My.Shared.JobExecuteWebApplicationLevel. ExecuteWeb starts a separate thread that calls
 * Logging.ClearLogs for the given site, web and list level, and errors at both stages are logged
 * rather than rethrown.
 */
using System;
using System.Web.UI;
using System.Threading;


using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Xml.XPath;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace NorraNo
{
    class SPJobNorraNoLogsClearing : SPJobDefinition
    {
        public SPJobNorraNoLogsClearing() : base() { }
        /// <summary>
        /// SPJobLockType.Job lets only one server run this job at a time.
        /// </summary>
        public SPJobNorraNoLogsClearing(string jobName, SPWebApplication spWebApplication)
            : base(jobName, spWebApplication, null, SPJobLockType.Job) { }
        public override void Execute(Guid contentDbId)
        {
            try
            {
                My.Shared.JobExecuteWebApplicationLevel
                (
                    this,
                    ExecuteWeb
                );
            }
            catch (Exception ex)
            {
                My.Shared.LogOSWriteError("Timer job logs clearing.", ex);
            }
        }

        public static void ExecuteWeb(SPSite spSite, SPWeb spWebTaskLogsProperties, My.ListsLevel listsLevel)
        {
            // Only the two IDs and the level are captured by the thread, not the SPSite and SPWeb
            // objects themselves.
            Guid spSiteGuid = spSite.ID;
            Guid spWebTaskLogsPropertiesGuid = spWebTaskLogsProperties.ID;

            // The thread is started and not joined, so ExecuteWeb returns at once and Execute can
            // finish before the clearing does.
            new Thread(new ThreadStart(delegate
            {
                try
                {
                    Logging.ClearLogs(spSiteGuid, spWebTaskLogsPropertiesGuid, listsLevel);
                }
                catch (Exception ex2)
                {
                    My.Shared.LogOSWriteError("Timer job logs clearing. Execute web.", ex2);
                }
                // Runs after both success and a logged failure, on the clearing thread itself.
                My.SiteAndWebDispose.Dispose();
            }))
            { Name = "thrClearLogs" }.Start();
        }
    }
}
