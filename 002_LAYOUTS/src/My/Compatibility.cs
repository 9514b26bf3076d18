/*
 * Deletes leftover timer job definitions whose names are in mJobNames, either from the whole
 * farm's timer service or from one web application. It also deletes three lists, by title, from a
 * web. Job lookup per web application and list deletion are left to Shared.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace My
{
    /// <summary>
    /// Removes what version 1.1 left: its job definitions and its lists (names from NorraNo.Consts).
    /// </summary>
    public static class Compatibility
    {
        private static readonly string[] mJobNames = { NorraNo.Consts.JobScheduler.mJobName, NorraNo.Consts.JobScheduler.mJobNameLogsClearing };

        public static void DeleteJobs()
        {
            if (SPFarm.Local == null) return;
            // ToArray takes the matches into a snapshot first, so each Delete runs over that copy
            // rather than over the live query.
            Array.ForEach(SPFarm.Local.TimerService.JobDefinitions.Where(it => mJobNames.Contains(it.Name)).ToArray(), it => it.Delete());
        }

        public static void DeleteJobs(SPWebApplication spWebApplication)
        {
            Array.ForEach(Shared.GetJobs(spWebApplication, it => mJobNames.Contains(it.Name)), it => it.Delete());
        }

        public static void DeleteLists(SPWeb spWeb)
        {
            Shared.ListsDelete(spWeb, new[] { NorraNo.Consts.ListTasks.mTitle, NorraNo.Consts.ListLogs.mTitle, NorraNo.Consts.ListProperties.mTitle });
        }
    }
}
